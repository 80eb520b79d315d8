// Stand-in backend of the netstandard2.1 build: only the compile surface src/ builds against. The host loads the
// net10.0 build, whose Backend (LibHarmonyBackend.cs) hands the work to Lib.Harmony; here everything throws.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace HarmonyLib
{
    internal static class Backend
    {
        private static Exception No() =>
            new PlatformNotSupportedException("This HarmonyX build is only a compile surface; load the net10.0 build, which patches through Lib.Harmony.");

        internal static object NewHarmony(string id) => throw No();

        internal static MethodInfo Patch(Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator) => throw No();

        internal static void Unpatch(Harmony harmony, MethodBase original, MethodInfo patch) => throw No();

        internal static void Unpatch(Harmony harmony, MethodBase original, HarmonyPatchType type, string harmonyID) => throw No();

        internal static void UnpatchSelf(Harmony harmony) => throw No();

        internal static IEnumerable<MethodBase> GetPatchedMethods(Harmony harmony) => throw No();

        internal static Patches GetPatchInfo(MethodBase method) => throw No();

        internal static IEnumerable<MethodBase> GetAllPatchedMethods() => throw No();

        internal static MethodBase GetOriginalMethodFromStackframe(StackFrame frame) => throw No();

        /// <summary>
        /// Name lookups throw here too, whereas Harmony's AccessTools gives null for a method,
        /// field or type it cannot find.
        /// </summary>
        internal static MethodInfo Method(Type type, string name, Type[] parameters) => throw No();

        internal static FieldInfo Field(Type type, string name) => throw No();

        internal static PropertyInfo Property(Type type, string name) => throw No();

        internal static Type Inner(Type type, string name) => throw No();

        internal static Type TypeByName(string name) => throw No();

        internal static List<MethodInfo> GetDeclaredMethods(Type type) => throw No();

        internal static AccessTools.FieldRef<T, F> FieldRefAccess<T, F>(string fieldName) => throw No();

        internal static AccessTools.FieldRef<F> StaticFieldRefAccess<F>(FieldInfo fieldInfo) => throw No();
    }
}
