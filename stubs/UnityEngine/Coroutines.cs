// Stand-in for Unity's coroutines and yield instructions: Coroutine, YieldInstruction, WaitForSeconds,
// WaitForSecondsRealtime, WaitForEndOfFrame, WaitForFixedUpdate, WaitUntil, WaitWhile,
// CustomYieldInstruction and AsyncOperation. EngineLoop resumes them each frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < until;
                if (!wait) until = -1f;
                return wait;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    // An operation that completes a given number of frames later (EngineLoop counts them down).
    public class AsyncOperation : YieldInstruction
    {
        internal int framesLeft;
        internal Action onDone;
        Action<AsyncOperation> completedHandlers;

        public AsyncOperation() : this(1, null) { }

        internal AsyncOperation(int frames, Action onDone)
        {
            framesLeft = frames;
            this.onDone = onDone;
            if (frames <= 0) Finish(); else EngineLoop.operations.Add(this);
        }

        public bool isDone { get; private set; }
        /// <summary>
        /// Here progress is 0 until the operation is done and 1 after it, while Unity reports
        /// values in between as a load advances.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public int priority { get; set; }
        /// <summary>
        /// Finish never looks at priority or allowSceneActivation. In Unity, a scene load with
        /// allowSceneActivation set to false stops at 0.9 progress and stays not done until the
        /// flag is set back to true.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;

        // Handlers added after completion run at once, as in Unity.
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else completedHandlers += value; }
            remove { completedHandlers -= value; }
        }

        internal void Finish()
        {
            if (isDone) return;
            try { onDone?.Invoke(); }
            finally
            {
                isDone = true;
                completedHandlers?.Invoke(this);
            }
        }
    }

    // One running coroutine: a stack of iterators (nested IEnumerators run inside their parent).
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingFor;
        int waitFrame;
        float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            root = routine;
            stack.Push(routine);
        }

        internal void Stop()
        {
            done = true;
            stack.Clear();
            EngineLoop.coroutines.Remove(this);
        }

        internal enum Phase { Normal, Fixed, EndOfFrame }

        internal bool Ready(Phase phase)
        {
            if (done) return false;
            switch (waitingFor)
            {
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                case WaitForFixedUpdate _: return phase == Phase.Fixed;
                case WaitForSeconds _: return phase == Phase.Normal && Time.time >= resumeAt;
                case Coroutine c: return phase == Phase.Normal && c.done;
                case AsyncOperation a: return phase == Phase.Normal && a.isDone;
                default: return phase == Phase.Normal && Time.frameCount > waitFrame;
            }
        }

        // Runs until the next yield that waits (or the end).
        internal void Step()
        {
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Stop(); return; }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested && !(top is CustomYieldInstruction))
                {
                    stack.Push(nested);
                    continue;
                }
                if (top is CustomYieldInstruction) current = null; // still waiting: check again next frame
                waitingFor = current;
                waitFrame = Time.frameCount;
                if (current is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                return;
            }
        }
    }
}
