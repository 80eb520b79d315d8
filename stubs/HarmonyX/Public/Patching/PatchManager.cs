// Stand-in for HarmonyX's HarmonyLib.Public.Patching (PatchManager, MethodPatcher, ManagedMethodPatcher).
// HarmonyX keeps one patcher per patched method holding its MonoMod hook; Lib.Harmony keeps no such object, so a
// patcher here only names its method and holds no hook that could be disposed.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace HarmonyLib.Public.Patching
{
    public abstract class MethodPatcher
    {
        protected MethodPatcher(MethodBase original) { Original = original; }

        public MethodBase Original { get; }
    }

    /// <summary>The patcher of a managed (IL) method. Lib.Harmony does the patching; there is no hook here.</summary>
    public class ManagedMethodPatcher : MethodPatcher
    {
        public ManagedMethodPatcher(MethodBase original) : base(original) { }
    }

    public static class PatchManager
    {
        private static readonly ConditionalWeakTable<MethodBase, MethodPatcher> Patchers =
            new ConditionalWeakTable<MethodBase, MethodPatcher>();

        /// <summary>The patcher of that method (one per method, made on first request).</summary>
        public static MethodPatcher GetMethodPatcher(MethodBase original)
        {
            if (original == null) throw new ArgumentNullException(nameof(original));
            return Patchers.GetValue(original, m => new ManagedMethodPatcher(m));
        }
    }
}
