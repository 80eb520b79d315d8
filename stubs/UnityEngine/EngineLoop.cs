// The stand-in engine's own driver (no Unity counterpart): the host calls Init once, then Frame in a
// loop; PressKey, Click and Drag feed input; ScreenText reads what OnGUI drew; Quit ends the run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<AsyncOperation> operations = new List<AsyncOperation>();
        static readonly List<(Object obj, float at)> pendingDestroys = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();

        static double lastFrameStart = -1;
        static double nextDue = -1;
        static KeyCode pendingKey = KeyCode.None;
        static KeyCode[] pendingHeld = new KeyCode[0];
        static KeyCode releaseKey = KeyCode.None;
        static bool quitDone;

        // Set by Application.Quit: the host should stop calling Frame and call Quit.
        public static bool QuitRequested { get; internal set; }

        public static void Init(bool batchMode)
        {
            Application.isBatchMode = batchMode;
            lastFrameStart = -1;
        }

        // Takes a root GameObject out of every scene, as a prefab asset loaded from a bundle is: its
        // scene is not valid, it is never active in the hierarchy (no Awake, Update...), scene loads
        // do not destroy it, and Instantiate puts its copies into the active scene.
        public static void MakeAsset(GameObject root)
        {
            if (root == null) return;
            root.transform.SetParent(null, true);
            root.MoveToScene(0);
        }

        public static void PressKey(KeyCode key, params KeyCode[] held)
        {
            pendingKey = key;
            pendingHeld = held ?? new KeyCode[0];
        }

        public static void Click(string text) => IMGUI.pendingClick = text;

        // The player drags a window by its title area: mouse button 0 held this frame, released the next.
        public static void Drag(float dx, float dy)
        {
            PressKey(KeyCode.Mouse0);
            IMGUI.pendingDrag = new Vector2(dx, dy);
        }

        public static string ScreenText => IMGUI.screenText;

        // One whole frame: time, input, Start, FixedUpdate, Update, coroutines, LateUpdate, OnGUI,
        // end-of-frame coroutines; paced as Unity does (see Pace).
        public static void Frame()
        {
            Pace();
            AdvanceTime();
            FeedInput();

            foreach (MonoBehaviour mb in Runnable())
            {
                if (mb.started || !Runs(mb)) continue;
                mb.started = true;
                if (mb.Messages.start == null) continue;
                object result = Invoke(mb, mb.Messages.start);
                if (result is IEnumerator routine && Runs(mb)) mb.StartCoroutine(routine);
            }

            // Fixed steps due since the last frame.
            int steps = 0;
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time && steps < 10)
            {
                steps++;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                foreach (MonoBehaviour mb in Having(m => m.fixedUpdate))
                    if (mb.started && Runs(mb)) Invoke(mb, mb.Messages.fixedUpdate);
                Time.inFixedTimeStep = false;
                ResumeCoroutines(Coroutine.Phase.Fixed);
            }
            if (steps == 10) Time.fixedTime = Time.time;

            foreach (MonoBehaviour mb in Having(m => m.update))
                if (mb.started && Runs(mb)) Invoke(mb, mb.Messages.update);

            ResumeCoroutines(Coroutine.Phase.Normal);
            TickOperations();
            RunPendingDestroys();

            foreach (MonoBehaviour mb in Having(m => m.lateUpdate))
                if (mb.started && Runs(mb)) Invoke(mb, mb.Messages.lateUpdate);

            IMGUI.RunPasses(Having(m => m.onGUI));

            ResumeCoroutines(Coroutine.Phase.EndOfFrame);
            Time.frameCount++;
        }

        // OnApplicationQuit, Application.quitting, then OnDisable/OnDestroy of every live object.
        public static void Quit()
        {
            if (quitDone) return;
            quitDone = true;
            foreach (MonoBehaviour mb in Runnable())
                if (Runs(mb)) Send(mb, "OnApplicationQuit");
            try { Application.RaiseQuitting(); }
            catch (Exception e) { Debug.LogException(e); }
            foreach (Object o in Object.LiveObjects())
            {
                if (o is GameObject go && go.transform.parent == null && go) go.DestroyNow();
            }
            foreach (Object o in Object.LiveObjects())
                if (o) o.DestroyNow();
        }

        // Vsync (not in batch mode) paces to 60/n, else Application.targetFrameRate > 0 to it, else
        // frames are not paced. Frames are due at steady intervals; a late frame is made up by the next
        // ones (at most one interval of catching up), so the average rate is the target even though
        // sleeps are coarse.
        static void Pace()
        {
            int fps = QualitySettings.vSyncCount > 0 && !Application.isBatchMode ? Math.Max(1, 60 / QualitySettings.vSyncCount) : Application.targetFrameRate;
            if (lastFrameStart < 0 || fps <= 0) { nextDue = -1; return; }
            double interval = 1.0 / fps, now = Time.Now;
            nextDue = nextDue < 0 ? lastFrameStart + interval : Math.Max(nextDue + interval, now - interval);
            double left = nextDue - now;
            if (left > 0) Thread.Sleep(TimeSpan.FromMilliseconds(Math.Round(left * 1000)));
        }

        static void AdvanceTime()
        {
            double now = Time.Now;
            double delta = lastFrameStart < 0 ? 0.0 : now - lastFrameStart;
            lastFrameStart = now;
            float unscaled = (float)delta;
            float scaledDelta = Math.Min(unscaled, Time.maximumDeltaTime) * Time.timeScale;
            Time.unscaledDeltaTime = unscaled;
            Time.unscaledTime += unscaled;
            Time.deltaTime = scaledDelta;
            Time.time += scaledDelta;
        }

        // The pressed key is down (and held) this frame, up the next; modifiers are held this frame.
        static void FeedInput()
        {
            Input.down.Clear();
            Input.held.Clear();
            Input.up.Clear();
            if (releaseKey != KeyCode.None)
            {
                Input.up.Add(releaseKey);
                releaseKey = KeyCode.None;
            }
            if (pendingKey != KeyCode.None)
            {
                Input.down.Add(pendingKey);
                Input.held.Add(pendingKey);
                foreach (KeyCode k in pendingHeld) Input.held.Add(k);
                releaseKey = pendingKey;
                pendingKey = KeyCode.None;
                pendingHeld = new KeyCode[0];
            }
        }

        static List<MonoBehaviour> Runnable()
        {
            behaviours.RemoveAll(b => b.destroyed);
            return new List<MonoBehaviour>(behaviours);
        }

        // The live behaviours whose class has the message.
        static List<MonoBehaviour> Having(Func<MessageTable, MethodInfo> message)
        {
            behaviours.RemoveAll(b => b.destroyed);
            var list = new List<MonoBehaviour>();
            foreach (MonoBehaviour mb in behaviours)
                if (message(mb.Messages) != null) list.Add(mb);
            return list;
        }

        // The per-frame messages of one class, looked up once.
        internal sealed class MessageTable
        {
            internal MethodInfo start, fixedUpdate, update, lateUpdate, onGUI;
            static readonly Dictionary<Type, MessageTable> tables = new Dictionary<Type, MessageTable>();

            internal static MessageTable For(Type type)
            {
                if (tables.TryGetValue(type, out MessageTable t)) return t;
                t = new MessageTable
                {
                    start = FindMessage(type, "Start"),
                    fixedUpdate = FindMessage(type, "FixedUpdate"),
                    update = FindMessage(type, "Update"),
                    lateUpdate = FindMessage(type, "LateUpdate"),
                    onGUI = FindMessage(type, "OnGUI")
                };
                tables[type] = t;
                return t;
            }
        }

        internal static bool Runs(MonoBehaviour mb)
            => !mb.destroyed && mb.enabled && mb.awoken && mb.gameObject != null && mb.gameObject.activeInHierarchy;

        static void ResumeCoroutines(Coroutine.Phase phase)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done) continue;
                MonoBehaviour owner = c.owner;
                if (owner.destroyed || owner.gameObject == null || !owner.gameObject.activeInHierarchy)
                {
                    c.Stop(); // Unity stops coroutines of destroyed or deactivated objects
                    continue;
                }
                if (c.Ready(phase)) c.Step();
            }
        }

        static void TickOperations()
        {
            foreach (AsyncOperation op in operations.ToArray())
            {
                if (--op.framesLeft > 0) continue;
                operations.Remove(op);
                try { op.Finish(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void DestroyLater(Object obj, float at) => pendingDestroys.Add((obj, at));

        static void RunPendingDestroys()
        {
            foreach (var (obj, at) in pendingDestroys.ToArray())
            {
                if (at > Time.time) continue;
                pendingDestroys.Remove((obj, at));
                Object.Destroy(obj);
            }
        }

        // Unity's messages: a parameterless method of that name anywhere in the class chain, private too.
        internal static MethodInfo FindMessage(Type type, string name)
        {
            var key = (type, name);
            if (messageCache.TryGetValue(key, out MethodInfo found)) return found;
            for (Type t = type; t != null && t.Assembly != typeof(EngineLoop).Assembly; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && m.GetParameters().Length == 0 && !m.IsGenericMethodDefinition) { found = m; break; }
                }
                if (found != null) break;
            }
            messageCache[key] = found;
            return found;
        }

        // Calls the message if the object has it; exceptions are logged, as Unity does.
        internal static object Send(Object target, string message)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            return m == null ? null : Invoke(target, m);
        }

        internal static object Invoke(Object target, MethodInfo m)
        {
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }
    }
}
