// Stand-in for Unity's GameObject: a named holder of components with a Transform, an active flag,
// a layer and tag, and a scene (that of its root).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal int sceneHandle;
        bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = SceneManager.GetActiveScene().handle;
            components = components ?? Type.EmptyTypes;
            // A RectTransform among the components takes the Transform's place.
            Type transformType = Array.Find(components, t => t != null && typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)AddComponentQuiet(transformType);
            foreach (Type t in components)
                if (t != transformType) AddComponent(t);
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        /// <summary>
        /// Any integer is stored as the layer here, while Unity accepts only layers 0 to 31 and
        /// rejects other values.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is kept as the tag in this stub, while Unity throws when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                Transform t = transform;
                for (; t != null; t = t.parent)
                    if (!t.gameObject.active) return false;
                // Objects in no scene (prefab assets, see EngineLoop.MakeAsset) never run.
                return transform.root.gameObject.sceneHandle != 0;
            }
        }

        public bool isStatic { get; set; }

        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);

        // Active-state changes run OnEnable/OnDisable (and a first Awake) over the whole subtree.
        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = ActiveStates(transform);
            active = value;
            ApplyActiveChanges(before);
        }

        internal static List<(GameObject go, bool wasActive)> ActiveStates(Transform top)
        {
            var list = new List<(GameObject, bool)>();
            void Walk(Transform t)
            {
                list.Add((t.gameObject, t.gameObject.activeInHierarchy));
                foreach (Transform c in t.children.ToArray()) Walk(c);
            }
            Walk(top);
            return list;
        }

        internal static void ApplyActiveChanges(List<(GameObject go, bool wasActive)> before)
        {
            foreach (var (go, wasActive) in before)
            {
                bool now = go.activeInHierarchy;
                if (now == wasActive) continue;
                foreach (Component c in go.components.ToArray())
                {
                    if (!(c is MonoBehaviour mb)) continue;
                    if (now) mb.Activate(); else mb.Deactivate();
                }
            }
        }

        internal void MoveToScene(int handle)
        {
            var before = ActiveStates(transform);
            sceneHandle = handle;
            ApplyActiveChanges(before);
        }

        // Components.
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component c = AddComponentQuiet(componentType);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Activate();
            return c;
        }

        /// <summary>
        /// The only check is that the type is a non-abstract Component, which throws
        /// ArgumentException otherwise. Unlike Unity, no [RequireComponent] dependencies are added.
        /// Nothing stops a second Transform or a second [DisallowMultipleComponent] component,
        /// which Unity refuses.
        /// </summary>
        internal Component AddComponentQuiet(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: not a component type: " + componentType);
            Component.pendingOwner = this;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
            finally
            {
                Component.pendingOwner = null;
            }
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.behaviours.Add(mb);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in components)
                if (!c.destroyed && c.GetType().Name == type) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && (object)component is Component live && live;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components)
                if (!c.destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (Component c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                list.AddRange(go.GetComponents<T>());
                foreach (Transform c in go.transform.children.ToArray()) Walk(c.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                list.AddRange(go.GetComponents(type));
                foreach (Transform c in go.transform.children.ToArray()) Walk(c.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        /// <summary>
        /// Only whole names are compared in this stub. Unity also accepts a path with '/' and walks
        /// the hierarchy down it, so a name like "Parent/Child" finds nothing here.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (Object o in LiveObjects())
                if (o is GameObject go && go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        // Destroying a GameObject: its children first, then OnDisable/OnDestroy of its behaviours.
        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform c in transform.children.ToArray()) c.gameObject.DestroyNow();
            foreach (Component c in components.ToArray())
                if (!(c is Transform)) c.DestroyNow();
            transform.SetParentQuiet(null);
            transform.MarkDestroyed();
            MarkDestroyed();
        }

        // Instantiate of a hierarchy: each object and component copied (serialized fields, with references
        // into the copied hierarchy pointed at the copies) before the copies' Awake and OnEnable run.
        internal static GameObject CloneTree(GameObject source, Transform parent, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            var made = new List<GameObject>();
            var pairs = new List<(Component from, Component to)>();
            GameObject Copy(GameObject src, Transform newParent)
            {
                var go = new GameObject(src.name) { active = false, layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
                made.Add(go);
                map[src] = go;
                map[src.transform] = go.transform;
                go.transform.SetParentQuiet(newParent);
                go.transform.localPosition = src.transform.localPosition;
                go.transform.localRotation = src.transform.localRotation;
                go.transform.localScale = src.transform.localScale;
                foreach (Component c in src.components)
                {
                    if (c is Transform || c.destroyed) continue;
                    Component copy = go.AddComponentQuiet(c.GetType());
                    map[c] = copy;
                    pairs.Add((c, copy));
                    if (c is Behaviour b) ((Behaviour)copy).SetEnabledQuiet(b.enabled);
                }
                foreach (Transform child in src.transform.children) Copy(child.gameObject, go.transform);
                return go;
            }
            GameObject root = Copy(source, parent);
            foreach (var (from, to) in pairs)
                Serialization.CopySerialized(from, to, o => map.TryGetValue(o, out Object mapped) ? mapped : o);
            root.name = source.name + "(Clone)";
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            var before = ActiveStates(root.transform);
            foreach (GameObject go in made)
                go.active = go == root ? source.active : FindSourceActive(source, root, go);
            ApplyActiveChanges(before);
            return root;
        }

        static bool FindSourceActive(GameObject source, GameObject root, GameObject copy)
        {
            // Follow the sibling-index path from the clone's root to the matching source object.
            var path = new Stack<int>();
            for (Transform t = copy.transform; t != root.transform; t = t.parent) path.Push(t.GetSiblingIndex());
            Transform s = source.transform;
            while (path.Count > 0) s = s.GetChild(path.Pop());
            return s.gameObject.active;
        }
    }
}
