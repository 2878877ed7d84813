/*
 * Emits an info log every IntervalSeconds with uptime and process memory figures, so the logs show
 * when the process was last alive. Start creates one timer that fires at once and then every 30
 * seconds, and it resets the tick count and uptime origin. Stop disposes the timer, and a later
 * Start begins again at tick 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Normero.Core.Observability
{
    public static class Heartbeat
    {
        public const int IntervalSeconds = 30;
        private const string Component = "diag.heartbeat";

        private static Timer? _timer;
        private static int _ticks;
        private static DateTime _startUtc;

        // 30 s je explicitně zvolený default — dostatečně často pro post-mortem
        // ("aplikace visí? naposledy heartbeat 5 s před pádem") a dost řídké, aby nebyl hluk
        // v noise level. Start je idempotent — opakované Start by jinak založilo víc
        // paralelních časovačů.
        public static void Start()
        {
            if (_timer is not null)
                return;
            _startUtc = DateTime.UtcNow;
            _ticks = 0;
            _timer = new Timer(
                OnTick,
                state: null,
                dueTime: TimeSpan.Zero,
                period: TimeSpan.FromSeconds(IntervalSeconds));
        }

        public static void Stop()
        {
            var t = _timer;
            // The field is cleared before disposal, so a Start after this sees null and creates a
            // new timer.
            _timer = null;
            t?.Dispose();
        }

        // Process-level only — Working set a GC memory v MB.
        private static void OnTick(object? _)
        {
            try
            {
                // Ticks count from 1 and uptime is measured from the latest Start, e.g. the third
                // tick reports about 60 s.
                var tick = Interlocked.Increment(ref _ticks);
                var uptimeSec = (DateTime.UtcNow - _startUtc).TotalSeconds;
                long workingSetMb = 0;
                long gcMb = 0;
                int gen2 = 0;
                try
                {
                    using var proc = Process.GetCurrentProcess();
                    // Integer division truncates to whole MB, e.g. 157286400 bytes gives 150; if
                    // reading fails, the figures not yet read stay 0.
                    workingSetMb = proc.WorkingSet64 / (1024L * 1024L);
                    // forceFullCollection false reads the current estimate without triggering a
                    // collection.
                    gcMb = GC.GetTotalMemory(forceFullCollection: false) / (1024L * 1024L);
                    gen2 = GC.CollectionCount(2);
                }
                catch
                {
                }

                var props = new Dictionary<string, object?>
                {
                    ["tick"] = tick,
                    ["uptime_sec"] = Math.Round(uptimeSec, 1),
                    ["working_set_mb"] = workingSetMb,
                    ["gc_total_mb"] = gcMb,
                    ["gen2_collections"] = gen2,
                };
                Runtime.Emit(Signals.Log(
                    level: LogLevel.INFO,
                    component: Component,
                    message: $"heartbeat tick={tick} uptime={uptimeSec:F0}s ws={workingSetMb}MB gc={gcMb}MB",
                    attrs: props));
            }
            catch
            {
            }
        }
    }
}
