// Stand-in for the part of Unity's serialization Instantiate uses: the fields Unity would serialize
// (public or [SerializeField]; not static, readonly or [NonSerialized]) are copied to the clone;
// references to objects inside the copied hierarchy are pointed at their copies; arrays, List<T> and
// [Serializable] classes are copied, not shared. Other fields keep the clone's own initial values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    internal static class Serialization
    {
        static readonly object Skip = new object();

        internal static void CopySerialized(object from, object to, Func<Object, Object> remap)
        {
            for (Type t = from.GetType(); t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(f)) continue;
                    object v = CopyValue(f.GetValue(from), f.FieldType, remap, 0);
                    if (v != Skip) f.SetValue(to, v);
                }
            }
        }

        static bool IsSerialized(FieldInfo f)
            => !f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized
               && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));

        static object CopyValue(object v, Type declared, Func<Object, Object> remap, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return remap(o);
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType) return v;
            if (depth > 10 || typeof(Delegate).IsAssignableFrom(t)) return Skip;
            if (t.IsArray && t.GetArrayRank() == 1)
            {
                var src = (Array)v;
                Type et = t.GetElementType();
                var copy = Array.CreateInstance(et, src.Length);
                for (int i = 0; i < src.Length; i++)
                {
                    object e = CopyValue(src.GetValue(i), et, remap, depth + 1);
                    if (e == Skip) return Skip;
                    copy.SetValue(e, i);
                }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = t.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)v)
                {
                    object e = CopyValue(item, et, remap, depth + 1);
                    if (e == Skip) return Skip;
                    copy.Add(e);
                }
                return copy;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericType && !typeof(IEnumerable).IsAssignableFrom(t))
            {
                object copy;
                try { copy = Activator.CreateInstance(t, true); }
                catch { return Skip; }
                for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                {
                    foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!IsSerialized(f)) continue;
                        object fv = CopyValue(f.GetValue(v), f.FieldType, remap, depth + 1);
                        if (fv != Skip) f.SetValue(copy, fv);
                    }
                }
                return copy;
            }
            return Skip;
        }
    }
}
