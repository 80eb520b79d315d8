// Stand-in for Unity's Time, Application, Debug and Screen: the clock is a real Stopwatch, the log
// goes to Application.logMessageReceived listeners (BepInEx's Unity log source).
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        internal static readonly Stopwatch clock = Stopwatch.StartNew();

        // Seconds from the process start (as in Unity's player) to the clock's start.
        static readonly double startOffset = ProcessAge();

        static double ProcessAge()
        {
            try
            {
                double age = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds;
                return age > 0 && age < 3600 ? age : 0;
            }
            catch
            {
                return 0;
            }
        }

        internal static double Now => startOffset + clock.Elapsed.TotalSeconds;

        public static float realtimeSinceStartup => (float)Now;

        // Set by EngineLoop at the start of each frame.
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static bool inFixedTimeStep { get; internal set; }
    }

    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13,
        WindowsServer = 43,
        LinuxServer = 44,
        OSXServer = 45
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static bool isBatchMode { get; internal set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string productName => "Valheim";
        public static string companyName => "IronGate";
        // Where a Unity player keeps its saves: <config>/unity3d/<company>/<product> on Linux,
        // AppData/LocalLow/<company>/<product> on Windows, Application Support on macOS.
        public static string persistentDataPath
        {
            get
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var os = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? 0
                    : System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) ? 1 : 2;
                if (os == 0) return System.IO.Path.Combine(home, "AppData", "LocalLow", companyName, productName);
                if (os == 1) return System.IO.Path.Combine(home, "Library", "Application Support", companyName, productName);
                string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config)) config = System.IO.Path.Combine(home, ".config");
                return System.IO.Path.Combine(config, "unity3d", companyName, productName);
            }
        }

        public static RuntimePlatform platform
        {
            get
            {
                bool win = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);
                bool mac = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX);
                if (isBatchMode) return win ? RuntimePlatform.WindowsServer : mac ? RuntimePlatform.OSXServer : RuntimePlatform.LinuxServer;
                return win ? RuntimePlatform.WindowsPlayer : mac ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
            }
        }

        // No browser or file manager here: the URL is printed.
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);

        // Ends the run the way EngineLoop.Quit does (the host checks EngineLoop.QuitRequested).
        public static void Quit() => EngineLoop.QuitRequested = true;

        internal static void RaiseQuitting() => quitting?.Invoke();

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    // Warnings, errors and exceptions carry a stack trace in Unity's form ("Namespace.Type:Method (ArgType)",
    // one frame a line, the caller first).
    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);

        public static void LogException(Exception exception)
        {
            if (exception == null) return;
            Application.RaiseLog(exception.GetType().Name + ": " + exception.Message, Format(new StackTrace(exception, false)), LogType.Exception);
        }

        // Plain Debug.Log lines carry no stack trace (the player's Log stack trace type is None);
        // warnings, errors and exceptions do.
        static void Write(object message, LogType type)
            => Application.RaiseLog(message == null ? "Null" : message.ToString(),
                type == LogType.Log ? "" : Format(new StackTrace(1, false)), type);

        static string Format(StackTrace trace)
        {
            var sb = new System.Text.StringBuilder();
            foreach (StackFrame frame in trace.GetFrames() ?? new StackFrame[0])
            {
                System.Reflection.MethodBase m = frame.GetMethod();
                if (m == null) continue;
                Type t = m.DeclaringType;
                // The engine's own calling machinery (reflection invoke, internal members) is no part of the
                // script's stack, and the stack ends where the engine's loop called in (as from native code).
                if (t == typeof(EngineLoop) && m.IsPublic) break;
                if (t == typeof(Debug) || m.Name.StartsWith("InvokeStub_") || (t?.Namespace ?? "").StartsWith("System.Reflection")) continue;
                if (t != null && t.Assembly == typeof(Debug).Assembly && (!m.IsPublic || !t.IsPublic)) continue;
                if (t == null) { sb.Append("(wrapper dynamic-method) ").Append(m.Name).Append('\n'); continue; }
                sb.Append(t.FullName).Append(':').Append(m.Name).Append(" (");
                System.Reflection.ParameterInfo[] ps = m.GetParameters();
                for (int i = 0; i < ps.Length; i++) sb.Append(i > 0 ? "," : "").Append(ps[i].ParameterType.Name);
                sb.Append(")\n");
            }
            return sb.ToString();
        }
    }

    // No display here: a fixed 1920x1080 window.
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
