using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Normero.Core.Observability;

/// <summary>
/// Detects UI-thread starvation by round-tripping a heartbeat through the
/// captured <see cref="SynchronizationContext"/> (Rhino's main thread).
/// A background timer fires every <see cref="TickIntervalMs"/>; when the main
/// thread is blocked, the heartbeat's <c>Post</c> callback sits in the queue
/// and the watchdog records the time between send and observe as UI block
/// duration.
/// <list type="bullet">
///   <item><description>At or above <see cref="WarnThresholdMs"/> a
///   <c>ui.freeze</c> warn is emitted once per sustained freeze, carrying a
///   stack snapshot of the UI thread when a snapshotter is installed.</description></item>
///   <item><description>At or above <see cref="CrashThresholdMs"/> a synthetic
///   crash signal is emitted as well, unless the block reaches
///   <see cref="SleepDetectionThresholdMs"/>, which is treated as system
///   sleep / suspension rather than a freeze.</description></item>
/// </list>
/// </summary>
public static class UiThreadWatchdog
{
    private static System.Threading.Timer? _timer;
    private static SynchronizationContext? _uiCtx;

    /// <summary>Configurable sample cadence, in milliseconds.</summary>
    public static int TickIntervalMs { get; set; } = 100;

    /// <summary>Heartbeat-observed elapsed time above which ui.freeze emits, ms.</summary>
    public static int WarnThresholdMs { get; set; } = 500;

    /// <summary>Heartbeat-observed elapsed time above which the synthetic crash signal emits, ms.</summary>
    public static int CrashThresholdMs { get; set; } = 5000;

    /// <summary>Time budget for a UI-thread stack snapshot, in milliseconds.</summary>
    public static int StackSnapshotTimeoutMs { get; set; } = 300;

    /// <summary>Heartbeat-observed elapsed time above which the block is treated as sleep / suspension rather than a freeze, ms.</summary>
    public static int SleepDetectionThresholdMs { get; set; } = 120000;

    /// <summary>
    /// Measures send-to-observe time of the current heartbeat; only restarted by the tick that
    /// posts it.
    /// </summary>
    private static readonly Stopwatch _heartbeat = new();
    private static readonly object _lock = new();
    private static int _uiThreadManagedId = -1;
    /// <summary>
    /// 1 while a posted heartbeat has not yet run on the UI thread; 0 otherwise.
    /// </summary>
    private static long _tickInFlight;
    /// <summary>
    /// Count of slow heartbeats in the current freeze; the ui.freeze log is emitted only when it
    /// becomes 1.
    /// </summary>
    private static long _consecutiveFreezesReported;

    private static Func<int, string?>? _stackSnapshotter;

    // Stack captured by the timer thread while the UI thread was inside the
    // busy callback. Held until the Post callback returns and we know the
    // actual blocked-time; then either logged once (freeze) or dropped
    // (transient).
    private static string? _inFlightStackSnapshot;

    /// <summary>
    /// Install the callback that captures the UI thread's stack, given its
    /// managed thread id. Pass null to disable stack capture.
    /// </summary>
    public static void SetStackSnapshotter(Func<int, string?>? snapshotter)
    {
        lock (_lock) { _stackSnapshotter = snapshotter; }
    }

    /// <summary>
    /// Start the background heartbeat. No-op if already running. Must be
    /// called from the main UI thread so <see cref="SynchronizationContext.Current"/>
    /// captures the right dispatcher.
    /// </summary>
    public static void Start()
    {
        lock (_lock)
        {
            if (_timer is not null)
            {
                return;
            }

            // Without a captured context there is nothing to post to, so Start returns without a
            // timer and a later call from the UI thread can retry.
            _uiCtx = SynchronizationContext.Current;
            if (_uiCtx is null)
            {
                return;
            }

            // Recorded for the stack snapshotter, which must target the UI thread rather than the
            // timer thread.
            _uiThreadManagedId = Thread.CurrentThread.ManagedThreadId;

            // Timer interval is read once here; later changes to TickIntervalMs need Stop and
            // Start.
            _timer = new System.Threading.Timer(OnTick, null, TickIntervalMs, TickIntervalMs);
        }
    }

    /// <summary>Stop the background timer. Safe to call multiple times.</summary>
    public static void Stop()
    {
        lock (_lock)
        {
            _timer?.Dispose();
            _timer = null;
            _uiCtx = null;
        }
    }

