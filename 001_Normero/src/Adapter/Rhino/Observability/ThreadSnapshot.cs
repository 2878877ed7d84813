using System;
using System.IO;
using System.Text;
using Normero.Core.Observability;

namespace Normero.Adapter.Rhino.Observability
{
    /// <summary>
    /// Snapshot of the UI thread for UiThreadWatchdog while the thread is frozen. The runtime
    /// offers no way to read another thread's managed stack, so the snapshot is what the OS shows
    /// of that thread (Linux /proc): its name, scheduler state, kernel wait channel and the
    /// syscall it is in.
    /// </summary>
    public static class ThreadSnapshot
    {
        private static readonly object _lock = new object();
        private static int _managedThreadId = -1;
        private static string? _taskDir;

        /// <summary>
        /// Called on the UI thread (plug-in load): records that thread's OS thread and hands the
        /// snapshotter to UiThreadWatchdog.
        /// </summary>
        public static void Register()
        {
            lock (_lock)
            {
                _managedThreadId = Environment.CurrentManagedThreadId;
                _taskDir = null;
                try
                {
                    // "/proc/thread-self" links to "<pid>/task/<tid>" of the calling thread.
                    var target = new FileInfo("/proc/thread-self").LinkTarget;
                    if (!string.IsNullOrEmpty(target))
                    {
                        _taskDir = Path.Combine("/proc", target);
                    }
                }
                catch
                {
                    // No /proc on this OS: no snapshots.
                }
            }
            UiThreadWatchdog.SetStackSnapshotter(Capture);
        }

        /// <summary>
        /// Null for a thread other than the registered one, or when /proc can't be read.
        /// </summary>
        public static string? Capture(int managedThreadId)
        {
            string? taskDir;
            lock (_lock)
            {
                if (managedThreadId != _managedThreadId)
                {
                    return null;
                }
                taskDir = _taskDir;
            }
            if (taskDir == null || !Directory.Exists(taskDir))
            {
                return null;
            }
            try
            {
                // stat is "tid (comm) state ...": the state letter follows the last ')'.
                var stat = File.ReadAllText(Path.Combine(taskDir, "stat"));
                int close = stat.LastIndexOf(')');
                int open = stat.IndexOf('(');
                var name = open >= 0 && close > open ? stat.Substring(open + 1, close - open - 1) : "";
                var state = close >= 0 && close + 2 < stat.Length ? stat[close + 2] : '?';

                var sb = new StringBuilder();
                sb.Append("managed thread ").Append(managedThreadId)
                  .Append(", OS thread ").Append(Path.GetFileName(taskDir))
                  .Append(" '").Append(name).AppendLine("'");
                sb.Append("state: ").Append(state).Append(" (").Append(StateName(state)).AppendLine(")");
                sb.Append("wchan: ").AppendLine(ReadOrEmpty(Path.Combine(taskDir, "wchan")));
                sb.Append("syscall: ").AppendLine(ReadOrEmpty(Path.Combine(taskDir, "syscall")));
                return sb.ToString();
            }
            catch
            {
                return null;
            }
        }

        private static string ReadOrEmpty(string path)
        {
            try { return File.ReadAllText(path).Trim(); }
            catch { return ""; }
        }

        private static string StateName(char state) => state switch
        {
            'R' => "running",
            'S' => "sleeping",
            'D' => "waiting on I/O",
            'T' => "stopped",
            't' => "traced",
            'Z' => "zombie",
            _ => "other"
        };
    }
}
