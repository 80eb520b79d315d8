using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Mono.Cecil;

namespace ValPerfMonitor.Preloader
{
    // The monitor's BepInEx patcher. It patches no assembly: it only runs early, before the
    // chainloader, to do what the plug-in is too late for:
    //  - the session marker and, when the last session did not close normally, its detail
    //    (AppDomain data "ValPerfMonitor.LastCrash", read by SessionCheck.Report);
    //  - copies of past session logs in BepInEx/ValPerfMonitor/session_logs;
    //  - the load events, for per-mod startup times (AppDomain data "ValPerfMonitor.LoadEvents",
    //    read by LoadTimes).
    public static class Patcher
    {
        // Nothing to patch. BepInEx asks for this before it calls Patch.
        public static IEnumerable<string> TargetDLLs { get { return Array.Empty<string>(); } }

        // Never called, as TargetDLLs is empty; BepInEx's patcher contract needs it.
        public static void Patch(AssemblyDefinition assembly)
        {
        }

        // Called by BepInEx's preloader before any patching, so well before the chainloader.
        public static void Initialize()
        {
            // Listening starts first, so the lines logged below are among the load events and the
            // first event is as close to BepInEx's start as a patcher gets.
            try { LoadEvents.Start(); }
            catch (Exception e) { Log.LogWarning("Per-mod startup times are off: " + e.Message); }
            // The monitor must never keep the game from starting, so every failure ends here.
            try { PastSessions.Run(Log); }
            catch (Exception e) { Log.LogWarning("Past session check failed: " + e.Message); }
        }

        private static ManualLogSource _log;
        internal static ManualLogSource Log
        {
            get { return _log ?? (_log = Logger.CreateLogSource("ValPerfMonitor.Preloader")); }
        }
    }
}
