using System;
using System.Diagnostics;

namespace Normero.Core.Observability;

/// <summary>
/// Head-based sampler for Normero spans. An ActivityListener on
/// <see cref="Tracer.Source"/> decides per activity whether it is recorded.
///
/// Macro-ops (commands, analyses, UI gestures, document lifecycle, crashes,
/// ML calls) are <strong>always sampled</strong>. All other activities are
/// sampled at random at <see cref="SampleRate"/> (default 5%) so steady-state
/// ingest stays bounded. When sampling drops an activity,
/// <c>Tracer.Source.StartActivity</c> returns null.
/// </summary>
public static class TraceSampler
{
    /// <summary>
    /// 0.05 records about one in twenty non-macro activities.
    /// </summary>
    public const double DefaultSampleRate = 0.05;

    private static double _sampleRate = DefaultSampleRate;
    private static ActivityListener? _listener;
    private static readonly object _lock = new();

    /// <summary>
    /// Fraction of non-critical spans to record, in the closed interval
    /// [0.0, 1.0]. Macro-op prefixes (command.*, analysis.*, ui.*, document.*,
    /// crash.*, ml.*) are exempt — they always record.
    /// </summary>
    public static double SampleRate
    {
        get => _sampleRate;
        // Out-of-range values are clamped rather than rejected: -1 becomes 0.0 (nothing sampled),
        // 3 becomes 1.0 (everything sampled).
        set => _sampleRate = Clamp01(value);
    }

    /// <summary>
    /// Register the ActivityListener that gates <see cref="Tracer.Source"/>.
    /// Idempotent — safe to call multiple times; subsequent calls are no-ops
    /// until <see cref="Uninstall"/> runs.
    ///
    /// Must be called BEFORE the first <c>Tracer.Source.StartActivity</c> that
    /// should be sampled.
    /// </summary>
    /// <param name="sampleRateOverride">
    /// Overrides the class-level <see cref="SampleRate"/> for debug/test
    /// installs. Pass null to use whatever <see cref="SampleRate"/> is
    /// currently set to.
    /// </param>
    public static void Install(double? sampleRateOverride = null)
    {
        lock (_lock)
        {
            // A second Install keeps the first listener and also ignores its sampleRateOverride.
            if (_listener is not null)
            {
                return;
            }
            if (sampleRateOverride is { } rate)
            {
                _sampleRate = Clamp01(rate);
            }

            _listener = new ActivityListener
            {
                ShouldListenTo = src => src.Name == Tracer.SourceName,
                Sample = SampleActivity,
                SampleUsingParentId = SampleActivityParent,
            };
            ActivitySource.AddActivityListener(_listener);
        }
    }

    /// <summary>Detach the sampler. Existing Activities already in flight continue.</summary>
    public static void Uninstall()
    {
        lock (_lock)
        {
            // After Uninstall no listener remains, so StartActivity returns null for every name,
            // including macro-ops, until Install runs again.
            _listener?.Dispose();
            _listener = null;
        }
    }

    internal static ActivitySamplingResult Decide(string? operationName)
    {
        if (IsAlwaysOn(operationName))
        {
            return ActivitySamplingResult.AllDataAndRecorded;
        }
        // _sampleRate is read without the lock; a concurrent setter change takes effect on some
        // later decision.
        return RandomDouble() < _sampleRate
            ? ActivitySamplingResult.AllDataAndRecorded
            : ActivitySamplingResult.None;
    }

    private static ActivitySamplingResult SampleActivity(ref ActivityCreationOptions<ActivityContext> options)
        => Decide(options.Name);

    private static ActivitySamplingResult SampleActivityParent(ref ActivityCreationOptions<string> options)
        => Decide(options.Name);

    /// <summary>
    /// Ordinal prefix match: "command.x" is always on, but "Command.x" or "command" without the dot
    /// falls to random sampling.
    /// </summary>
    private static readonly string[] AlwaysOnPrefixes =
    {
        "command.",
        "analysis.",
        "ui.",
        "document.",
        "crash.",
        "ml.",
    };

    private static bool IsAlwaysOn(string? name)
    {
        // Null or empty names are never forced on; they fall through to the random draw.
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        foreach (var prefix in AlwaysOnPrefixes)
        {
            if (name.StartsWith(prefix, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// One Random per thread because Random is not thread-safe; the seed mixes tick count and
    /// thread id so threads created in the same tick get different sequences.
    /// </summary>
    private static readonly System.Threading.ThreadLocal<Random> _rng = new(
        () => new Random(Environment.TickCount + System.Threading.Thread.CurrentThread.ManagedThreadId));

    private static double RandomDouble() => _rng.Value!.NextDouble();

    /// <summary>
    /// NaN fails both comparisons and is returned unchanged; with NaN every random draw compares
    /// false, so non-macro spans are dropped.
    /// </summary>
    private static double Clamp01(double v) => v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v);
}
