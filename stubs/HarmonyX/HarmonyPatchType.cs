// Stand-in for HarmonyX's HarmonyPatchType: the kinds of patch, All for unpatching every kind.
namespace HarmonyLib
{
    public enum HarmonyPatchType
    {
        All = 0,
        Prefix = 1,
        Postfix = 2,
        Transpiler = 3,
        Finalizer = 4,
        // HarmonyX's IL manipulators; Lib.Harmony has none, so a patch of this kind never exists here.
        ILManipulator = 6
    }
}
