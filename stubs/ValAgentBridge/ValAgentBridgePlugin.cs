// Stand-in for the ValAgentBridge plug-in, through which an agent calls tools in the running game.
// It offers every method marked with an attribute named BridgeToolAttribute, and its own few tools.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using Lib.GAB.Tools;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValAgentBridge
{
    [BepInPlugin("valagentbridge", "ValAgentBridge", "1.0.0")]
    public class ValAgentBridgePlugin : BaseUnityPlugin
    {
        /// <summary>The tool registry; null until the bridge has started.</summary>
        public static ToolRegistry Tools { get; private set; }

        static ValAgentBridgePlugin _instance;

        void Awake()
        {
            _instance = this;
            gameObject.AddComponent<MainThreadDispatcher>();
        }

        // Start runs after the chainloader has loaded every plug-in, so their tools are found.
        void Start()
        {
            var tools = new ToolRegistry();
            tools.AddMarkedMethods();
            tools.Add("test/run", a => RunScript((JToken)a["script"]));
            tools.Add("test/run_file", a => RunScript(JToken.Parse(File.ReadAllText(ScriptPath((string)a["name"])))));
            tools.Add("world/logout", a => LogoutTool());
            tools.Add("world/enter", a => EnterTool((string)a["world"]));
            Tools = tools;
            Logger.LogInfo("Offering " + tools.Names.Count() + " tools");
        }

        // world/logout and world/enter do what the host's `logout` and `world` do, and answer once the game
        // is back at the main menu or the player is in the world, so a script's next step finds it there.
        static object LogoutTool()
        {
            if (Game.instance == null) return new { success = false, error = "not in a world" };
            GameHost.Logout();
            return Until(() => Game.instance == null && ZNet.instance == null, "back at the main menu");
        }

        static object EnterTool(string world)
        {
            if (Game.instance != null || ZNet.instance != null) return new { success = false, error = "already in a world; log out first" };
            GameHost.StartWorld(world);
            return Until(() => Player.m_localPlayer != null, "in the world");
        }

        const float WorldTimeoutSeconds = 120f;

        static Task<object> Until(System.Func<bool> done, string what)
        {
            var result = new TaskCompletionSource<object>();
            _instance.StartCoroutine(WaitFor(done, what, result));
            return result.Task;
        }

        static IEnumerator WaitFor(System.Func<bool> done, string what, TaskCompletionSource<object> result)
        {
            float until = Time.realtimeSinceStartup + WorldTimeoutSeconds;
            while (!done())
            {
                if (Time.realtimeSinceStartup > until)
                {
                    result.SetResult(new { success = false, error = "not " + what + " after " + WorldTimeoutSeconds + " s" });
                    yield break;
                }
                yield return null;
            }
            result.SetResult(new { success = true });
        }

        /// <summary>Saved scripts lie in the bridge's folder, BepInEx/ValAgentBridge/scripts/NAME.json.</summary>
        static string ScriptPath(string name) =>
            Path.Combine(Paths.BepInExRootPath, "ValAgentBridge", "scripts", name.EndsWith(".json") ? name : name + ".json");

        /// <summary>
        /// A script is {"steps":[{"tool":"NAME","args":{...}}, ...]}: each call starts after the last has
        /// finished. The first failing call ends it with its error.
        /// </summary>
        static async Task<object> RunScript(JToken script)
        {
            // The script may also come as JSON text.
            if (script != null && script.Type == JTokenType.String) script = JToken.Parse((string)script);
            var steps = (script as JObject)?["steps"] as JArray ?? new JArray();
            int n = 0;
            foreach (var step in steps)
            {
                n++;
                object result;
                try { result = await Tools.CallToolAsync((string)step["tool"], step["args"] ?? new JObject()); }
                catch (System.Exception e) { return Outcome(false, n, e.GetBaseException().Message); }
                var json = result == null ? null : JToken.FromObject(result);
                if (json is JObject o && (o.Value<bool?>("success") == false || o.Value<bool?>("passed") == false))
                    return Outcome(false, n, (string)o["error"] ?? "step " + n + " failed");
            }
            return Outcome(true, n, null);
        }

        // The script's result is a dictionary (passed, steps, error), as callers read it.
        static Dictionary<string, object> Outcome(bool passed, int steps, string error)
        {
            var result = new Dictionary<string, object> { ["passed"] = passed, ["steps"] = steps };
            if (error != null) result["error"] = error;
            return result;
        }
    }
}
