// Stand-in for Unity's scenes (UnityEngine.SceneManagement): Scene handles, SceneManager's list of
// loaded scenes, the active scene, LoadScene and its events. A GameObject's scene is that of its root;
// new objects go to the active scene; DontDestroyOnLoad objects live in the scene "DontDestroyOnLoad".
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(int handle) { this.handle = handle; }

        public int handle { get; }

        internal SceneManager.Entry Entry => SceneManager.Find(handle);

        public string name => Entry?.name;
        public string path => Entry == null ? "" : "Assets/Scenes/" + Entry.name + ".unity";
        public int buildIndex => Entry?.buildIndex ?? -1;
        public bool isLoaded => Entry != null && Entry.loaded;
        public bool IsValid() => Entry != null && Entry.loaded;
        public int rootCount => GetRootGameObjects().Length;

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            foreach (Object o in Object.LiveObjects())
                if (o is GameObject go && go.transform.parent == null && go.sceneHandle == handle) list.Add(go);
            return list.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal sealed class Entry
        {
            public int handle, buildIndex;
            public string name;
            public bool loaded;
        }

        static readonly List<Entry> scenes = new List<Entry>();   // loaded scenes, DontDestroyOnLoad excluded
        static readonly Dictionary<int, Entry> known = new Dictionary<int, Entry>(); // unloaded ones keep their name
        static readonly Entry dontDestroy = new Entry { handle = 1, name = "DontDestroyOnLoad", buildIndex = -1, loaded = true };
        static readonly Dictionary<string, int> buildIndexes = new Dictionary<string, int>();
        static int nextHandle = 2;
        static Entry active;

        public static event Action<Scene, Scene> activeSceneChanged;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        static SceneManager()
        {
            // The player starts in its first scene.
            active = NewEntry("main");
            scenes.Add(active);
        }

        static Entry NewEntry(string name)
        {
            if (!buildIndexes.TryGetValue(name, out int index)) buildIndexes[name] = index = buildIndexes.Count;
            var e = new Entry { handle = nextHandle++, name = name, buildIndex = index, loaded = true };
            known[e.handle] = e;
            return e;
        }

        internal static int DontDestroyScene => dontDestroy.handle;

        internal static Entry Find(int handle)
        {
            if (handle == dontDestroy.handle) return dontDestroy;
            return known.TryGetValue(handle, out Entry e) ? e : null;
        }

        public static int sceneCount => scenes.Count;

        public static Scene GetSceneAt(int index) => new Scene(scenes[index].handle);

        public static Scene GetActiveScene() => new Scene(active.handle);

        public static Scene GetSceneByName(string name)
        {
            foreach (Entry e in scenes) if (e.name == name) return new Scene(e.handle);
            return default;
        }

        public static bool SetActiveScene(Scene scene)
        {
            Entry e = Find(scene.handle);
            if (e == null || e == dontDestroy || !e.loaded) return false;
            Entry old = active;
            active = e;
            if (old != e) activeSceneChanged?.Invoke(new Scene(old.handle), scene);
            return true;
        }

        // Single: the old scenes' root objects are destroyed (DontDestroyOnLoad ones stay) and the new
        // scene becomes active. Additive: the scene is added beside them.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Entry e = NewEntry(sceneName);
            if (mode == LoadSceneMode.Single)
            {
                Entry old = active;
                foreach (Entry s in scenes.ToArray()) Unload(s);
                scenes.Add(e);
                active = e;
                sceneLoaded?.Invoke(new Scene(e.handle), mode);
                activeSceneChanged?.Invoke(new Scene(old.handle), new Scene(e.handle));
            }
            else
            {
                scenes.Add(e);
                sceneLoaded?.Invoke(new Scene(e.handle), mode);
            }
        }

        // Loaded one frame later.
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
            => new AsyncOperation(1, () => LoadScene(sceneName, mode));

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            Scene s = GetSceneByName(sceneName);
            return new AsyncOperation(1, () => { Entry e = Find(s.handle); if (e != null && e.loaded && e != active) Unload(e); });
        }

        static void Unload(Entry e)
        {
            foreach (GameObject go in new Scene(e.handle).GetRootGameObjects()) Object.Destroy(go);
            e.loaded = false;
            scenes.Remove(e);
            sceneUnloaded?.Invoke(new Scene(e.handle));
        }
    }
}
