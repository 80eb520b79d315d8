// Stand-in for Unity's asset types (ScriptableObject, Texture, Texture2D, Material, Mesh, AudioClip)
// and Resources: finding live objects, instance ids and the asset clean-up.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.Send(so, "Awake");
            EngineLoop.Send(so, "OnEnable");
            return so;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            EngineLoop.Send(this, "OnDisable");
            EngineLoop.Send(this, "OnDestroy");
            MarkDestroyed();
        }
    }

    public class Material : Object
    {
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    // Pixels are kept in memory; Apply has no GPU to upload to.
    public class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[Math.Max(0, width * height)];
        }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public void Apply() { }
    }

    public class Mesh : Object
    {
    }

    public class AudioClip : Object
    {
    }

    public static class Resources
    {
        // Every live object of the type, active or not, scene objects and assets alike.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Object.LiveObjects())
                if (o is T t) list.Add(t);
            return list.ToArray();
        }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var list = new List<Object>();
            foreach (Object o in Object.LiveObjects())
                if (type.IsInstanceOfType(o)) list.Add(o);
            return list.ToArray();
        }

        public static Object InstanceIDToObject(int instanceID)
            => Object.live.TryGetValue(instanceID, out Object o) ? o : null;

        // Done a few frames later; the managed heap is collected as Unity does.
        public static AsyncOperation UnloadUnusedAssets()
            => new AsyncOperation(3, () => GC.Collect());
    }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
}
