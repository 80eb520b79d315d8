// Stand-in for BepInEx's BepInEx.Logging.DiskLogListener: writes the events it is set to show to a
// file under BepInEx/ (LogOutput.log), one "[Level  :Source] message" line each, flushed at once.
using System;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    public class DiskLogListener : ILogListener
    {
        readonly object _lock = new object();
        StreamWriter _writer;

        /// <summary>The levels written to the file.</summary>
        public LogLevel DisplayedLogLevel { get; set; }

        /// <summary>The file's full path.</summary>
        public string FilePath { get; }

        /// <param name="localPath">file name under BepInEx/</param>
        /// <param name="displayedLogLevel">levels written</param>
        /// <param name="appendLog">keep what the file holds (otherwise it starts empty)</param>
        public DiskLogListener(string localPath, LogLevel displayedLogLevel = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info,
                               bool appendLog = false)
        {
            DisplayedLogLevel = displayedLogLevel;
            FilePath = Path.Combine(Paths.BepInExRootPath, localPath);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Shared for reading and deleting, so the log can be read (or copied) while it is written.
            var stream = new FileStream(FilePath, appendLog ? FileMode.Append : FileMode.Create, FileAccess.Write,
                                        FileShare.ReadWrite | FileShare.Delete);
            _writer = new StreamWriter(stream, new UTF8Encoding(false));
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) == 0) return;
            lock (_lock)
            {
                if (_writer == null) return;
                _writer.WriteLine(eventArgs.ToString());
                _writer.Flush();
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }
    }
}
