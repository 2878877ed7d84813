/*
 * Keeps a capped in-memory log of area calculation timings in one process-wide instance and turns
 * it into summary figures on demand. Callers report each finished calculation through
 * RecordCalculation, which appends under _entriesLock and drops the oldest entry past the cap.
 * GetStatistics takes the same lock, filters by an optional time window and computes averages,
 * percentiles, method counts and the slowest entries. LogPerformanceSummary,
 * IsPerformanceAcceptable and ExportToJson each start from GetStatistics and only present its
 * result, while Reset empties the shared log.
 */
using Normero.Core.Infrastructure.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Normero.Features.Area.Services
{
    public class AreaCalculationPerformanceMonitor
    {
        /// <summary>
        /// Created lazily on first access to Instance rather than at type load.
        /// </summary>
        private static AreaCalculationPerformanceMonitor _instance;
        private static readonly object _lock = new object();

        public static AreaCalculationPerformanceMonitor Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // The second check is needed because another thread may have created the
                        // instance while this one waited for the lock; without it two monitors
                        // with separate logs could exist.
                        if (_instance == null)
                        {
                            _instance = new AreaCalculationPerformanceMonitor();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Entries are appended in arrival order, so index 0 is always the oldest; every read and
        /// write of this list goes through _entriesLock.
        /// </summary>
        private readonly List<PerformanceEntry> _entries = new List<PerformanceEntry>();
        private readonly object _entriesLock = new object();
        private const int MAX_ENTRIES = 1000;

        /// <summary>
        /// Private so the only way to obtain a monitor is through Instance.
        /// </summary>
        private AreaCalculationPerformanceMonitor()
        {
        }

        public void RecordCalculation(
            System.Guid objectId,
            long durationMs,
            int faceCount,
            string coverageMethod,
            string stackMethod)
        {
            // UsedOptiX is true when either method string is exactly "OptiX" (ordinal,
            // case-sensitive), so an entry with coverage "Geometric" and stack "OptiX" still
            // counts as OptiX use.
            var entry = new PerformanceEntry
            {
                Timestamp = DateTime.UtcNow,
                ObjectId = objectId,
                DurationMs = durationMs,
                FaceCount = faceCount,
                CoverageMethod = coverageMethod,
                StackMethod = stackMethod,
                UsedOptiX = coverageMethod == "OptiX" || stackMethod == "OptiX"
            };

            lock (_entriesLock)
            {
                _entries.Add(entry);

                // Because only one entry is added per call, removing a single oldest entry keeps
                // the log at no more than 1000, always the newest ones.
                if (_entries.Count > MAX_ENTRIES)
                {
                    _entries.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// With since set, only entries stamped within that span before now are counted; null means
        /// every retained entry, which is at most the last 1000 recorded.
        /// </summary>
        public PerformanceStats GetStatistics(TimeSpan? since = null)
        {
            var stats = new PerformanceStats();

            lock (_entriesLock)
            {
                IEnumerable<PerformanceEntry> filteredEntries = _entries;

                if (since.HasValue)
                {
                    var cutoff = DateTime.UtcNow - since.Value;
                    filteredEntries = filteredEntries.Where(e => e.Timestamp >= cutoff);
                }

                // When nothing matches, the returned stats keep their defaults: zero counts and
                // durations and empty dictionaries and lists.
                var entriesList = filteredEntries.ToList();
                if (!entriesList.Any())
                {
                    return stats;
                }

                stats.TotalCalculations = entriesList.Count;

                // Calculate duration statistics
                var durations = entriesList.Select(e => (double)e.DurationMs).OrderBy(d => d).ToList();
                stats.AverageDurationMs = durations.Average();
                // For an even count this takes the upper middle value: durations [10, 20, 30, 40]
                // give index 2 and a median of 30, not 25.
                stats.MedianDurationMs = durations[durations.Count / 2];
                stats.MinDurationMs = (long)durations.First();
                stats.MaxDurationMs = (long)durations.Last();

                // Percentile positions are truncated toward zero: with 100 durations P95 is index
                // 95 (the 96th smallest) and P99 is index 99 (the largest); with 10 durations both
                // indices are 9, so both equal the maximum.
                var p95Index = (int)(durations.Count * 0.95);
                var p99Index = (int)(durations.Count * 0.99);
                stats.P95DurationMs = durations[Math.Min(p95Index, durations.Count - 1)];
                stats.P99DurationMs = durations[Math.Min(p99Index, durations.Count - 1)];

                // Calculate OptiX usage
                stats.OptiXUsageCount = entriesList.Count(e => e.UsedOptiX);
                // Every entry is either OptiX or fallback, so the two counts always add up to
                // TotalCalculations.
                stats.GeometricFallbackCount = entriesList.Count(e => !e.UsedOptiX);
                // Division is safe here because the empty case returned earlier; 3 OptiX entries
                // of 12 give 25.0.
                stats.OptiXUsagePercent = stats.OptiXUsageCount * 100.0 / stats.TotalCalculations;

                // Coverage method breakdown
                stats.CoverageMethodCounts = entriesList
                    .GroupBy(e => e.CoverageMethod)
                    .ToDictionary(g => g.Key, g => g.Count());

                // Stack method breakdown
                stats.StackMethodCounts = entriesList
                    .GroupBy(e => e.StackMethod)
                    .ToDictionary(g => g.Key, g => g.Count());

                // Find slowest calculations
                stats.SlowestCalculations = entriesList
                    .OrderByDescending(e => e.DurationMs)
                    .Take(10)
                    .ToList();
            }

            // SlowestCalculations holds the same entry objects as the log, sorted with the longest
            // first and capped at ten.
            return stats;
        }

        public void LogPerformanceSummary(TimeSpan? since = null)
        {
            var stats = GetStatistics(since);

            if (stats.TotalCalculations == 0)
            {
                PanelLogger.LogInfo("AreaCalculationPerformanceMonitor: No calculations recorded");
                return;
            }

            // Window minutes are printed with no decimals, so a 90-second window reads "last 2
            // minutes".
            var timeWindow = since.HasValue ? $"last {since.Value.TotalMinutes:F0} minutes" : "all time";

            PanelLogger.LogInfo($"=== Area Calculation Performance ({timeWindow}) ===");
            PanelLogger.LogInfo($"Total Calculations: {stats.TotalCalculations}");
            PanelLogger.LogInfo($"Performance:");
            PanelLogger.LogInfo($"  Average: {stats.AverageDurationMs:F2}ms");
            PanelLogger.LogInfo($"  Median: {stats.MedianDurationMs:F2}ms");
            PanelLogger.LogInfo($"  P95: {stats.P95DurationMs:F2}ms");
            PanelLogger.LogInfo($"  P99: {stats.P99DurationMs:F2}ms");
            PanelLogger.LogInfo($"  Min/Max: {stats.MinDurationMs}ms / {stats.MaxDurationMs}ms");
            PanelLogger.LogInfo($"OptiX Usage: {stats.OptiXUsageCount}/{stats.TotalCalculations} ({stats.OptiXUsagePercent:F1}%)");

            if (stats.CoverageMethodCounts.Any())
            {
                PanelLogger.LogInfo("Coverage Methods:");
                // Methods are listed from most to least frequent, each with its share of all
                // counted calculations.
                foreach (var kvp in stats.CoverageMethodCounts.OrderByDescending(kvp => kvp.Value))
                {
                    PanelLogger.LogInfo($"  {kvp.Key}: {kvp.Value} ({kvp.Value * 100.0 / stats.TotalCalculations:F1}%)");
                }
            }

            if (stats.SlowestCalculations.Any())
            {
                PanelLogger.LogInfo("Slowest Calculations:");
                // Stats keep ten slowest entries, but the log summary prints only the first five.
                foreach (var entry in stats.SlowestCalculations.Take(5))
                {
                    PanelLogger.LogInfo($"  {entry.ObjectId}: {entry.DurationMs}ms ({entry.FaceCount} faces, {entry.CoverageMethod})");
                }
            }
        }

        /// <summary>
        /// Judges only the last 10 minutes; with fewer than 5 calculations it reports acceptable
        /// with a null message.
        /// </summary>
        public bool IsPerformanceAcceptable(out string message)
        {
            var stats = GetStatistics(TimeSpan.FromMinutes(10)); // Last 10 minutes

            if (stats.TotalCalculations < 5)
            {
                message = null;
                return true; // Not enough data
            }

            // Above 100 ms P95 fails and logs a warning; between 50 and 100 ms it passes but
            // returns an info message, e.g. P95 of 75 ms returns true with "INFO: P95 performance
            // is 75.00ms". The text names 50 ms as the target in both cases.
            if (stats.P95DurationMs > 100)
            {
                message = $"WARNING: P95 performance is {stats.P95DurationMs:F2}ms (target: <{50}ms)";
                PanelLogger.LogWarn($"AreaCalculationPerformanceMonitor: {message}");
                return false;
            }

            if (stats.P95DurationMs > 50)
            {
                message = $"INFO: P95 performance is {stats.P95DurationMs:F2}ms (target: <{50}ms)";
                return true;
            }

            message = null;
            return true;
        }

        public void Reset()
        {
            // Clearing under the lock keeps a concurrent GetStatistics from seeing a half-cleared
            // list.
            lock (_entriesLock)
            {
                _entries.Clear();
                PanelLogger.LogInfo("AreaCalculationPerformanceMonitor: Performance data reset");
            }
        }

        /// <summary>
        /// Builds an anonymous object from the statistics and serializes it with indentation; if
        /// serialization throws, the error is logged and an empty JSON object is returned.
        /// </summary>
        public string ExportToJson(TimeSpan? since = null)
        {
            var stats = GetStatistics(since);

            try
            {
                // The export timestamp uses the round-trip "O" format of the current UTC time.
                var export = new
                {
                    timestamp = DateTime.UtcNow.ToString("O"),
                    timeWindow = since.HasValue ? $"last {since.Value.TotalMinutes:F0} minutes" : "all time",
                    totalCalculations = stats.TotalCalculations,
                    performance = new
                    {
                        averageMs = stats.AverageDurationMs,
                        medianMs = stats.MedianDurationMs,
                        p95Ms = stats.P95DurationMs,
                        p99Ms = stats.P99DurationMs,
                        minMs = stats.MinDurationMs,
                        maxMs = stats.MaxDurationMs
                    },
                    optixUsage = new
                    {
                        count = stats.OptiXUsageCount,
                        percent = stats.OptiXUsagePercent
                    },
                    coverageMethods = stats.CoverageMethodCounts,
                    stackMethods = stats.StackMethodCounts,
                    slowestCalculations = stats.SlowestCalculations.Select(e => new
                    {
                        objectId = e.ObjectId.ToString(),
                        durationMs = e.DurationMs,
                        faceCount = e.FaceCount,
                        coverageMethod = e.CoverageMethod,
                        stackMethod = e.StackMethod
                    })
                };

                return JsonSerializer.Serialize(export, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"AreaCalculationPerformanceMonitor: Failed to export: {ex.Message}");
                return "{}";
            }
        }

        /// <summary>
        /// One record per reported calculation; method strings default to empty rather than null.
        /// </summary>
        public class PerformanceEntry
        {
            public DateTime Timestamp { get; set; }
            public System.Guid ObjectId { get; set; }
            public long DurationMs { get; set; }
            public int FaceCount { get; set; }
            public string CoverageMethod { get; set; } = "";
            public string StackMethod { get; set; } = "";
            public bool UsedOptiX { get; set; }
        }

        /// <summary>
        /// Values are left at zero and collections empty when no entries fall in the requested
        /// window.
        /// </summary>
        public class PerformanceStats
        {
            public int TotalCalculations { get; set; }
            public double AverageDurationMs { get; set; }
            public double MedianDurationMs { get; set; }
            public double P95DurationMs { get; set; }
            public double P99DurationMs { get; set; }
            public long MinDurationMs { get; set; }
            public long MaxDurationMs { get; set; }
            public int OptiXUsageCount { get; set; }
            public int GeometricFallbackCount { get; set; }
            public double OptiXUsagePercent { get; set; }
            public Dictionary<string, int> CoverageMethodCounts { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, int> StackMethodCounts { get; set; } = new Dictionary<string, int>();
            public List<PerformanceEntry> SlowestCalculations { get; set; } = new List<PerformanceEntry>();
        }
    }
}