    private static void OnTick(object? state)
    {
        // Skip starting a fresh heartbeat if the previous Post hasn't drained yet
        // — otherwise a single sustained block produces a backlog of callbacks.
        if (Interlocked.Exchange(ref _tickInFlight, 1) == 1)
        {
            // UI thread still busy from the previous tick. Sample the stack
            // mid-freeze while it's still there to capture.
            try
            {
                // Reading the reference via CompareExchange with null/null gives an atomic read;
                // the snapshot is taken only once per freeze.
                if (_heartbeat.Elapsed.TotalMilliseconds > WarnThresholdMs
                    && Interlocked.CompareExchange(ref _inFlightStackSnapshot, null, null) is null)
                {
                    // Only sample once per in-flight freeze — first time the heartbeat
                    // overshoots the warn threshold while the UI thread is busy.
                    string? snapshot = TrySnapshotUiStack();
                    if (snapshot is not null)
                    {
                        // Stores only if still null, so a concurrent or later snapshot never
                        // replaces the first one.
                        Interlocked.CompareExchange(ref _inFlightStackSnapshot, snapshot, null);
                    }
                }
            }
            catch
            {
            }
            return;
        }

        // Restart happens before Post, so the measured time includes queueing delay on the UI
        // thread.
        _heartbeat.Restart();
        try
        {
            _uiCtx?.Post(_ =>
            {
                double elapsedMs = _heartbeat.Elapsed.TotalMilliseconds;
                // Cleared on the UI thread before reporting, so the next tick may post a new
                // heartbeat even while this one is still being processed.
                Interlocked.Exchange(ref _tickInFlight, 0);
                OnHeartbeatReturned(elapsedMs);
            }, null);
        }
        catch
        {
            // SynchronizationContext rejected the post — clear the in-flight
            // flag so the next tick can retry rather than locking up forever.
            Interlocked.Exchange(ref _tickInFlight, 0);
        }
    }

    /// <summary>
    /// Copies the delegate under the lock, then calls it outside so a slow snapshot cannot block
    /// SetStackSnapshotter or Start/Stop.
    /// </summary>
    private static string? TrySnapshotUiStack()
    {
        Func<int, string?>? snapshotter;
        lock (_lock)
        {
            snapshotter = _stackSnapshotter;
        }
        if (snapshotter is null || _uiThreadManagedId < 0)
        {
            return null;
        }
        try { return snapshotter(_uiThreadManagedId); }
        catch { return null; }
    }

    private static void OnHeartbeatReturned(double elapsedMs)
    {
        try
        {
            // A fast heartbeat ends the freeze: the debounce counter and any held stack are reset.
            // With 500 ms warn, a 499 ms heartbeat resets.
            if (elapsedMs < WarnThresholdMs)
            {
                Interlocked.Exchange(ref _consecutiveFreezesReported, 0);
                Interlocked.Exchange(ref _inFlightStackSnapshot, null);
                return;
            }

            try { Instruments.UiFreezeMs.Record(elapsedMs); }
            catch { /* instrument not yet registered */ }

            // Taken out on every slow heartbeat, so a stack is attached to at most one emitted
            // signal and is dropped for later heartbeats in the same freeze.
            string? stack = Interlocked.Exchange(ref _inFlightStackSnapshot, null);

            // Debounce: only emit ui.freeze on the FIRST slow heartbeat of a
            // sustained freeze; the counter resets once a heartbeat returns fast.
            if (Interlocked.Increment(ref _consecutiveFreezesReported) == 1)
            {
                var attrs = new Dictionary<string, object>
                {
                    ["duration_ms"] = elapsedMs,
                };
                if (stack is not null)
                {
                    attrs["stack"] = stack;
                }

                Runtime.Emit(Signals.Log(LogLevel.WARN, "ui.freeze", $"UI thread blocked {elapsedMs:F0} ms", attrs: attrs));
            }

            // Synthetic crash signal at the crash-threshold block window. This
            // is a symptom signal for a UI lockup that may never recover.
            if (elapsedMs >= CrashThresholdMs && elapsedMs < SleepDetectionThresholdMs)
            {
                try
                {
                    var crashPayload = new CrashPayload(
                        "UiFreeze",
                        null, null, null, null,
                        Runtime.SnapshotRecentSignals().Count
                    );
                    Runtime.Emit(Runtime.BuildSignal(
                        SignalKind.Crash,
                        "ui.freeze",
                        crashPayload));
                }
                catch
                {
                }
            }
        }
        catch
        {
            // Swallow — never let a callback exception escape into Rhino's message pump.
        }
    }
}
