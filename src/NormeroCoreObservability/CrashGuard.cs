/*
 * Writes crash artifacts and a crash signal when an exception escapes, then flushes telemetry
 * within a time budget. Install hooks unhandled AppDomain exceptions and unobserved task
 * exceptions. InstallCriticalFirstChanceObserver also reacts to first-chance access-violation, SEH
 * and stack-overflow exceptions. Every path funnels into EmitCrashSync, which blocks re-entry,
 * calls WriteCrashArtifacts and then FlushSinks. When a session root is known, the crashes folder
 * gets a stack text, an optional minidump, a JSONL snapshot of recent signals and a signal JSON
 * that share one base name; the crash signal is emitted even without that folder. Failures are
 * swallowed so crash handling does not itself throw.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Normero.Core.Observability
{
    public static class CrashGuard
    {
        /// <summary>
        /// Guards both install flags, the flush budget set on install and the minidump writer
        /// reference.
        /// </summary>
        private static readonly object _lock = new();
        private static bool _installed;
        private static bool _firstChanceInstalled;
        /// <summary>
        /// Upper bound passed to flush or shutdown; only the first Install call can change it.
        /// </summary>
        private static TimeSpan _flushBudget = TimeSpan.FromSeconds(2.0);
        /// <summary>
        /// Used as re-entrancy counters through Interlocked; a value above 1 after incrementing
        /// means a write is already running.
        /// </summary>
        private static int _writeReentrancy;
        private static int _firstChanceReentrancy;
        /// <summary>
        /// Receives the target .dmp path and returns whether it wrote a dump; null means no dump is
        /// attempted.
        /// </summary>
        private static Func<string, bool>? _minidumpWriter;

        public static void SetMinidumpWriter(Func<string, bool>? writer)
        {
            lock (_lock)
                _minidumpWriter = writer;
        }

        public static void Install(TimeSpan? flushBudget = null)
        {
            lock (_lock)
            {
                // A repeated call returns here even when it passes a different budget, so the
                // handlers are attached only once.
                if (_installed)
                    return;

                if (flushBudget is { } fb)
                    _flushBudget = fb;

                AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
                TaskScheduler.UnobservedTaskException += OnUnobserved;
                _installed = true;
            }
        }

        public static void InstallCriticalFirstChanceObserver()
        {
            lock (_lock)
            {
                if (_firstChanceInstalled)
                    return;

                AppDomain.CurrentDomain.FirstChanceException += OnFirstChance;
                _firstChanceInstalled = true;
            }
        }

        private static void OnFirstChance(object? _, FirstChanceExceptionEventArgs e)
        {
            var ex = e.Exception;
            if (ex is null)
                return;

            if (!IsCorruptedStateClass(ex))
                return;

            // Stops nested first-chance handling, such as an exception raised while writing
            // artifacts starting another write; the increment is undone before returning.
            if (Interlocked.Increment(ref _firstChanceReentrancy) > 1)
            {
                Interlocked.Decrement(ref _firstChanceReentrancy);
                return;
            }

            try
            {
                // terminating is false so FlushSinks only flushes instead of shutting down,
                // because a first-chance exception may still be caught.
                EmitCrashSync(ex, "FirstChance." + ex.GetType().Name, terminating: false);
            }
            catch
            {
            }
            finally
            {
                Interlocked.Decrement(ref _firstChanceReentrancy);
            }
        }

        private static bool IsCorruptedStateClass(Exception ex)
        {
            return ex is AccessViolationException
                || ex is SEHException
                || ex is StackOverflowException;
        }

        private static void OnUnhandled(object? _, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case the cast yields null and
            // EmitCrashSync returns at once.
            EmitCrashSync(e.ExceptionObject as Exception, "AppDomain.Unhandled", e.IsTerminating);
        }

        private static void OnUnobserved(object? _, UnobservedTaskExceptionEventArgs e)
        {
            EmitCrashSync(e.Exception, "UnobservedTask", terminating: false);
        }

        public static void EmitCrashSync(Exception? ex, string source, bool terminating = false)
        {
            if (ex is null)
                return;

            // Only one crash write runs at a time, across threads and nested calls; a concurrent
            // or nested call is dropped, not queued.
            if (Interlocked.Increment(ref _writeReentrancy) > 1)
            {
                Interlocked.Decrement(ref _writeReentrancy);
                return;
            }

            try
            {
                WriteCrashArtifacts(ex, source);
                FlushSinks(terminating);
            }
            catch
            {
            }
            finally
            {
                Interlocked.Decrement(ref _writeReentrancy);
            }
        }

        private static void WriteCrashArtifacts(Exception ex, string source)
        {
            var utc = DateTime.UtcNow;
            var stamp = utc.ToString("yyyy-MM-ddTHH-mm-ss");
            var faultType = ex.GetType().FullName ?? "Exception";
            // The type name becomes part of the file names, reduced to path-safe characters by
            // SanitizeForPath.
            var typeSlug = SanitizeForPath(faultType);

            string? crashesDir = null;
            string? dumpRel = null;
            string? stackRel = null;
            int precedingCount = 0;

            if (SessionContext.IsInitialized)
            {
                var root = SessionContext.Current.SessionRootPath;
                if (!string.IsNullOrEmpty(root))
                {
                    crashesDir = Path.Combine(root, "crashes");
                    try
                    {
                        if (!Directory.Exists(crashesDir))
                            Directory.CreateDirectory(crashesDir);
                    }
                    catch
                    {
                        // When the folder cannot be created, all file artifacts are skipped, but
                        // the crash signal below is still emitted.
                        crashesDir = null;
                    }
                }
            }

            if (crashesDir is not null)
            {
                var baseName = stamp + "_" + typeSlug;

                try
                {
                    // The relative path is set before writing and cleared on failure, so the
                    // signal references the stack file only when it was written.
                    stackRel = "crashes/" + baseName + ".stack.txt";
                    File.WriteAllText(Path.Combine(crashesDir, baseName + ".stack.txt"), BuildStackText(ex, source));
                }
                catch
                {
                    stackRel = null;
                }

                Func<string, bool>? writer;
                lock (_lock)
                    writer = _minidumpWriter;

                if (writer is not null)
                {
                    try
                    {
                        string dumpPath = Path.Combine(crashesDir, baseName + ".dmp");
                        // dumpRel is set only when the writer reports success and the file really
                        // exists.
                        if (writer(dumpPath) && File.Exists(dumpPath))
                            dumpRel = "crashes/" + baseName + ".dmp";
                    }
                    catch
                    {
                        dumpRel = null;
                    }
                }

                try
                {
                    // precedingCount is the snapshot size even if some lines fail to serialize; a
                    // failing line is skipped and the rest are still written.
                    var window = Runtime.SnapshotRecentSignals();
                    precedingCount = window.Count;
                    var path = Path.Combine(crashesDir, baseName + ".preceding.jsonl");
                    using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
                    using var sw = new StreamWriter(fs, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)) { NewLine = "\n" };
                    foreach (var s in window)
                    {
                        try
                        {
                            sw.WriteLine(Serialization.SignalSerializer.ToJsonLine(s));
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    // Written last so it can reference the dump path, stack path and preceding
                    // count found above.
                    string inner = BuildCrashSignalJson(ex, source, dumpRel, stackRel, precedingCount);
                    File.WriteAllText(Path.Combine(crashesDir, baseName + ".signal.json"), inner);
                }
                catch
                {
                }
            }

            try
            {
                // HResult is written as eight uppercase hex digits, e.g. -2147467261 becomes
                // 80004003; zero gives null.
                var payload = new CrashPayload(
                    Fault: faultType,
                    Module: ex.Source,
                    HResult: ex.HResult != 0 ? ex.HResult.ToString("X8") : null,
                    DumpRelativePath: dumpRel,
                    StackTextRelativePath: stackRel,
                    PrecedingSignals: precedingCount);
                // The component is the lowercased source, e.g. "AppDomain.Unhandled" becomes
                // "crash.appdomain.unhandled".
                var componentCrash = "crash." + source.ToLowerInvariant();
                Runtime.Emit(Runtime.BuildSignal(SignalKind.Crash, componentCrash, payload));

                try
                {
                    Instruments.CrashesCount.Add(1,
                        new System.Collections.Generic.KeyValuePair<string, object?>("fault", faultType),
                        new System.Collections.Generic.KeyValuePair<string, object?>("source", source));
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        private static string BuildStackText(Exception ex, string source)
        {
            var sb = new StringBuilder(2048);
            sb.Append("Source: ").AppendLine(source);
            sb.Append("TimestampUtc: ").AppendLine(DateTime.UtcNow.ToString("O"));
            if (SessionContext.IsInitialized)
            {
                sb.Append("SessionId: ").AppendLine(SessionContext.Current.SessionId);
                sb.Append("Build: ").AppendLine(SessionContext.Current.Build);
                sb.Append("RhinoVersion: ").AppendLine(SessionContext.Current.RhinoVersion);
            }
            sb.AppendLine();

            Exception? cur = ex;
            int depth = 0;
            // Walks at most 10 levels of the InnerException chain, outermost first; deeper causes
            // are not written.
            while (cur is not null && depth < 10)
            {
                if (depth > 0)
                    sb.AppendLine("--- Caused by ---");
                sb.Append(cur.GetType().FullName).Append(": ").AppendLine(cur.Message);
                if (cur.HResult != 0)
                    sb.Append("HResult: 0x").AppendLine(cur.HResult.ToString("X8"));
                if (!string.IsNullOrEmpty(cur.Source))
                    sb.Append("Source: ").AppendLine(cur.Source);
                sb.AppendLine(cur.StackTrace ?? "(no stack)");
                sb.AppendLine();
                cur = cur.InnerException;
                depth++;
            }

            return sb.ToString();
        }

        private static string BuildCrashSignalJson(
            Exception ex,
            string source,
            string? dumpRelative,
            string? stackRelative,
            int precedingCount)
        {
            // ts uses invariant culture, millisecond precision and a literal Z, which matches the
            // UTC value from DateTime.UtcNow.
            var obj = new System.Collections.Generic.Dictionary<string, object?>
            {
                ["ts"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
                ["kind"] = "crash",
                ["source"] = source,
                ["fault"] = ex.GetType().FullName,
                ["message"] = ex.Message,
                ["hresult"] = ex.HResult != 0 ? ex.HResult.ToString("X8") : null,
                ["module"] = ex.Source,
                ["dump"] = dumpRelative,
                ["stack"] = stackRelative,
                ["preceding_signals"] = precedingCount
            };
            // Session fields are added only when a session exists, so readers must treat sess,
            // user and build as optional.
            if (SessionContext.IsInitialized)
            {
                var s = SessionContext.Current;
                obj["sess"] = s.SessionId;
                obj["user"] = s.UserHash;
                obj["build"] = s.Build;
            }

            return System.Text.Json.JsonSerializer.Serialize(
                obj,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }

        private static void FlushSinks(bool terminating)
        {
            try
            {
                // A terminating crash shuts the runtime down within the budget, while others only
                // flush; the blocking wait keeps the handler from returning before the sinks
                // finish or the budget runs out.
                var flush = terminating
                    ? Runtime.ShutdownAsync(_flushBudget)
                    : Runtime.FlushAsync(_flushBudget);
                flush.GetAwaiter().GetResult();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps letters, digits, dot, underscore and hyphen, e.g. "List`1" becomes "List1"; null,
        /// empty or input with none of these yields "unknown".
        /// </summary>
        private static string SanitizeForPath(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return "unknown";

            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-')
                    sb.Append(c);
            }
            return sb.Length == 0 ? "unknown" : sb.ToString();
        }
    }
}
