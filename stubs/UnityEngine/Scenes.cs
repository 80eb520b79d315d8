// Stand-in for Unity's scenes (UnityEngine.SceneManagement): Scene handles, SceneManager's list of
// loaded scenes, the active scene, LoadScene and its events. A GameObject's scene is that of its root;
// new objects go to the active scene; DontDestroyOnLoad objects live in the scene "DontDestroyOnLoad".
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(int handle) { this.handle = handle; }

        public int handle { get; }

        internal SceneManager.Entry Entry => SceneManager.Find(handle);

        public string name => Entry?.name;
        public bool isLoaded => Entry != null && Entry.loaded;
        public bool IsValid() => Entry != null && Entry.loaded;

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
            public int handle;
            public string name;
            public bool loaded;
        }

        static readonly List<Entry> scenes = new List<Entry>();   // loaded scenes, DontDestroyOnLoad excluded
        static readonly Dictionary<int, Entry> known = new Dictionary<int, Entry>(); // unloaded ones keep their name
        static readonly Entry dontDestroy = new Entry { handle = 1, name = "DontDestroyOnLoad", loaded = true };
        static int nextHandle = 2;
        static Entry active;

        public static event Action<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            // The player starts in its first scene.
            active = NewEntry("main");
            scenes.Add(active);
        }

        static Entry NewEntry(string name)
        {
            var e = new Entry { handle = nextHandle++, name = name, loaded = true };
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

        // The old scenes' root objects are destroyed (DontDestroyOnLoad ones stay) and the new scene
        // becomes active.
        public static void LoadScene(string sceneName)
        {
            Entry e = NewEntry(sceneName);
            Entry old = active;
            foreach (Entry s in scenes.ToArray()) Unload(s);
            scenes.Add(e);
            active = e;
            activeSceneChanged?.Invoke(new Scene(old.handle), new Scene(e.handle));
        }

        static void Unload(Entry e)
        {
            foreach (GameObject go in new Scene(e.handle).GetRootGameObjects()) Object.Destroy(go);
            e.loaded = false;
            scenes.Remove(e);
        }
    }
}
