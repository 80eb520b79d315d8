/*
 * Moves file writes off the calling thread. Append, Write and Job add actions to a queue, and one
 * background thread runs them one at a time in the order they were added. Errors from a job are
 * logged as warnings and do not stop later jobs. Dispose lets the thread drain what is queued and
 * waits up to five seconds for it.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace ValPerfMonitor
{
    /// <summary>Writes the log files on a thread of its own, in the order asked.</summary>
    internal sealed class BackgroundWriter : IDisposable
    {
        /// <summary>
        /// UTF-8 without a byte order mark, so appending never puts a marker into the middle of a
        /// file.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false);

        readonly Thread _thread;
        readonly ManualLogSource _log;
        readonly Queue<Action> _queue = new Queue<Action>();
        readonly AutoResetEvent _signal = new AutoResetEvent(false);
        volatile bool _stop;
        volatile bool _busy;

        /// <summary>
        /// True only while a job is running, not while jobs merely wait in the queue.
        /// </summary>
        public bool Busy => _busy;

        public BackgroundWriter(ManualLogSource log)
        {
            _log = log;
            _thread = new Thread(Run)
            {
                IsBackground = true,
                Name = "ValPerfMonitor writer",
                Priority = ThreadPriority.BelowNormal
            };
            _thread.Start();
        }

        public void Append(string path, string text)
        {
            Enqueue(() => Save(path, text, true));
        }

        public void Write(string path, string text)
        {
            Enqueue(() => Save(path, text, false));
        }

        /// <summary>
        /// The text is built on the writer thread, so costly formatting also stays off the caller's
        /// thread.
        /// </summary>
        public void Job(Func<(string path, string text)> build)
        {
            Enqueue(() =>
            {
                var (path, text) = build();
                Save(path, text, false);
            });
        }

        void Enqueue(Action job)
        {
            lock (_queue)
                _queue.Enqueue(job);
            _signal.Set();
        }

        static void Save(string path, string text, bool append)
        {
            // Creates the parent folder first; a folder that already exists is fine.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (append)
            {
                File.AppendAllText(path, text, Utf8);
                return;
            }
            File.WriteAllText(path, text, Utf8);
        }

        void Run()
        {
            do
            {
                // Wakes on a signal or every 500 ms, then drains the whole queue before checking
                // _stop, so jobs queued before Dispose are still written.
                _signal.WaitOne(500);
                while (true)
                {
                    Action job;
                    lock (_queue)
                    {
                        // The lock covers only the dequeue and the job runs outside it, so Enqueue
                        // never waits on disk I/O.
                        if (_queue.Count == 0) break;
                        job = _queue.Dequeue();
                    }
                    _busy = true;
                    try
                    {
                        job();
                    }
                    catch (Exception e)
                    {
                        _log.LogWarning("Log write failed: " + e.Message);
                    }
                    finally
                    {
                        _busy = false;
                    }
                }
            } while (!_stop);
        }

        public void Dispose()
        {
            _stop = true;
            _signal.Set();
            // The thread is a background thread, so if the five-second wait runs out it cannot
            // keep the process alive.
            _thread.Join(5000);
        }
    }
}
