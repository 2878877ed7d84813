/*
 * Counts and times one analysis run. Begin starts a stopwatch and bumps a started counter. Then
 * the first of Complete, Fail or Dispose records a completed or failed count and a duration tagged
 * with the outcome, and later calls do nothing. Dispose settles an unsettled scope as a failure
 * with no fault tag, so a using block left without Complete counts as failed. Copies of the struct
 * share one State object, so settling through any copy settles them all. Metric errors are
 * swallowed so telemetry never throws into the analysis.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Normero.Core.Observability
{
    public readonly struct AnalysisLifecycleScope : IDisposable
    {
        private readonly string _feature;
        private readonly string _operation;
        private readonly Stopwatch _stopwatch;
        /// <summary>
        /// State is a reference type so the Settled flag is shared across struct copies; a
        /// default-constructed scope has null state and every method returns at once.
        /// </summary>
        private readonly State _state;

        private AnalysisLifecycleScope(string feature, string operation, Stopwatch sw, State state)
        {
            _feature = feature;
            _operation = operation;
            _stopwatch = sw;
            _state = state;
        }

        public static AnalysisLifecycleScope Begin(string feature, string? operation = null)
        {
            var sw = Stopwatch.StartNew();
            var s = new State();
            try
            {
                var tags = BuildTags(feature, operation);
                Instruments.AnalysisStarted.Add(1, tags);
            }
            catch
            {
            }
            return new AnalysisLifecycleScope(feature, operation, sw, s);
        }

        public void Complete()
        {
            if (_state is null || _state.Settled)
                return;

            // Settled is set before recording, so a later Complete, Fail or Dispose returns early
            // and the duration is recorded at most once.
            _state.Settled = true;
            _stopwatch.Stop();
            try
            {
                var countTags = BuildTags(_feature, _operation);
                Instruments.AnalysisCompleted.Add(1, countTags);
                // Count tags carry no result while duration tags do; e.g. feature "x" with no
                // operation gives count tags [feature] and duration tags [feature,
                // result=Success].
                var durationTags = BuildTags(_feature, _operation, result: "Success");
                Instruments.AnalysisDurationMs.Record(_stopwatch.Elapsed.TotalMilliseconds, durationTags);
            }
            catch
            {
            }
        }

        public void Fail(Exception? ex)
        {
            if (_state is null || _state.Settled)
                return;

            _state.Settled = true;
            _stopwatch.Stop();
            try
            {
                // The fault tag holds the short type name, e.g. "IOException"; a null exception
                // leaves the tag out.
                var failTags = BuildTags(_feature, _operation, fault: ex?.GetType().Name);
                Instruments.AnalysisFailed.Add(1, failTags);
                var durationTags = BuildTags(_feature, _operation, result: "Failure");
                Instruments.AnalysisDurationMs.Record(_stopwatch.Elapsed.TotalMilliseconds, durationTags);
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            if (_state is null || _state.Settled)
                return;

            Fail(null);
        }

        private static KeyValuePair<string, object?>[] BuildTags(
            string feature, string? operation, string? result = null, string? fault = null)
        {
            // The array is sized to the non-null tags only, e.g. feature plus operation plus
            // result gives length 3.
            var tags = new KeyValuePair<string, object?>[
                1 + (operation != null ? 1 : 0) + (result != null ? 1 : 0) + (fault != null ? 1 : 0)];
            int i = 0;
            tags[i++] = new KeyValuePair<string, object?>("feature", feature);
            if (operation != null) tags[i++] = new KeyValuePair<string, object?>("operation", operation);
            if (result != null) tags[i++] = new KeyValuePair<string, object?>("result", result);
            if (fault != null) tags[i++] = new KeyValuePair<string, object?>("fault", fault);
            return tags;
        }

        private sealed class State { public bool Settled; }
    }
}
