// Stand-in for BepInEx's Unity log source: what the engine logs (Debug.Log, errors, exceptions) reaches
// BepInEx's listeners under the source name "Unity Log", with its stack trace after the message.
using System;
using UnityEngine;

namespace BepInEx.Logging
{
    internal sealed class UnityLogSource : ILogSource
    {
        public string SourceName => "Unity Log";
        public event EventHandler<LogEventArgs> LogEvent;

        public UnityLogSource()
        {
            Application.logMessageReceived += OnUnityLog;
        }

        void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            LogLevel level;
            switch (type)
            {
                case LogType.Error:
                case LogType.Assert:
                case LogType.Exception: level = LogLevel.Error; break;
                case LogType.Warning: level = LogLevel.Warning; break;
                default: level = LogLevel.Info; break;
            }
            string data = string.IsNullOrEmpty(stackTrace) ? condition : condition + "\n" + stackTrace.TrimEnd('\n');
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnUnityLog;
            Logger.RemoveSource(this);
        }
    }
}
