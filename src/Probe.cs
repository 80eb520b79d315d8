/*
 * Measures the self cost of patched methods on the main thread through a prefix and a finalizer,
 * exposed as PrefixMethod and FinalizerMethod for patching. Prefix opens a nesting level holding a
 * start reading. Finalizer closes it, subtracts what nested levels reported plus their scaled
 * overhead, and adds the rest to per-frame tables indexed by source id and to the frame total of
 * that id's mod. A method is measured only once Register has given it an id, and CommitSources
 * then either folds each frame into the Source totals or drops it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace ValPerfMonitor
{
    /// <summary>
    /// Per-method profiler for patched methods on the main thread. A method is charged with
    /// its own cost only: what was spent inside nested patched calls (and their measured
    /// overhead) is subtracted. Depending on the mode the cost is stopwatch ticks or bytes
    /// allocated; a trace capture also records each prologue and epilogue timestamp.
    /// </summary>
    internal static class Probe
    {
        /// <summary>
        /// Prefix opens no level while this is false, but Finalizer checks only its state, so
        /// levels opened before recording stopped are still closed.
        /// </summary>
        internal static bool Recording;
        /// <summary>
        /// Only calls on this thread are measured, because one nesting stack and one set of tables
        /// is shared by all patched methods.
        /// </summary>
        internal static int MainThreadId;
        /// <summary>
        /// Overhead per nested call in units of 1/1024: with 2048 and three nested calls, 3 * 2048
        /// &gt;&gt; 10 = 6 is taken off the parent's self cost.
        /// </summary>
        internal static long ChildOverheadFx;
        internal static int SourceCount;
        private static int _touchedCount;

        internal static CaptureMode Mode = CaptureMode.Timing;
        /// <summary>
        /// Returns 0 until it is replaced, so an allocations capture records zero cost until then.
        /// </summary>
        internal static Func<long> ReadAllocated = () => 0L;

        /// <summary>
        /// Methods missing here get state -1 from Prefix and are then ignored by Finalizer.
        /// </summary>
        private static readonly Dictionary<MethodBase, int> Ids = new Dictionary<MethodBase, int>();

        // Per source, persistent until the next capture.
        internal static int[] SourceMod = new int[1024];
        /// <summary>
        /// These are totals over committed frames and are cleared by ResetSources, while SourceMod
        /// keeps each id's mod index.
        /// </summary>
        internal static long[] SourceCalls = new long[1024];
        internal static long[] SourceSelf = new long[1024];
        internal static long[] SourceMax = new long[1024];
        /// <summary>
        /// A per-frame value counts only while _frameStamp[id] equals _stamp, so a stale entry is
        /// zeroed on its first use instead of every table being cleared each frame.
        /// </summary>
        private static int[] _frameCalls = new int[1024];
        private static long[] _frameSelf = new long[1024];
        private static long[] _frameMax = new long[1024];
        private static int[] _frameStamp = new int[1024];
        /// <summary>
        /// Holds the ids used this frame, so CommitSources visits only those. The stamp check adds
        /// each id once, so this never holds more entries than there are ids.
        /// </summary>
        private static int[] _touched = new int[1024];
        private static int _stamp = 1;

        // Per managed DLL, one frame at a time. In a mode that reads bytes it is bytes
        // allocated; in a timing mode, stopwatch ticks.
        internal static long[] ModFrame = new long[256];
        internal static int[] ModFrameCalls = new int[256];

        // Per nesting level.
        private const int MaxDepth = 256;
        /// <summary>
        /// Indexed by depth, these hold the start reading, the summed totals of nested calls, and
        /// the number of nested calls.
        /// </summary>
        private static readonly long[] StackStart = new long[MaxDepth];
        private static readonly long[] StackChild = new long[MaxDepth];
        private static readonly int[] StackChildCount = new int[MaxDepth];
        private static int _depth;

        // Prologue and epilogue timestamps of a trace capture.
        internal const int TraceCapacity = 400000;
        /// <summary>
        /// Filled in order: a prologue stores the id and an epilogue its complement, so the sign
        /// tells them apart, for example 5 and then -6.
        /// </summary>
        internal static readonly int[] TraceSource = new int[TraceCapacity];
        internal static readonly long[] TraceTicks = new long[TraceCapacity];
        internal static int TraceCount;
        internal static bool TraceOverflow;

        internal static readonly MethodInfo PrefixMethod = typeof(Probe).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
        internal static readonly MethodInfo FinalizerMethod = typeof(Probe).GetMethod("Finalizer", BindingFlags.Static | BindingFlags.NonPublic);

        // Before the original runs: open a nesting level and remember where it started.
        private static void Prefix(MethodBase __originalMethod, out int __state)
        {
            // A state of -1 tells Finalizer this call opened no level, which keeps _depth balanced
            // when calls are skipped, including those past MaxDepth.
            __state = -1;
            if (!Recording || _depth >= MaxDepth || Thread.CurrentThread.ManagedThreadId != MainThreadId) return; // main thread only
            int id;
            if (!Ids.TryGetValue(__originalMethod, out id)) return;
            __state = id;
            int depth = _depth++;
            StackChild[depth] = 0L;
            StackChildCount[depth] = 0;
            if (Mode == CaptureMode.Allocations) StackStart[depth] = ReadAllocated();
            else
            {
                long now = Stopwatch.GetTimestamp();
                StackStart[depth] = now;
                if (Mode == CaptureMode.Trace)
                {
                    int at = TraceCount;
                    // Once the buffer is full, later stamps are dropped and TraceOverflow is set;
                    // ClearFrame resets both.
                    if (at < TraceCapacity)
                    {
                        TraceSource[at] = id;
                        TraceTicks[at] = now;
                        TraceCount = at + 1;
                    }
                    else TraceOverflow = true;
                }
            }
        }

        private static void Finalizer(int __state)
        {
            if (__state < 0) return;
            long now = Mode == CaptureMode.Allocations ? ReadAllocated() : Stopwatch.GetTimestamp();
            int depth = --_depth;
            // Example: a total of 1000, nested totals of 600 over 2 calls and a ChildOverheadFx of
            // 2048 give a self cost of 1000 - 600 - 4 = 396.
            long total = now - StackStart[depth];
            // self cost leaves out the nested calls and their measured per-call overhead
            long self = total - StackChild[depth] - (StackChildCount[depth] * ChildOverheadFx >> 10);
            // The parent is charged this call's whole total, nested calls included, so the
            // parent's own self cost leaves out the entire subtree.
            if (depth > 0)
            {
                StackChild[depth - 1] += total;
                StackChildCount[depth - 1]++;
            }
            if (Mode == CaptureMode.Trace)
            {
                int at = TraceCount;
                if (at < TraceCapacity)
                {
                    TraceSource[at] = ~__state; // complement marks the epilogue
                    TraceTicks[at] = now;
                    TraceCount = at + 1;
                }
                else TraceOverflow = true;
            }
            int id = __state;
            // On the first close of this id in the current frame, its frame values are reset and
            // the id is added to _touched.
            if (_frameStamp[id] != _stamp)
            {
                _frameStamp[id] = _stamp;
                _frameCalls[id] = 0;
                _frameSelf[id] = 0L;
                _frameMax[id] = 0L;
                _touched[_touchedCount++] = id;
            }
            _frameCalls[id]++;
            _frameSelf[id] += self;
            if (self > _frameMax[id]) _frameMax[id] = self;
            int mod = SourceMod[id];
            ModFrame[mod] += self;
            ModFrameCalls[mod]++;
        }

        internal static bool IsRegistered(MethodBase method) => Ids.ContainsKey(method);

        internal static int Register(MethodBase method, int modIndex)
        {
            int id;
            if (Ids.TryGetValue(method, out id)) return id;
            id = SourceCount++;
            // All id-indexed tables are doubled together, for example from 1024 to 2048 when id
            // 1024 is handed out.
            if (id >= SourceMod.Length)
            {
                // the tables are indexed by id, so they are grown together
                int grow = SourceMod.Length * 2;
                Array.Resize(ref SourceMod, grow);
                Array.Resize(ref SourceCalls, grow);
                Array.Resize(ref SourceSelf, grow);
                Array.Resize(ref SourceMax, grow);
                Array.Resize(ref _frameCalls, grow);
                Array.Resize(ref _frameSelf, grow);
                Array.Resize(ref _frameMax, grow);
                Array.Resize(ref _frameStamp, grow);
                Array.Resize(ref _touched, grow);
            }
            SourceMod[id] = modIndex;
            Ids[method] = id;
            return id;
        }

        /// <summary>
        /// Grows to modCount or to double the current length, whichever is larger.
        /// </summary>
        internal static void EnsureModCapacity(int modCount)
        {
            if (modCount <= ModFrame.Length) return;
            int n = Math.Max(modCount, ModFrame.Length * 2);
            Array.Resize(ref ModFrame, n);
            Array.Resize(ref ModFrameCalls, n);
        }

        internal static bool Idle => _depth == 0;

        internal static void ResetSources()
        {
            Array.Clear(SourceCalls, 0, SourceCalls.Length);
            Array.Clear(SourceSelf, 0, SourceSelf.Length);
            Array.Clear(SourceMax, 0, SourceMax.Length);
        }

        /// <summary>
        /// With counted false the frame's values are dropped. Either way, advancing _stamp makes
        /// every per-frame entry stale.
        /// </summary>
        internal static void CommitSources(bool counted)
        {
            if (counted)
            {
                for (int i = 0; i < _touchedCount; i++)
                {
                    int id = _touched[i];
                    SourceCalls[id] += _frameCalls[id];
                    SourceSelf[id] += _frameSelf[id];
                    if (_frameMax[id] > SourceMax[id]) SourceMax[id] = _frameMax[id];
                }
            }
            _touchedCount = 0;
            _stamp++;
        }

        /// <summary>
        /// Resets the per-mod frame totals and the trace buffer; per-source frame values are left
        /// to CommitSources.
        /// </summary>
        internal static void ClearFrame()
        {
            Array.Clear(ModFrame, 0, ModFrame.Length);
            Array.Clear(ModFrameCalls, 0, ModFrameCalls.Length);
            TraceCount = 0;
            TraceOverflow = false;
        }
    }
}
