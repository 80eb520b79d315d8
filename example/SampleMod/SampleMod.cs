/*
 * A BepInEx plug-in that spends time and memory in known places so each can be measured: a
 * Game.Update postfix that busy-waits and allocates, a component with a slow Awake that a
 * ZNetScene.Awake postfix adds to one prefab, a costly WorldGenerator.GetBiome postfix, its own
 * Update and a coroutine, periodic error logs, a routed RPC each second and a log burst on a key.
 * Settings are bound and patches applied only in Awake, so patch and coroutine switches take
 * effect on the next start, while values read each frame apply at once. Every busy wait goes
 * through Spin.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SampleMod
{
    /// <summary>
    /// A small mod whose parts the monitor measures; its config switches each part on or off.
    /// </summary>
    [BepInPlugin(Guid, "SampleMod", "1.0.0")]
    public class SampleModPlugin : BaseUnityPlugin
    {
        public const string Guid = "example.SampleMod";
        const string Rpc = "SampleMod_Ping";

        /// <summary>
        /// Static because the static Harmony postfixes and the nested SlowAwake have no plug-in
        /// instance. They are bound in Awake before any patch is applied, so they are set before a
        /// postfix can run.
        /// </summary>
        static ConfigEntry<float> _patchMs, _awakeMs;
        static ConfigEntry<int> _garbageKb;
        static ConfigEntry<string> _slowPrefab;
        static ConfigEntry<bool> _crateChanges;
        ConfigEntry<bool> _update, _coroutine, _rpc, _errors;
        ConfigEntry<int> _burstLines;
        ConfigEntry<KeyboardShortcut> _burstKey;
        /// <summary>
        /// Holds the patch's arrays so they stay alive; it is cleared once it reaches 17. With the
        /// default 4 KB that is up to 68 KB live, which then all becomes garbage at once.
        /// </summary>
        static readonly List<byte[]> _kept = new List<byte[]>();
        /// <summary>
        /// Times on Time.realtimeSinceStartup. Both start at 0, so the first error and the first
        /// RPC happen on the first Update that allows them.
        /// </summary>
        float _nextRpc, _nextError;
        /// <summary>
        /// The ZRoutedRpc instance the handler was registered on; when ZRoutedRpc.instance changes,
        /// the handler is registered again on the new one.
        /// </summary>
        ZRoutedRpc _registered;

        void Awake()
        {
            _patchMs = Config.Bind("Parts", "Patch cost ms", 0.3f, "Time the patch on Game.Update spends each frame (0 = no patch)");
            _garbageKb = Config.Bind("Parts", "Patch garbage KB", 4, "Garbage the patch makes each frame (0 = none)");
            _update = Config.Bind("Parts", "Update", true, "Own Update does some work");
            _coroutine = Config.Bind("Parts", "Coroutine", true, "A coroutine does some work each frame");
            _rpc = Config.Bind("Parts", "Routed RPC", true, "Send a routed RPC every second in a world");
            _errors = Config.Bind("Parts", "Log errors", true, "Log an error every 5 seconds");
            _burstLines = Config.Bind("Parts", "Log burst lines", 500, "Lines of one message logged when the burst key is pressed");
            _burstKey = Config.Bind("Parts", "Log burst key", new KeyboardShortcut(KeyCode.F9), "");
            _awakeMs = Config.Bind("Parts", "Slow Awake ms", 30f, "Awake time of the component added to the slow prefab (0 = not added)");
            _slowPrefab = Config.Bind("Parts", "Slow prefab", "SampleCrate", "Prefab the slow component is added to");
            _crateChanges = Config.Bind("Parts", "Crate changes", true, "The slow component changes its object's data ten times a second (what a client uploads)");
            // These two are read only during this Awake, so they stay locals.
            var worldGen = Config.Bind("Parts", "World generator patch", true, "Patch the world generator's per-point biome call");
            var startMs = Config.Bind("Parts", "Slow start ms", 1000, "Time spent loading at start");

            // Runs inside Awake and ahead of the patches, so its default 1000 ms counts as the
            // plug-in's load time.
            LoadTables(startMs.Value);
            var harmony = new Harmony(Guid);
            // The patch is applied only if the cost is above 0 at start. Setting it to 0 later
            // leaves the patch in place, spinning 0 ms.
            if (_patchMs.Value > 0)
                harmony.Patch(AccessTools.Method(typeof(Game), "Update"), postfix: new HarmonyMethod(typeof(SampleModPlugin), nameof(GameUpdatePostfix)));
            if (_awakeMs.Value > 0)
                harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(SampleModPlugin), nameof(ZNetSceneAwakePostfix)));
            if (worldGen.Value)
                harmony.Patch(AccessTools.Method(typeof(WorldGenerator), "GetBiome", new[] { typeof(float), typeof(float) }),
                    postfix: new HarmonyMethod(typeof(SampleModPlugin), nameof(GetBiomePostfix)));
            if (_coroutine.Value) StartCoroutine(Tick());
        }

        /// <summary>The slow start: tables built at load time.</summary>
        static void LoadTables(int ms) => Spin(ms);

        static void Spin(double ms)
        {
            var clock = Stopwatch.StartNew();
            // A busy wait with no sleep, so the thread stays occupied for the whole time. Zero or
            // negative ms returns at once.
            while (clock.Elapsed.TotalMilliseconds < ms) { }
        }

        static void GameUpdatePostfix()
        {
            Spin(_patchMs.Value);
            if (_garbageKb.Value <= 0) return;   // 0 = no garbage at all
            // Example: 4 KB gives a 4096-byte array every frame.
            _kept.Add(new byte[_garbageKb.Value * 1024]);
            if (_kept.Count > 16) _kept.Clear();
        }

        static void ZNetSceneAwakePostfix(ZNetScene __instance)
        {
            // Added to the prefab itself, so objects made from it afterwards carry SlowAwake. If
            // GetPrefab gives null, ?. skips the add.
            __instance.GetPrefab(_slowPrefab.Value)?.AddComponent<SlowAwake>();
        }

        static void GetBiomePostfix(float wx, float wy, ref Heightmap.Biome __result)
        {
            // A made-up biome rule, costly on purpose: a river band through the map.
            double s = 0;
            // There are 39 terms, each within [-1, 1], so s lies within [-39, 39], and Swamp needs
            // more than 30. The full loop runs on every call whatever the outcome, which is the
            // cost.
            for (int i = 1; i < 40; i++) s += System.Math.Sin(wx / (100f * i)) * System.Math.Cos(wy / (100f * i));
            if (s > 30) __result = Heightmap.Biome.Swamp;
        }

        void Update()
        {
            // 0.05 ms of busy work per frame.
            if (_update.Value) Spin(0.05);
            if (_burstKey.Value.IsDown())
                for (int i = 0; i < _burstLines.Value; i++) Logger.LogWarning("SampleMod burst line");
            if (_errors.Value && Time.realtimeSinceStartup >= _nextError)
            {
                // The next time is counted from now, so there is at most one error every 5 s.
                _nextError = Time.realtimeSinceStartup + 5f;
                Logger.LogError("SampleMod: something went wrong (on purpose)");
            }
            var routed = ZRoutedRpc.instance;
            if (_rpc.Value && routed != null && Time.realtimeSinceStartup >= _nextRpc)
            {
                _nextRpc = Time.realtimeSinceStartup + 1f;
                // The handler is empty; only the message traffic matters. It is registered once
                // per ZRoutedRpc instance.
                if (_registered != routed) routed.Register<string>(Rpc, (sender, text) => { });
                _registered = routed;
                routed.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, "ping from SampleMod");
            }
        }

        IEnumerator Tick()
        {
            while (true)
            {
                // 0.05 ms per frame; yield return null resumes the coroutine on the next frame.
                Spin(0.05);
                yield return null;
            }
        }

        /// <summary>A component with a slow Awake, on one prefab.</summary>
        public class SlowAwake : MonoBehaviour
        {
            int _ticks;
            float _nextChange;

            void Awake() => Spin(_awakeMs.Value);

            void Update()
            {
                var view = GetComponent<ZNetView>();
                // Only the owner of the object writes, and at most every 0.1 s of Time.time, which
                // is about ten writes a second.
                if (!_crateChanges.Value || view == null || !view.IsOwner() || Time.time < _nextChange) return;
                _nextChange = Time.time + 0.1f;
                // The pre-increment writes 1, 2, 3 and so on, so every write is a new value.
                view.GetZDO().Set("SampleMod_ticks", ++_ticks);
            }
        }
    }
}
