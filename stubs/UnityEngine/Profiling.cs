// Stand-in for Unity's profiler APIs: UnityEngine.Profiling.Profiler (memory figures taken from the
// .NET runtime's GC), Unity.Profiling's ProfilerRecorder/ProfilerCategory (no renderer or native
// profiler here: a recorder never starts and reads as not valid) and FrameTimingManager (no GPU: no
// timings).
using System;
using System.Reflection;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        // Managed memory in use.
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);

        // The managed heap's size (GCMemoryInfo.HeapSizeBytes where the runtime has it; netstandard2.1
        // does not declare it, so it is read by reflection).
        public static long GetMonoHeapSizeLong()
        {
            long used = GC.GetTotalMemory(false);
            try
            {
                MethodInfo m = typeof(GC).GetMethod("GetGCMemoryInfo", Type.EmptyTypes);
                object info = m?.Invoke(null, null);
                object size = info?.GetType().GetProperty("HeapSizeBytes")?.GetValue(info);
                if (size is long heap && heap > 0) return Math.Max(heap, used);
            }
            catch
            {
            }
            return used;
        }

        // The stand-in engine allocates no native memory of its own: everything it holds is managed.
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string categoryName;

        public ProfilerCategory(string categoryName) { this.categoryName = categoryName; }

        public string Name => categoryName ?? "";

        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        WrapAroundWhenCapacityReached = 8,
        SumAllSamplesInFrame = 16,
        Default = 24
    }

    // No native profiler counters exist here, so no recorder is ever valid and values read 0.
    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1,
            ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) => default;

        public bool Valid => false;
        public long CurrentValue => 0;
        public long LastValue => 0;

        public void Dispose() { }
    }
}

namespace UnityEngine
{
    public struct FrameTiming
    {
        public double cpuFrameTime;
        public double cpuMainThreadFrameTime;
        public double cpuMainThreadPresentWaitTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
    }

    // No renderer or GPU here: frame timings are never available.
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}
