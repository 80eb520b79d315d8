// Stand-in for the ValAgentBridge plug-in, through which an agent calls tools in the running game.
// It offers every method marked with an attribute named BridgeToolAttribute, and its own few tools.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using Lib.GAB.Tools;
using Newtonsoft.Json.Linq;

namespace ValAgentBridge
{
    [BepInPlugin("valagentbridge", "ValAgentBridge", "1.0.0")]
    public class ValAgentBridgePlugin : BaseUnityPlugin
    {
        /// <summary>The tool registry; null until the bridge has started.</summary>
        public static ToolRegistry Tools { get; private set; }

        void Awake()
        {
            gameObject.AddComponent<MainThreadDispatcher>();
        }

        // Start runs after the chainloader has loaded every plug-in, so their tools are found.
        void Start()
        {
            var tools = new ToolRegistry();
            tools.AddMarkedMethods();
            tools.Add("test/run", a => RunScript((JToken)a["script"]));
            tools.Add("test/run_file", a => RunScript(JToken.Parse(File.ReadAllText(ScriptPath((string)a["name"])))));
            tools.Add("world/logout", a => { GameHost.Logout(); return new { success = true }; });
            tools.Add("world/enter", a => { GameHost.StartWorld((string)a["world"]); return new { success = true }; });
            Tools = tools;
            Logger.LogInfo("Offering " + tools.Names.Count() + " tools");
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
            var steps = script?["steps"] as JArray ?? new JArray();
            int n = 0;
            foreach (var step in steps)
            {
                n++;
                object result;
                try { result = await Tools.CallToolAsync((string)step["tool"], step["args"] ?? new JObject()); }
                catch (System.Exception e) { return new { passed = false, steps = n, error = e.GetBaseException().Message }; }
                var json = JToken.FromObject(result ?? new object());
                if (json is JObject o && (o.Value<bool?>("success") == false || o.Value<bool?>("passed") == false))
                    return new { passed = false, steps = n, error = (string)o["error"] ?? "step " + n + " failed" };
            }
            return new { passed = true, steps = n };
        }
    }
}
