// Stand-in for Unity's QualitySettings, SystemInfo and UnityEngine.Rendering.GraphicsDeviceType.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        OpenGLES2 = 8,
        OpenGLES3 = 11,
        PlayStation4 = 13,
        XboxOne = 14,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21
    }
}

namespace UnityEngine
{
    public static class QualitySettings
    {
        // 0: frames are paced by Application.targetFrameRate; n > 0 (not in batch mode): 60/n per second.
        public static int vSyncCount { get; set; }
        public static int antiAliasing { get; set; }
    }

    public static class SystemInfo
    {
        // A batch-mode run has no graphics device. A player run reports the Linux player's OpenGL
        // core device: its only screen is EngineLoop.ScreenText, and no renderer counters exist.
        public static GraphicsDeviceType graphicsDeviceType
            => Application.isBatchMode ? GraphicsDeviceType.Null : GraphicsDeviceType.OpenGLCore;

        public static string graphicsDeviceName => Application.isBatchMode ? "Null Device" : "none (text screen)";
        public static int graphicsMemorySize => 0;
        public static int processorCount => Environment.ProcessorCount;
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        public static string deviceName => Environment.MachineName;
        public static string deviceUniqueIdentifier => "n/a";
        public static int systemMemorySize => 0;
    }
}
