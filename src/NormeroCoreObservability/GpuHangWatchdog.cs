/*
 * Watches registered operations for missing progress and reports suspected hangs from a timer
 * thread. Begin registers an entry for the calling thread and returns a scope whose Dispose
 * unregisters it. Progress resets the clock and the reported flag of every entry on the calling
 * thread. Each tick, timer or CheckOnceForTests, emits one warning log and one crash signal per
 * entry idle at least HangThresholdMs; it reports again only after Progress. Start is needed only
 * for timed ticks; Begin and Progress work without it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Normero.Core.Observability
{
    // detekce GPU / driver hangu v Eto/Direct2D paintu (D2D DeviceLost).
    public static class GpuHangWatchdog
    {
        private static readonly ConcurrentDictionary<long, Entry> _live = new();
        private static readonly object _lifecycleLock = new();
        private static Timer? _timer;
        private static long _nextId;

        /// <summary>
        /// Read on every tick, so a change applies at the next check; with the defaults a hang is
        /// reported about 60 to 62 seconds after the last progress.
        /// </summary>
        public static int HangThresholdMs { get; set; } = 60_000;

        /// <summary>
        /// Read only when Start creates the timer; a later change has no effect until Stop and
        /// Start.
        /// </summary>
        public static int TickIntervalMs { get; set; } = 2_000;

        public static void Start()
        {
            lock (_lifecycleLock)
            {
                if (_timer is not null)
                    return;
                // The first tick comes after one interval and then repeats at that interval; a
                // second Start while running is ignored.
                _timer = new Timer(OnTick, null, TickIntervalMs, TickIntervalMs);
            }
        }

        public static void Stop()
        {
            lock (_lifecycleLock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public static IDisposable Begin(string operation)
        {
            var entry = new Entry
            {
                Id = Interlocked.Increment(ref _nextId),
                Operation = operation ?? "unknown",
                ThreadId = Thread.CurrentThread.ManagedThreadId,
            };
            entry.LastProgress.Start();
            // Ids come from an increasing counter, so entries never replace each other; since the
            // stopwatch starts here, a scope without Progress is measured from Begin.
            _live[entry.Id] = entry;
            return new Scope(entry);
        }

        public static void Progress(string? phase = null)
        {
            _ = phase;
            // Projeď live mapu — v REALITĚ per-thread, obvykle 0-1 položek v jednom paintu.
            int tid = Thread.CurrentThread.ManagedThreadId;
            // Matching is by managed thread id, so Progress called on a different thread than
            // Begin does not reset that entry.
            foreach (var kv in _live)
            {
                if (kv.Value.ThreadId == tid)
                {
                    kv.Value.LastProgress.Restart();
                    Interlocked.Exchange(ref kv.Value.Reported, 0);
                }
            }
        }

        public static int ActiveScopeCount => _live.Count;

        public static void CheckOnceForTests() => OnTick(null);

        private static void OnTick(object? _)
        {
            try
            {
                foreach (var kv in _live)
                {
                    var entry = kv.Value;
                    double elapsed = entry.LastProgress.Elapsed.TotalMilliseconds;
                    if (elapsed < HangThresholdMs)
                        continue;
                    // The exchange lets only the first tick past the threshold emit; later ticks
                    // read 1 and skip until Progress sets it back to 0.
                    if (Interlocked.Exchange(ref entry.Reported, 1) == 1)
                        continue;
                    try
                    {
                        Emit(entry, elapsed);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private static void Emit(Entry entry, double elapsedMs)
        {
            var props = new Dictionary<string, object?>
            {
                ["operation"] = entry.Operation,
                ["thread_id"] = entry.ThreadId,
                ["stuck_ms"] = elapsedMs,
            };
            Runtime.Emit(Signals.Log(
                level: LogLevel.WARN,
                component: "gpu.hang",
                message: $"GPU hang suspected in '{entry.Operation}' — no progress for {elapsedMs:F0} ms",
                attrs: props));

            var payload = new CrashPayload(
                Fault: "GpuHang",
                Module: entry.Operation,
                HResult: null,
                DumpRelativePath: null,
                StackTextRelativePath: null,
                PrecedingSignals: Runtime.SnapshotRecentSignals().Count);
            // PrecedingSignals only records the size of the recent-signal snapshot; no stack or
            // dump is attached.
            Runtime.Emit(Runtime.BuildSignal(SignalKind.Crash, "gpu.hang", payload));
        }

        private sealed class Entry
        {
            public long Id;
            public string Operation = string.Empty;
            public int ThreadId;
            public Stopwatch LastProgress = new();
            public int Reported; // 0/1 — Interlocked
        }

        private sealed class Scope : IDisposable
        {
            private readonly long _id;
            private bool _disposed;

            public Scope(Entry entry)
            {
                // Only the id is kept, so disposal removes by key and a repeated Dispose does
                // nothing.
                _id = entry.Id;
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                _live.TryRemove(_id, out _);
            }
        }
    }
}
