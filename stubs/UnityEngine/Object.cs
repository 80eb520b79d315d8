// Stand-in for Unity's UnityEngine.Object: instance ids, names, hide flags, the "== null once destroyed"
// rule, Destroy, DontDestroyOnLoad, Instantiate and the finding of live objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None }

    public enum FindObjectsInactive { Exclude }

    public class Object
    {
        // Every live object, in creation order, by instance id.
        internal static readonly Dictionary<int, Object> live = new Dictionary<int, Object>();
        static int nextId = 1;

        readonly int instanceId;
        string objectName = "";
        internal bool destroyed;

        public Object()
        {
            instanceId = nextId++;
            live[instanceId] = this;
        }

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && destroyed;
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // A destroyed object compares equal to null, as in Unity.
        static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null), yNull = ReferenceEquals(y, null);
            if (xNull && yNull) return true;
            if (yNull) return !IsAlive(x);
            if (xNull) return !IsAlive(y);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => IsAlive(exists);

        // Destroy: with t > 0 it happens t seconds later (game time); else at once.
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            if (t > 0f) { EngineLoop.DestroyLater(obj, Time.time + t); return; }
            obj.DestroyNow();
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            live.Remove(instanceId);
        }

        // The object's root GameObject leaves its scene for the "DontDestroyOnLoad" scene.
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DontDestroyScene);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Instantiate((Object)original, position, rotation);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
            => Clone(original, null, position, rotation);

        static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                // Assets (ScriptableObject, Material, ...): a field-by-field copy.
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                Serialization.CopySerialized(original, copy, o => o);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject clone = GameObject.CloneTree(sourceGo, parent, position, rotation);
            if (original is Component c)
            {
                int index = sourceGo.components.IndexOf(c);
                return clone.components[index];
            }
            return clone;
        }

        internal static List<Object> LiveObjects() => new List<Object>(live.Values);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            Object[] all = FindObjectsByType(typeof(T), findObjectsInactive, sortMode);
            var typed = new T[all.Length];
            for (int i = 0; i < all.Length; i++) typed[i] = (T)all[i];
            return typed;
        }

        // Scene objects only (GameObjects and their components), as in Unity; creation order is id order.
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            var found = new List<Object>();
            foreach (Object o in LiveObjects())
            {
                if (!type.IsInstanceOfType(o)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go == null || !go.scene.IsValid()) continue;
                if (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                found.Add(o);
            }
            return found.ToArray();
        }
    }
}
