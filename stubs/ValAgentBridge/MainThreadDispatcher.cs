// Stand-in for the bridge's dispatcher: tool calls are queued from any thread and run on the main thread.
using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace ValAgentBridge
{
    public class MainThreadDispatcher : MonoBehaviour
    {
        public static readonly ConcurrentQueue<Action> ExecutionQueue = new ConcurrentQueue<Action>();
        /// <summary>The frame in which a queued call last ran.</summary>
        public static int LastWorkFrame = -1;

        void Update()
        {
            while (ExecutionQueue.TryDequeue(out var action))
            {
                LastWorkFrame = Time.frameCount;
                action();
            }
        }
    }
}
