using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ValPerfMonitor
{
    /// <summary>
    /// What Unity itself holds in the process: game objects by scene, by root object and by the
    /// mod or screen a menu object belongs to, and materials by name. Copies are grouped with
    /// their original: an instantiated object carries '(Clone)', a material copy '(Instance)'.
    /// Each census also reports what grew since the previous one.
    /// </summary>
    internal sealed class UnityCensus
    {
        /// <summary>
        /// Scene name given to objects that are in no scene.
        /// </summary>
        public const string NoScene = "(not in a scene: prefabs, assets and hidden objects)";

        public int GameObjects, Inactive, Hidden;
        public int Materials, MaterialCopies, UiObjects;
        public List<(string, int)> ByScene = new List<(string, int)>(), ByRoot = new List<(string, int)>(),
            ByMaterial = new List<(string, int)>(), ByScreen = new List<(string, int)>();
        public Dictionary<string, int> RootCounts = new Dictionary<string, int>(),
            MaterialCounts = new Dictionary<string, int>();
        /// <summary>Growth against the previous census, and whether there was a previous one.</summary>
        public List<(string, int)> RootGrowth, MaterialGrowth, SceneGrowth, ScreenGrowth;
        public bool HasPrevious;

        private Dictionary<string, int> _roots, _materials, _scenes, _screens;
        private static UnityCensus _previous;
        private readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private Dictionary<Transform, string> _modOf;
        private Func<Assembly, string> _ownerOf;

        /// <summary>A census per call, spread over frames: Resources.FindObjectsOfTypeAll
        /// returns thousands of objects, so every 256 objects the walk checks its time budget
        /// and yields a progress line when it has run out.
        /// ownerOf maps an assembly to the name of its owner, so a menu is named by the mod
        /// whose script is among its components; without it menu objects are not counted.
        /// </summary>
        public IEnumerable<string> Run(Func<bool> outOfTime, Func<Assembly, string> ownerOf)
        {
            var roots = new Dictionary<Transform, string>();
            _modOf = new Dictionary<Transform, string>();
            _ownerOf = ownerOf;
            var gos = Resources.FindObjectsOfTypeAll<GameObject>();
            // This counts every entry found, including ones later skipped as destroyed. Inactive
            // and Hidden count only the objects walked.
            GameObjects = gos.Length;
            yield return string.Format("game objects 0/{0:N0}", gos.Length);

            var scenes = new Dictionary<string, int>();
            var byRoot = new Dictionary<string, int>();
            var screens = new Dictionary<string, int>();
            for (var i = 0; i < gos.Length; i++)
            {
                var go = gos[i];
                // The walk pauses over frames, so objects can be destroyed between the find and
                // this point. Unity's null comparison skips them.
                if (go != null)
                {
                    var sc = go.scene;
                    var scName = sc.IsValid() ? sc.name : NoScene;
                    Add(scenes, scName);
                    if (!go.activeInHierarchy) Inactive++;
                    if (go.hideFlags != HideFlags.None) Hidden++;
                    var t = go.transform;
                    var root = t.root;
                    string rootName;
                    // Each root's cleaned name is worked out once and reused for every object
                    // under it.
                    if (!roots.TryGetValue(root, out rootName))
                        roots[root] = rootName = Clean(root.name, "(Clone)");
                    // Names repeat across the root objects too; the scene keeps the same
                    // name apart.
                    Add(byRoot, (sc.IsValid() ? scName : "no scene") + ": " + rootName);
                    // Menus, with the mod or screen each one belongs to: a menu object is
                    // named by the nearest object above it whose components include a mod's
                    // script, else by the first five names of its path.
                    if (t is RectTransform && ownerOf != null)
                    {
                        UiObjects++;
                        Add(screens, (sc.IsValid() ? "" : "no scene: ") + ScreenOf(t));
                    }
                    // The budget is checked every 256 objects (at 0, 256, 512 and so on), and
                    // outOfTime is called only there. A progress line is yielded only when it says
                    // the time is up.
                    if ((i & 255) == 0 && outOfTime())
                        yield return string.Format("game objects {0:N0}/{1:N0}", i, gos.Length);
                }
            }

            // The memo and the owner map serve this walk only, and the next census starts them
            // afresh.
            _modOf = null;
            _ownerOf = null;
            yield return "materials";

            // Runtime copies carry the name of what they are copies of, plus '(Instance)'.
            var mats = Resources.FindObjectsOfTypeAll<Material>();
            Materials = mats.Length;
            var byName = new Dictionary<string, int>();
            for (var i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m != null)
                {
                    var nm = m.name ?? "";
                    // Any name containing "(Instance)" counts as a copy, wherever the marker sits.
                    if (nm.IndexOf("(Instance)", StringComparison.Ordinal) >= 0) MaterialCopies++;
                    Add(byName, Clean(nm, "(Instance)"));
                    if ((i & 255) == 0 && outOfTime())
                        yield return string.Format("materials {0:N0}/{1:N0}", i, mats.Length);
                }
            }

            ByScene = Top(scenes, 20);
            ByRoot = Top(byRoot, 40);
            ByMaterial = Top(byName, 40);
            ByScreen = Top(screens, 30);

            _scenes = scenes;
            // RootCounts and MaterialCounts are the same dictionaries that growth is taken from,
            // not copies.
            RootCounts = _roots = byRoot; MaterialCounts = _materials = byName; _screens = screens;
            if (_previous != null)
            {
                HasPrevious = true;
                SceneGrowth = Growth(_scenes, _previous._scenes);
                RootGrowth = Growth(_roots, _previous._roots);
                MaterialGrowth = Growth(_materials, _previous._materials);
                ScreenGrowth = Growth(_screens, _previous._screens);
                // Growth against the older census is taken once, and then its private tables are
                // dropped. The next census compares only with this one.
                _previous._scenes = _previous._roots = _previous._materials = null;
                _previous._screens = null;
            }
            // Set only when the walk runs to its end, so an enumeration left unfinished keeps the
            // earlier census as the baseline. On the first finished census there is no previous
            // one, so HasPrevious stays false and the growth lists stay null.
            _previous = this;
        }

        private static void Add(Dictionary<string, int> d, string key)
        {
            int n; d.TryGetValue(key, out n); d[key] = n + 1;
        }

        /// <summary>
        /// The mod or screen a menu object belongs to: the nearest object above it, itself
        /// included, whose components include a script of a running mod; failing that, the
        /// first five names of its path. The answer is memoised over the walk.
        /// </summary>
        private string ScreenOf(Transform t) => ModOf(t) ?? PathOf(t, 5);

        private string ModOf(Transform t)
        {
            if (t == null) return null;
            string mod;
            if (_modOf.TryGetValue(t, out mod)) return mod;
            // A transform with no mod script of its own takes its parent's answer, and the root's
            // null parent ends the climb. Because answers are memoised, each transform's
            // components are read at most once per census.
            mod = OwnMod(t) ?? ModOf(t.parent);
            _modOf[t] = mod;
            return mod;
        }

        /// <summary>
        /// Asked of each object in turn, so that the one shared buffer cannot label a parent
        /// with its child's components.
        /// </summary>
        private string OwnMod(Transform t)
        {
            _behaviours.Clear();
            // An object whose components cannot be read counts as owned by no mod.
            try { t.GetComponents(_behaviours); } catch { return null; }
            foreach (var b in _behaviours)
            {
                if (b == null) continue;
                var type = b.GetType();
                var own = _ownerOf(type.Assembly);
                // The engine, the game, the runtime and this monitor never name a menu. The first
                // component, in component order, from any other owner does.
                if (own != null && own != "Unity engine" && own != "Valheim (game)"
                    && own != ".NET runtime" && own != "ValPerfMonitor (this monitor)")
                    return Clean(t.name, "(Clone)") + " (" + type.Name + ", " + own + ")";
            }
            return null;
        }

        private static string PathOf(Transform t, int depth)
        {
            var parts = new List<string>();
            while (t != null) { parts.Add(Clean(t.name, "(Clone)")); t = t.parent; }
            parts.Reverse();
            // Names run from the root down, so objects deeper than five levels share their
            // ancestor's key: "A/B/C/D/E/F" gives "A/B/C/D/E".
            return string.Join("/", parts.Take(depth).ToArray());
        }

        private static string Clean(string name, string suffix)
        {
            if (string.IsNullOrEmpty(name)) return "(no name)";
            // Replace removes every occurrence, so "Rock(Clone)(Clone)" becomes "Rock". A name
            // that is only the suffix becomes "(no name)".
            var s = name.Replace(suffix, "").Trim();
            return s.Length == 0 ? "(no name)" : s;
        }

        private static List<(string, int)> Top(Dictionary<string, int> d, int n)
        {
            // Ties keep the order the dictionary yields them in.
            return d.OrderByDescending(kv => kv.Value).Take(n)
                .Select(kv => (kv.Key, kv.Value)).ToList();
        }

        private static List<(string, int)> Growth(Dictionary<string, int> now, Dictionary<string, int> before)
        {
            // One side is null on the first census, or when the older tables were already dropped,
            // and growth is then empty.
            if (now == null || before == null) return new List<(string, int)>();
            // Only positive growth is kept. A key at 120 before and 150 now gives +30, and a new
            // key at 40 gives +40. Keys that shrank or vanished are left out. At most 25 are kept,
            // largest first.
            return now.Select(kv =>
                {
                    int was;
                    return (kv.Key, kv.Value - (before.TryGetValue(kv.Key, out was) ? was : 0));
                })
                .Where(x => x.Item2 > 0)
                .OrderByDescending(x => x.Item2)
                .Take(25)
                .ToList();
        }

        /// <summary>The census in a few plain-language lines.</summary>
        public List<string> Plain()
        {
            var o = new List<string>();
            o.Add(string.Format(
                "Unity objects: {0:N0} game objects ({1:N0} switched off, {2:N0} hidden from the scene), {3:N0} materials ({4:N0} of them runtime copies).",
                GameObjects, Inactive, Hidden, Materials, MaterialCopies));
            var roots = ByRoot.Take(3).Select(r => string.Format("{0} ({1:N0})", r.Item1, r.Item2)).ToArray();
            if (roots.Length > 0) o.Add("Most game objects under: " + string.Join("; ", roots) + ".");
            var mats = ByMaterial.Take(3).Select(r => string.Format("{0} ({1:N0})", r.Item1, r.Item2)).ToArray();
            if (mats.Length > 0) o.Add("Most common materials: " + string.Join("; ", mats) + ".");
            if (HasPrevious)
            {
                var grown = RootGrowth.Take(3).Select(x => string.Format("{0} +{1:N0}", x.Item1, x.Item2))
                    .Concat(MaterialGrowth.Take(2).Select(x => string.Format("material {0} +{1:N0}", x.Item1, x.Item2))).ToArray();
                if (grown.Length > 0) o.Add("Unity objects that grew since the last census: " + string.Join("; ", grown) + ".");
                // The summary lists only menus that grew by 500 or more, while Text lists all of
                // their growth.
                var screens = (ScreenGrowth ?? new List<(string, int)>()).Where(x => x.Item2 >= 500).Take(3)
                    .Select(x => string.Format("{0} +{1:N0}", x.Item1, x.Item2)).ToArray();
                if (screens.Length > 0) o.Add("Menu (UI) objects that grew, by the mod or screen they belong to: " + string.Join("; ", screens) + ". A menu that grows every time it opens is a leak.");
            }
            return o;
        }

        // ---------------------------------------------------------- text report

        public void Text(StringBuilder sb)
        {
            L(sb, "");
            L(sb, string.Format("== Unity objects: {0:N0} game objects ({1:N0} switched off, {2:N0} hidden), {3:N0} materials ({4:N0} runtime copies) ==",
                GameObjects, Inactive, Hidden, Materials, MaterialCopies));
            L(sb, "Copies are grouped with their original ((Clone) and (Instance) left out of names). A count that grows in every");
            L(sb, "census while the world around you stays the same is a leak: something creates them and never destroys them.");
            if (HasPrevious)
            {
                L(sb, "");
                L(sb, "== Unity objects that grew since the previous census ==");
                foreach (var kv in SceneGrowth) L(sb, string.Format("{0,12}  game objects in scene {1}", "+" + kv.Item2.ToString("N0"), kv.Item1));
                foreach (var kv in RootGrowth) L(sb, string.Format("{0,12}  game objects under {1}", "+" + kv.Item2.ToString("N0"), kv.Item1));
                foreach (var kv in MaterialGrowth) L(sb, string.Format("{0,12}  material {1}", "+" + kv.Item2.ToString("N0"), kv.Item1));
                foreach (var kv in ScreenGrowth ?? new List<(string, int)>()) L(sb, string.Format("{0,12}  menu (UI) objects in {1}", "+" + kv.Item2.ToString("N0"), kv.Item1));
            }
            L(sb, "");
            L(sb, string.Format("== Menu (UI) objects by the mod or screen they belong to ({0:N0} in all) ==", UiObjects));
            L(sb, "Named by the nearest object above them with a mod's script on it; the game's own menus by the first five names of their path.");
            foreach (var kv in ByScreen) L(sb, string.Format("{0,12:N0}  {1}", kv.Item2, kv.Item1));
            L(sb, "");
            L(sb, "== Game objects by scene ==");
            foreach (var kv in ByScene) L(sb, string.Format("{0,12:N0}  {1}", kv.Item2, kv.Item1));
            L(sb, "");
            L(sb, "== Game objects by root object (scene: root) ==");
            foreach (var kv in ByRoot) L(sb, string.Format("{0,12:N0}  {1}", kv.Item2, kv.Item1));
            L(sb, "");
            L(sb, "== Materials by name ==");
            foreach (var kv in ByMaterial) L(sb, string.Format("{0,12:N0}  {1}", kv.Item2, kv.Item1));
        }

        private static void L(StringBuilder sb, string s = "") { sb.AppendLine(s); }
    }
}
