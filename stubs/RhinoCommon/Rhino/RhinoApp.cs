// Part of the stand-in for the Rhino host (RhinoCommon): the application, its UI thread and command line.
using System.Collections.Concurrent;
using System.Reflection;
using Rhino.Commands;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler? Idle;
        public static event EventHandler? Closing;

        /// <summary>
        /// Fixed at 8 and 0 in this stub, whereas Rhino reports the version and service release of
        /// the executable that is running.
        /// </summary>
        public static int ExeVersion => 8;
        public static int ExeServiceRelease => 0;

        public static bool InvokeRequired => !UiThread.IsCurrent;

        /// <summary>
        /// Prints to the process's standard output in this stub; Rhino writes the message to its
        /// command-line history instead.
        /// </summary>
        public static void WriteLine(string message) => Console.Out.WriteLine(message);

        /// <summary>Posts the delegate to the UI thread and returns at once.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (method == null) throw new ArgumentNullException(nameof(method));
            UiThread.Post(() =>
            {
                if (method is Action action && (args == null || args.Length == 0)) action();
                else
                {
                    try { method.DynamicInvoke(args); }
                    catch (TargetInvocationException tie) when (tie.InnerException != null)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                    }
                }
            });
        }

        /// <summary>
        /// Empty in this stub, so no window takes focus; Rhino moves keyboard focus to its main
        /// window.
        /// </summary>
        public static void SetFocusToMainWindow() { }

        /// <summary>Ends the application: raises Closing and stops the UI thread after the current work item.</summary>
        public static void Exit()
        {
            // Exiting here only raises Closing and stops the UI thread loop, and no document is
            // closed or saved, whereas Rhino itself shuts down.
            RaiseClosing();
            UiThread.Stop();
        }

        /// <summary>
        /// Runs a command script: the first word names a created command (by EnglishName, with Rhino's
        /// "_", "-" and "!" prefixes allowed); the following words answer that command's prompts.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            if (string.IsNullOrWhiteSpace(script)) return false;
            var words = ScriptTokens.Split(script);
            var ran = false;
            while (words.Count > 0)
            {
                var word = words.Dequeue();
                var name = word.TrimStart('_', '-', '!');
                // As on Rhino's command line, a "-" before the name runs the command's scripted form.
                var mode = word.Substring(0, word.Length - name.Length).Contains('-') ? RunMode.Scripted : RunMode.Interactive;
                if (name.Length == 0) continue;
                // Only commands created in this process are found by name, so Rhino's built-in
                // commands are unknown here, and a script that names one stops at that word and
                // returns whether any earlier command ran.
                var command = Command.Find(name);
                if (command == null)
                {
                    WriteLine($"Unknown command: {name}");
                    return ran;
                }
                if (echo) WriteLine(name);
                var previous = ScriptTokens.Current;
                ScriptTokens.Current = words;
                try
                {
                    var doc = RhinoDoc.ActiveDoc;
                    var result = command.Run(doc, mode);
                    ran = true;
                    if (result != Result.Success && result != Result.Nothing)
                    {
                        return ran;
                    }
                }
                finally
                {
                    ScriptTokens.Current = previous;
                }
            }
            return ran;
        }

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
        internal static void RaiseClosing() => Closing?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>The words of the command script being run; prompts of Rhino.Input take them in order.</summary>
    internal static class ScriptTokens
    {
        [ThreadStatic] private static Queue<string>? _current;

        internal static Queue<string>? Current { get => _current; set => _current = value; }

        internal static Queue<string> Split(string script)
        {
            var words = new Queue<string>();
            var sb = new System.Text.StringBuilder();
            var quoted = false;
            foreach (var c in script)
            {
                if (c == '"') { quoted = !quoted; continue; }
                if (!quoted && (char.IsWhiteSpace(c)))
                {
                    if (sb.Length > 0) { words.Enqueue(sb.ToString()); sb.Clear(); }
                    continue;
                }
                sb.Append(c);
            }
            if (sb.Length > 0) words.Enqueue(sb.ToString());
            return words;
        }

        /// <summary>Takes the next script word, or null when the script has none left (or no script runs).</summary>
        internal static string? Next()
        {
            var q = _current;
            if (q == null || q.Count == 0) return null;
            return q.Dequeue();
        }

        internal static bool IsScripted => _current != null;
    }

    /// <summary>The single UI thread of the stand-in host, with a posting SynchronizationContext.</summary>
    internal static class UiThread
    {
        private static readonly object Gate = new();
        private static readonly BlockingCollection<Action> Queue = new();
        private static Thread? _thread;
        private static volatile bool _stopping;

        internal static bool IsCurrent => _thread != null && Thread.CurrentThread == _thread;
        internal static bool IsRunning => _thread != null && _thread.IsAlive;
        internal static Thread? Thread_ => _thread;

        internal static void EnsureStarted()
        {
            lock (Gate)
            {
                if (_thread != null) return;
                _stopping = false;
                _thread = new Thread(Loop) { Name = "Rhino UI", IsBackground = true };
                _thread.SetApartmentState(OperatingSystem.IsWindows() ? ApartmentState.STA : ApartmentState.Unknown);
                _thread.Start();
            }
        }

        internal static void Post(Action action)
        {
            EnsureStarted();
            Queue.Add(action);
        }

        /// <summary>Runs the function on the UI thread and waits for its result.</summary>
        internal static T Invoke<T>(Func<T> func)
        {
            if (IsCurrent) return func();
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { tcs.SetResult(func()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task.GetAwaiter().GetResult();
        }

        internal static void Stop()
        {
            _stopping = true;
            Queue.Add(() => { });
        }

        internal static void Join(TimeSpan timeout)
        {
            Thread? t;
            lock (Gate) t = _thread;
            if (t != null && !IsCurrent) t.Join(timeout);
        }

        private static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext());
            while (!_stopping)
            {
                if (Queue.TryTake(out var action, 100))
                {
                    Run(action);
                    continue;
                }
                Run(RhinoApp.RaiseIdle);
            }
            lock (Gate) { _thread = null; }
        }

        private static void Run(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Unhandled exception on the UI thread: {ex}");
            }
        }

        private sealed class UiSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object? state) => UiThread.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object? state)
            {
                if (IsCurrent) d(state);
                else Invoke<object?>(() => { d(state); return null; });
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
