// Stand-in for HarmonyX's AccessTools: reflection helpers (any visibility), each handed on to Lib.Harmony's.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace HarmonyLib
{
    public static class AccessTools
    {
        /// <summary>A by-reference getter of an instance field.</summary>
        public delegate ref F FieldRef<in T, F>(T instance);

        /// <summary>A by-reference getter of a static field.</summary>
        public delegate ref F FieldRef<F>();

        /// <summary>The method (declared or inherited, any visibility) or null; parameters pick an overload.</summary>
        public static MethodInfo Method(Type type, string name, Type[] parameters = null) =>
            Backend.Method(type, name, parameters);

        public static FieldInfo Field(Type type, string name) => Backend.Field(type, name);

        public static PropertyInfo Property(Type type, string name) => Backend.Property(type, name);

        /// <summary>The nested type of that name, or null.</summary>
        public static Type Inner(Type type, string name) => Backend.Inner(type, name);

        /// <summary>The type of that full name from any loaded assembly, or null.</summary>
        public static Type TypeByName(string name) => Backend.TypeByName(name);

        public static List<MethodInfo> GetDeclaredMethods(Type type) => Backend.GetDeclaredMethods(type);

        /// <summary>A by-reference getter of T's instance field of that name; throws when there is none.</summary>
        public static FieldRef<T, F> FieldRefAccess<T, F>(string fieldName) => Backend.FieldRefAccess<T, F>(fieldName);

        /// <summary>A by-reference getter of that static field; throws when it is null or not static.</summary>
        public static FieldRef<F> StaticFieldRefAccess<F>(FieldInfo fieldInfo) => Backend.StaticFieldRefAccess<F>(fieldInfo);
    }
}
