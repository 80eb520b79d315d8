using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HarmonyLib;

namespace ValPerfMonitor
{
    /// <summary>
    /// Drives ValAgentBridge's script tool from inside THIS game process, so a benchmark
    /// spec (a bridge test script or the name of one) starts automatically when a timed
    /// capture starts. This talks only to the bridge's public static registry
    /// (ValAgentBridge.Tools.CallToolAsync). No reference to the bridge is compiled
    /// in; everything is found by name at runtime and the feature simply reports
    /// unavailable when the bridge is not there.
    /// </summary>
    internal sealed class BridgeScript
    {
        public readonly string Spec;
        Task<object> _task;
        public string Error;
        public int Runs;
        public int Failed;
        public string LastFailure;

        /// <summary>
        /// spec must not be null. Trimming lets a script with leading whitespace still be
        /// recognised as inline JSON by its first character.
        /// </summary>
        public BridgeScript(string spec) { Spec = spec.Trim(); }

        public bool Running => _task != null && !_task.IsCompleted;

        /// <summary>
        /// Returns the bridge's tool registry and its CallToolAsync(string, object) method, or null
        /// with a reason in error. The reason gets more specific at each stage.
        /// </summary>
        static object Registry(out MethodInfo call, out string error)
        {
            call = null; error = null;
            var plugin = AccessTools.TypeByName("ValAgentBridge.ValAgentBridgePlugin");
            var tools = plugin == null ? null : AccessTools.Property(plugin, "Tools");
            if (tools == null) { error = "ValAgentBridge is not installed (or not as expected)"; return null; }
            // Tools is read as a static property, so no instance is passed.
            var registry = tools.GetValue(null, null);
            if (registry == null) { error = "ValAgentBridge has not started (start the game through GABS)"; return null; }
            call = AccessTools.Method(registry.GetType(), "CallToolAsync", new[] { typeof(string), typeof(object) });
            if (call == null) { error = "ValAgentBridge's tool registry is not as expected"; return null; }
            return registry;
        }

        /// <summary>Null when a script could be started, otherwise why not.</summary>
        public static string Check()
        {
            Registry(out _, out var error);
            return error;
        }

        public bool Start()
        {
            // A second Start while a run is in flight does not start another run or bump Runs.
            if (Running) return true;
            // The previous run's outcome is counted before _task is replaced.
            Collect();
            var registry = Registry(out var call, out Error);
            if (registry == null) return false;
            // Inline JSON scripts and library names are both accepted.
            var inline = Spec.StartsWith("{");
            var tool = inline ? "test/run" : "test/run_file";
            var args = inline ? "{\"script\":" + Spec + "}"
                              : "{\"name\":\"" + Spec.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
            // The lambda returns Task<object>, so Task.Run hands back the inner task. An exception
            // thrown by Invoke faults that task and is not thrown here.
            _task = Task.Run(() => (Task<object>)call.Invoke(registry, new object[] { tool, args }));
            Runs++;
            return true;
        }

        /// <summary>A script can finish without throwing while one of its steps failed;
        /// its result dictionary says so, and this is where that is turned into a
        /// complaint.</summary>
        public void Collect()
        {
            if (_task == null || !_task.IsCompleted) return;
            var t = _task;
            // Cleared first so each finished run is counted exactly once.
            _task = null;
            string failure = null;
            if (t.IsFaulted) failure = t.Exception?.GetBaseException().Message ?? "failed";
            else if (t.IsCanceled) failure = "cancelled";
            else
            {
                var result = Describe(t.Result);
                // When a "passed" key exists, only "passed": false counts as a failure. Only
                // without it is "success": false consulted.
                if (Regex.IsMatch(result, "\"passed\"\\s*:", RegexOptions.IgnoreCase)
                        ? Regex.IsMatch(result, "\"passed\"\\s*:\\s*false", RegexOptions.IgnoreCase)
                        : Regex.IsMatch(result, "\"success\"\\s*:\\s*false", RegexOptions.IgnoreCase))
                {
                    // Takes at most 200 characters and stops at the first quote, so a message
                    // containing an escaped quote is cut there.
                    var m = Regex.Match(result, "\"error\"\\s*:\\s*\"([^\"]{0,200})");
                    failure = m.Success ? m.Groups[1].Value : "a step failed (see the bridge's test-results folder)";
                }
            }
            if (failure != null) { Failed++; LastFailure = failure; }
        }

        /// <summary>
        /// Flattens a result dictionary into JSON-like text for the regexes above. Bools stay
        /// unquoted so "passed":false can match. Every other value is quoted and a trailing comma
        /// is left.
        /// </summary>
        static string Describe(object o)
        {
            if (o == null) return "";
            if (o is IDictionary d)
            {
                var sb = new StringBuilder("{");
                foreach (DictionaryEntry e in d)
                    sb.Append('"').Append(e.Key).Append("\":").Append(e.Value is bool b ? (b ? "true" : "false") : "\"" + e.Value + "\"").Append(',');
                return sb.Append('}').ToString();
            }
            return o.ToString();
        }
    }
}
