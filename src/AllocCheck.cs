/*
 * Measures what one named game method costs per call. Run resolves the type and its single
 * matching method, finds a live instance when the method is not static, and fills every argument
 * through Fill. It then drives a loop built by BuildLoop that calls the method a requested number
 * of times. FindInstance serves both the target and any reference-type argument, first through
 * static fields or properties with known names and then by searching the scene. Failures come back
 * as a Result with Error set rather than as exceptions.
 */
using HarmonyLib;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValPerfMonitor
{
    /// <summary>
    /// Calls one game method many times in a tight loop and measures how much
    /// managed memory and time each call costs.
    /// </summary>
    internal static class AllocCheck
    {
        /// <summary>
        /// Outcome of one Run. Error is set whenever the numbers are missing or not to be trusted,
        /// and Method and Instance start empty so they can be shown even after an early failure.
        /// </summary>
        public sealed class Result
        {
            public string Error;
            public int Calls;
            public int GcRuns;
            /// <summary>
            /// NaN when a gen-0 collection happened during the timed loop, because the heap
            /// difference is then meaningless.
            /// </summary>
            public double BytesPerCall;
            public double MicrosPerCall;
            public string Method = "";
            public string Instance = "";
        }

        /// <summary>
        /// Matches the signature emitted by BuildLoop: the target (null for static methods), the
        /// pre-filled arguments and how many calls to make.
        /// </summary>
        delegate void Loop(object target, object[] args, int count);

        public static Result Run(string typeName, string methodName, int calls, string timeArg)
        {
            var result = new Result();
            try
            {
                var type = AccessTools.TypeByName(typeName);
                if (type == null)
                {
                    result.Error = "type " + typeName + " not found";
                    return result;
                }
                // Only methods declared on the type itself count, not inherited ones; abstract and
                // open generic methods are dropped because they cannot be called directly.
                var methods = AccessTools.GetDeclaredMethods(type)
                    .Where(m => m.Name == methodName && !m.IsAbstract && !m.ContainsGenericParameters)
                    .ToList();
                if (methods.Count == 0)
                {
                    result.Error = typeName + "." + methodName + " not found";
                    return result;
                }
                // Overloads are rejected because the name alone cannot say which one to call.
                if (methods.Count > 1)
                {
                    result.Error = string.Format("{0} has {1} overloads; not supported", methodName, methods.Count);
                    return result;
                }
                var method = methods[0];
                result.Method = type.Name + "." + method.Name + "("
                    + string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name)) + ")";

                object target = null;
                if (!method.IsStatic)
                {
                    target = FindInstance(type);
                    if (target == null)
                    {
                        result.Error = "no live " + type.Name + " found";
                        return result;
                    }
                    result.Instance = Describe(target);
                }

                var parameters = method.GetParameters();
                var args = new object[parameters.Length];
                for (int n = 0; n < parameters.Length; n++)
                {
                    var parameter = parameters[n];
                    // An out parameter is allowed, since the method writes it and needs no
                    // meaningful input; a plain ref parameter is refused.
                    if (parameter.ParameterType.IsByRef && !parameter.IsOut)
                    {
                        result.Error = "ref parameter " + parameter.Name + " not supported";
                        return result;
                    }
                    // For out parameters the value is built for the element type, so out Vector3
                    // gets a Vector3, which BuildLoop then passes by address.
                    var parameterType = parameter.ParameterType.IsByRef
                        ? parameter.ParameterType.GetElementType()
                        : parameter.ParameterType;
                    if (!Fill(parameterType, timeArg, out args[n]))
                    {
                        result.Error = "can't fill parameter " + parameter.Name + " (" + parameter.ParameterType.Name + ")";
                        return result;
                    }
                    // For a static method whose first argument is a Unity object, that object is
                    // shown as the instance.
                    if (args[n] is Object unityObject && n == 0 && method.IsStatic)
                        result.Instance = Describe(unityObject);
                }

                var loop = BuildLoop(method);
                // Twenty untimed calls run first, so JIT compilation and any first-call setup of
                // the target fall outside the measurement.
                loop(target, args, 20);
                // The count is forced into the range 10 to 1,000,000; a request of 3 becomes 10.
                calls = Mathf.Clamp(calls, 10, 1000000);
                int gcBefore = GC.CollectionCount(0);
                // GetTotalMemory(false) reads the heap without forcing a collection, so the loop
                // starts from the heap as it is.
                long heapBefore = GC.GetTotalMemory(false);
                var watch = Stopwatch.StartNew();
                loop(target, args, calls);
                watch.Stop();
                long heapAfter = GC.GetTotalMemory(false);
                result.GcRuns = GC.CollectionCount(0) - gcBefore;
                result.Calls = calls;
                // Example: 10,000 calls that grow the heap by 320,000 bytes give 32 bytes per
                // call. If any gen-0 collection ran, memory may have been reclaimed mid-loop, so
                // NaN is reported instead.
                result.BytesPerCall = result.GcRuns > 0 ? double.NaN : (double)(heapAfter - heapBefore) / calls;
                // Elapsed milliseconds times 1000, divided by calls; 50 ms over 10,000 calls is 5
                // microseconds per call.
                result.MicrosPerCall = watch.Elapsed.TotalMilliseconds * 1000.0 / calls;
                if (result.GcRuns > 0)
                    result.Error = "a garbage collection ran during the check; run it again";
            }
            catch (Exception e)
            {
                // Reports the wrapped exception when there is one, such as from a reflection
                // getter, otherwise the exception itself.
                var inner = e.InnerException ?? e;
                result.Error = inner.GetType().Name + ": " + inner.Message;
            }
            return result;
        }

        /// <summary>
        /// Looks for a usable object of the given type. Static fields and properties with the
        /// listed names are tried in order, the field before the property for each name. A value is
        /// accepted only if it is not null and, for Unity objects, not destroyed, since Unity's
        /// equality treats a destroyed object as null. Returns null when nothing fits.
        /// </summary>
        static object FindInstance(Type type)
        {
            foreach (string name in new[] { "instance", "m_instance", "Instance", "m_localPlayer" })
            {
                var field = AccessTools.Field(type, name);
                // The member must be static and its declared type must be assignable to the
                // requested type.
                if (field != null && field.IsStatic && type.IsAssignableFrom(field.FieldType))
                {
                    object value = field.GetValue(null);
                    if (value != null && (!(value is Object unityObject) || unityObject != null))
                        return value;
                }
                var property = AccessTools.Property(type, name);
                if (property != null
                    && (property.GetGetMethod(true)?.IsStatic ?? false)
                    && type.IsAssignableFrom(property.PropertyType))
                {
                    object value = property.GetValue(null, null);
                    if (value != null && (!(value is Object unityObject) || unityObject != null))
                        return value;
                }
            }
            // The scene search applies only to Unity object types, and inactive objects are
            // skipped.
            if (typeof(Object).IsAssignableFrom(type))
            {
                var found = Object.FindObjectsByType(type, FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                var player = Player.m_localPlayer;
                if (found.Length == 0) return null;
                // Without a local player, or for non-component types, any found object will do.
                if (player == null || !typeof(Component).IsAssignableFrom(type)) return found[0];
                // Otherwise the component nearest the local player wins; squared distance gives
                // the same order as distance without a square root.
                return found.Cast<Component>()
                    .OrderBy(c => (c.transform.position - player.transform.position).sqrMagnitude)
                    .First();
            }
            return null;
        }

        /// <summary>
        /// Chooses an argument value for type t and returns false when the type has no rule, which
        /// makes Run fail for that parameter. Positions come from the local player, or the origin
        /// when there is none.
        /// </summary>
        static bool Fill(Type t, string timeArg, out object value)
        {
            var player = Player.m_localPlayer;
            Vector3 position = player != null ? player.transform.position : Vector3.zero;
            value = null;
            if (t == typeof(float))
            {
                // timeArg picks the float. "future" gives the current game time plus 1,000,000
                // seconds, a number is parsed with the invariant culture ("12.5" gives 12.5), and
                // anything else gives the current Time.time.
                if (timeArg == "future")
                    value = Time.time + 1e6f;
                else if (float.TryParse(timeArg, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                    value = parsed;
                else
                    value = Time.time;
                return true;
            }
            if (t == typeof(Vector3))
            {
                value = position;
                return true;
            }
            // Vector2s gets the zone that contains the position, through ZoneSystem.GetZone.
            if (t == typeof(Vector2s))
            {
                value = ZoneSystem.GetZone(position);
                return true;
            }
            if (t == typeof(long))
            {
                value = ZDOMan.GetSessionID();
                return true;
            }
            if (t == typeof(int))
            {
                value = 0;
                return true;
            }
            if (t == typeof(bool))
            {
                value = false;
                return true;
            }
            if (t == typeof(string))
            {
                value = "";
                return true;
            }
            // Any other reference type is searched for the same way as a target instance; other
            // value types cannot be filled.
            if (!t.IsValueType)
            {
                value = FindInstance(t);
                return value != null;
            }
            return false;
        }

        /// <summary>
        /// Components are described by name and world position, anything else by its type name.
        /// </summary>
        static string Describe(object o)
        {
            if (!(o is Component component)) return o.GetType().Name;
            return string.Format("{0} at {1}", component.name, component.transform.position);
        }

        /// <summary>
        /// Builds a method that unpacks the arguments once and then calls the target
        /// <c>count</c> times, so the loop itself allocates nothing.
        /// </summary>
        static Loop BuildLoop(MethodInfo method)
        {
            var parameters = method.GetParameters();
            // The dynamic method is owned by the target's declaring type and skips visibility
            // checks, so it can call private and internal members. Its parameters mirror the Loop
            // delegate.
            var dynamicMethod = new DynamicMethod("ValPerfMonitor_AllocCheck", typeof(void),
                new[] { typeof(object), typeof(object[]), typeof(int) }, method.DeclaringType, true);
            var il = dynamicMethod.GetILGenerator();

            LocalBuilder instance = null;
            // The target is cast or unboxed once, before the loop; a value-type target is copied
            // into a local here.
            if (!method.IsStatic)
            {
                instance = il.DeclareLocal(method.DeclaringType);
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(method.DeclaringType.IsValueType ? OpCodes.Unbox_Any : OpCodes.Castclass, method.DeclaringType);
                il.Emit(OpCodes.Stloc, instance);
            }

            // Each argument is taken out of the object array and unboxed or cast into a typed
            // local once, so the loop reads locals and boxes nothing per call.
            var locals = new LocalBuilder[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                var type = parameters[i].ParameterType.IsByRef
                    ? parameters[i].ParameterType.GetElementType()
                    : parameters[i].ParameterType;
                locals[i] = il.DeclareLocal(type);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldc_I4, i);
                il.Emit(OpCodes.Ldelem_Ref);
                il.Emit(type.IsValueType ? OpCodes.Unbox_Any : OpCodes.Castclass, type);
                il.Emit(OpCodes.Stloc, locals[i]);
            }

            // The loop is counter = 0, jump to the check, body, counter++, then check: loop while
            // counter < count. A count of zero or less never runs the body.
            var counter = il.DeclareLocal(typeof(int));
            var check = il.DefineLabel();
            var body = il.DefineLabel();
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Stloc, counter);
            il.Emit(OpCodes.Br, check);

            il.MarkLabel(body);
            // A struct method needs the address of its instance, so the local is loaded by
            // address; a class instance is loaded as a reference.
            if (instance != null)
                il.Emit(method.DeclaringType.IsValueType ? OpCodes.Ldloca : OpCodes.Ldloc, instance);
            // By-ref parameters get the address of their local, so out values land there and are
            // reused by the next call.
            for (int i = 0; i < parameters.Length; i++)
                il.Emit(parameters[i].ParameterType.IsByRef ? OpCodes.Ldloca : OpCodes.Ldloc, locals[i]);
            // Static and struct methods use call; class instance methods use callvirt, which also
            // dispatches to overrides.
            il.Emit(method.IsStatic || method.DeclaringType.IsValueType ? OpCodes.Call : OpCodes.Callvirt, method);
            // Any return value is discarded, so the stack is empty at the end of each iteration.
            if (method.ReturnType != typeof(void))
                il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ldloc, counter);
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Stloc, counter);

            il.MarkLabel(check);
            il.Emit(OpCodes.Ldloc, counter);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Blt, body);
            il.Emit(OpCodes.Ret);

            return (Loop)dynamicMethod.CreateDelegate(typeof(Loop));
        }
    }
}
