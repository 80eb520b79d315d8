// Stand-in for HarmonyX's HarmonyLib.Public.Patching (PatchManager, MethodPatcher, ManagedMethodPatcher).
// HarmonyX keeps one patcher per patched method holding its hook; here the backend hands a patcher, when Lib.Harmony
// patches its method, a hook that takes Lib.Harmony's detour off that method when disposed.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace HarmonyLib.Public.Patching
{
    public abstract class MethodPatcher
    {
    }

    /// <summary>The patcher of a managed (IL) method. Lib.Harmony does the patching.</summary>
    public class ManagedMethodPatcher : MethodPatcher
    {
        // Disposing the hook takes the detour off (the method runs its own code again until it is patched afresh);
        // the body is the copy the last Patch made.
        private IDisposable ilHook;
        private MethodInfo hookBody;

        internal void Hooked(IDisposable hook, MethodInfo body)
        {
            ilHook = hook;
            hookBody = body;
        }
    }

    public static class PatchManager
    {
        private static readonly ConditionalWeakTable<MethodBase, MethodPatcher> Patchers =
            new ConditionalWeakTable<MethodBase, MethodPatcher>();

        /// <summary>The patcher of that method (one per method, made on first request).</summary>
        public static MethodPatcher GetMethodPatcher(MethodBase original)
        {
            if (original == null) throw new ArgumentNullException(nameof(original));
            return Patchers.GetValue(original, m => new ManagedMethodPatcher());
        }
    }
}
