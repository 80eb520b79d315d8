// Stand-in for Unity's Input and KeyCode: key and mouse-button state comes only from EngineLoop.PressKey.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        A = 97, D = 100, S = 115, W = 119,
        F9 = 290, F11 = 292,
        LeftShift = 304, LeftControl = 306, LeftAlt = 308,
        Mouse0 = 323, Mouse6 = 329
    }

    public static class Input
    {
        // This frame's state, set by EngineLoop at the start of each frame.
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);

        public static Vector3 mousePosition => Vector3.zero;
    }
}
