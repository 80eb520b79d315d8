// Stand-in for HarmonyX's HarmonyMethod: a patch method with its priority, before/after ordering and debug flag.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public class HarmonyMethod
    {
        public MethodInfo method;
        // -1: not set (Lib.Harmony then uses Priority.Normal).
        public int priority = -1;
        public string[] before;
        public string[] after;
        public bool? debug;

        public HarmonyMethod(MethodInfo method)
        {
            this.method = method ?? throw new ArgumentNullException(nameof(method));
        }

        /// <summary>The method of that name in methodType (any visibility), as AccessTools.Method finds it.</summary>
        public HarmonyMethod(Type methodType, string methodName)
        {
            method = AccessTools.Method(methodType, methodName)
                ?? throw new ArgumentException($"Cannot find method {methodName} in type {methodType?.FullName}");
        }

        public override string ToString() =>
            $"HarmonyMethod[{method?.DeclaringType?.FullName}.{method?.Name}, priority={priority}]";
    }
}
