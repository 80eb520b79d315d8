// Stand-in for Unity's QualitySettings, SystemInfo and UnityEngine.Rendering.GraphicsDeviceType.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4,
        OpenGLCore = 17
    }
}

namespace UnityEngine
{
    public static class QualitySettings
    {
        // 0: frames are paced by Application.targetFrameRate; n > 0 (not in batch mode): 60/n per
        // second. 1 as in Unity's default quality level.
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SystemInfo
    {
        // A batch-mode run has no graphics device. A player run reports the Linux player's OpenGL
        // core device: its only screen is EngineLoop.ScreenText, and no renderer counters exist.
        public static GraphicsDeviceType graphicsDeviceType
            => Application.isBatchMode ? GraphicsDeviceType.Null : GraphicsDeviceType.OpenGLCore;
    }
}
