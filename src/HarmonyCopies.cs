using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using HarmonyLib.Public.Patching;

namespace ValPerfMonitor;

/// <summary>
/// Frees Harmony's private IL copies of methods this mod stopped timing, so they stop being collection roots.
/// </summary>
/// <remarks>
/// Unpatching restores only the original call target; the hook and its copied method body stay allocated
/// and every gen-2 collection must trace them. This disposes the hooks of methods nothing patches any more.
/// </remarks>
internal static class HarmonyCopies
{
    private static readonly FieldInfo HookField = AccessTools.Field(typeof(ManagedMethodPatcher), "ilHook");
    private static readonly FieldInfo BodyField = AccessTools.Field(typeof(ManagedMethodPatcher), "hookBody");
    private static bool _broken;
    private static bool _reported;

    /// <summary>
    /// Frees the hooks of these methods while nothing else patches them. Returns how many were freed.
    /// </summary>
    public static int FreeUnused(IEnumerable<MethodBase> methods, ManualLogSource log)
    {
        if (_broken) return 0;
        // The reflected fields are checked on every call. A mismatch stops all freeing for the
        // rest of the process.
        if (HookField == null || !typeof(IDisposable).IsAssignableFrom(HookField.FieldType)
            || BodyField == null || BodyField.FieldType.IsValueType)
        {
            StandDown(log, "ManagedMethodPatcher.ilHook or hookBody is not there");
            return 0;
        }
        var freed = 0;
        foreach (var m in methods)
        {
            if (m == null) continue;
            try
            {
                // A method another piece of code patches must keep its copy: only a patcher with
                // nothing left gets its hook freed.
                var info = Harmony.GetPatchInfo(m);
                // Any remaining patch of any kind still needs the copy.
                if (info != null && info.Prefixes.Count + info.Postfixes.Count + info.Transpilers.Count
                    + info.Finalizers.Count + info.ILManipulators.Count > 0) continue;
                // Only this patcher type has the hook fields.
                if (!(PatchManager.GetMethodPatcher(m) is ManagedMethodPatcher patcher)) continue;
                // The body field is cleared with the hook.
                var hook = HookField.GetValue(patcher) as IDisposable;
                if (hook == null) continue;
                // Nulling the fields after disposing means a later call finds no hook and skips
                // the method, so it is never disposed twice.
                hook.Dispose();
                if (HookField != null) HookField.SetValue(patcher, null);
                if (BodyField != null) BodyField.SetValue(patcher, null);
                freed++;
            }
            catch (Exception e)
            {
                StandDown(log, Instrumenter.Describe(m) + ": " + e.GetType().Name + " " + e.Message);
                // The first failure ends this pass, and through _broken every later one too.
                break;
            }
        }
        return freed;
    }

    /// <summary>Frees the hooks once and reports what it freed (no report when nothing was freed).</summary>
    public static void FreeAndReport(IEnumerable<MethodBase> methods, ManualLogSource log, string what)
    {
        var t = Stopwatch.GetTimestamp();
        var n = FreeUnused(methods, log);
        if (n > 0)
            log.LogInfo($"Freed Harmony's copies of {n} methods {what} " +
                        $"({(Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency:0} ms), so they no longer slow down garbage collection.");
    }

    private static void StandDown(ManualLogSource log, string why)
    {
        _broken = true;
        // The message is logged at most once per process.
        if (_reported) return;
        _reported = true;
        log.LogInfo("Harmony is not as expected (" + why + "): its copies of methods the monitor stopped timing are kept " +
                    "(they make garbage collection a little slower until the game restarts).");
    }
}
