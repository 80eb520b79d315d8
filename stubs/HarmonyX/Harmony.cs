// Stand-in for HarmonyX's Harmony: one patching owner (its id); patching and unpatching are done by Lib.Harmony.
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace HarmonyLib
{
    public class Harmony
    {
        // Lib.Harmony's Harmony instance of the same id (object, so the public surface names no Lib.Harmony type).
        internal readonly object lib;

        public Harmony(string id)
        {
            lib = Backend.NewHarmony(id);
            Id = id;
        }

        public string Id { get; }

        /// <summary>
        /// Patches original with the given patches under this id and returns the replacement method. With no patch
        /// given, the method is rebuilt with its existing patches; IL manipulators are not supported (ignored).
        /// </summary>
        public MethodInfo Patch(MethodBase original, HarmonyMethod prefix = null, HarmonyMethod postfix = null,
            HarmonyMethod transpiler = null, HarmonyMethod finalizer = null, HarmonyMethod ilmanipulator = null) =>
            Backend.Patch(this, original, prefix, postfix, transpiler, finalizer, ilmanipulator);

        /// <summary>Removes that patch method from original, whichever owner put it there.</summary>
        public void Unpatch(MethodBase original, MethodInfo patch) => Backend.Unpatch(this, original, patch);

        /// <summary>Removes patches of that kind from original; harmonyID "*" means every owner.</summary>
        public void Unpatch(MethodBase original, HarmonyPatchType type, string harmonyID = "*") =>
            Backend.Unpatch(this, original, type, harmonyID);

        /// <summary>Removes every patch this id owns, on every method.</summary>
        public void UnpatchSelf() => Backend.UnpatchSelf(this);

        /// <summary>The methods this id has patched.</summary>
        public IEnumerable<MethodBase> GetPatchedMethods() => Backend.GetPatchedMethods(this);

        /// <summary>The patches on original now, or null when it was never patched.</summary>
        public static Patches GetPatchInfo(MethodBase method) => Backend.GetPatchInfo(method);

        /// <summary>Every method Lib.Harmony has patched in this process (also ones whose patches are all gone).</summary>
        public static IEnumerable<MethodBase> GetAllPatchedMethods() => Backend.GetAllPatchedMethods();

        /// <summary>The method a stack frame runs, or for a patched copy the method it is a copy of.</summary>
        public static MethodBase GetOriginalMethodFromStackframe(StackFrame frame) => Backend.GetOriginalMethodFromStackframe(frame);
    }
}
