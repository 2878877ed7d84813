/*
 * Builds sunlight report data from per-surface analysis results held in a process-wide cache. The
 * static UpdateCache overloads fill that cache. GetReportDataAsync reads it under the same lock,
 * so a report can include only surfaces whose results were cached earlier. For each cached surface
 * it derives summary statistics and a ten-bin histogram, then aggregates across surfaces and
 * builds the heatmap and threshold percentages from the first surface found. It can also recompute
 * one histogram over all points within caller-supplied bounds. All work runs synchronously and the
 * result is returned as an already completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Normero.Features.Reports.Core;
using Normero.Features.Reports.Models;
using Normero.Features.SunStudy.Adapters;
using Normero.Features.Location.Services;
using Rhino;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Reports.Providers
{
    /// <summary>
    /// Report provider for sunlight/daylight analysis reports.
    /// </summary>
    public class SunlightReportProvider : IReportProvider<SunlightReportData>
    {
        /// <summary>
        /// Unique type identifier for this report.
        /// </summary>
        public string ReportType => "sunlight";

        // Static cache for last analysis results (updated after each run)
        private static readonly Dictionary<Guid, SunStudyAnalyzer.AnalysisResult> _lastResults = new();
        /// <summary>
        /// Guards every read and write of _lastResults below, since Dictionary itself gives no
        /// thread safety.
        /// </summary>
        private static readonly object _cacheLock = new();

        /// <summary>
        /// Update the cache with analysis results.
        /// </summary>
        public static void UpdateCache(Guid objectId, SunStudyAnalyzer.AnalysisResult result)
        {
            lock (_cacheLock)
            {
                // Indexer assignment overwrites any earlier entry, so the cache keeps only the
                // latest result per surface id.
                _lastResults[objectId] = result;
            }
        }

        /// <summary>
        /// Update the cache with multiple analysis results at once.
        /// </summary>
        public static void UpdateCache(Dictionary<Guid, SunStudyAnalyzer.AnalysisResult> results)
        {
            lock (_cacheLock)
            {
                // The whole batch is applied under one lock, so a report reading the cache sees
                // either none or all of these entries.
                foreach (var kvp in results)
                {
                    _lastResults[kvp.Key] = kvp.Value;
                }
            }
        }

        /// <summary>
        /// Gets cached sunlight hours for a given surface ID.
        /// Thread-safe read.
        /// </summary>
        public static float[]? TryGetCachedSunlightHours(Guid objectId)
        {
            lock (_cacheLock)
            {
                // A null return means no result has been cached for this id.
                return _lastResults.TryGetValue(objectId, out var result)
                    ? result.SunlightHours
                    : null;
            }
        }

        /// <summary>
        /// Gathers all data required to render the sunlight report.
        /// </summary>
        public Task<SunlightReportData> GetReportDataAsync(SunlightReportQuery query)
        {
            // A null id list is treated as empty, which then falls into the select-all branch
            // below.
            var objectIds = query.ObjectIds ?? new List<string>();
            // An empty id list selects every surface that has cached analysis results.
            if (!objectIds.Any())
            {
                lock (_cacheLock)
                {
                    // The keys are copied into a new list inside the lock, so the loop below never
                    // enumerates the live dictionary while UpdateCache may be changing it.
                    objectIds = _lastResults.Keys.Select(k => k.ToString()).ToList();
                }
            }
            // Get active Rhino document
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                // Fails before any cache work is done, even if results exist.
                throw new InvalidOperationException("No active document");
            }

            // Get location service
            var locationService = LocationService.Instance;

            // Build report data
            var reportData = new SunlightReportData
            {
                Location = locationService.GetLocation()
            };

            // Collect surface metrics
            var surfaces = new List<SurfaceMetrics>();
            // Collects every point value from every included surface; it is used only by the
            // optional clamped distribution at the end.
            var allValues = new List<float>();

            // Build heatmap from first surface (if available)
            SunStudyAnalyzer.AnalysisResult? firstResult = null;

            foreach (var id in objectIds)
            {
                // Ids that are not valid GUIDs are skipped silently, with no warning logged,
                // unlike ids that lack cached results.
                if (Guid.TryParse(id, out var guid))
                {
                    SunStudyAnalyzer.AnalysisResult? result = null;
                    // The lock is held only for the lookup, and the result is used after it is
                    // released.
                    lock (_cacheLock)
                    {
                        _lastResults.TryGetValue(guid, out result);
                    }

                    if (result == null)
                    {
                        PanelLogger.LogWarn($"SunlightReportProvider: No analysis results found for {id}. Analysis must be run before generating report.");
                        continue;
                    }

                    // Follows the order of objectIds, so the heatmap and compliance figures come
                    // from the first listed id that has cached results.
                    if (firstResult == null) firstResult = result;

                    allValues.AddRange(result.SunlightHours);

                    // If no document object matches the id, the name falls back to "Unnamed
                    // Surface" but the surface is still reported.
                    var rhinoObj = doc.Objects.FindId(guid);
                    var metrics = new SurfaceMetrics
                    {
                        ObjectId = id,
                        ObjectName = rhinoObj?.Name ?? "Unnamed Surface",
                        AvgHours = result.AverageSunlightHours,
                        MinHours = result.MinSunlightHours,
                        MaxHours = result.MaxSunlightHours,
                        StdDevHours = CalculateStdDev(result.SunlightHours),
                        MedianHours = CalculateMedian(result.SunlightHours),
                        Distribution = CalculateDistribution(result.SunlightHours)
                    };

                    surfaces.Add(metrics);
                }
            }

            if (surfaces.Count == 0)
            {
                // Reached when the cache was empty with no ids given, or when every id was
                // unparsable or lacked results.
                throw new InvalidOperationException("No analysis results found for the selected surfaces. Please run an analysis first.");
            }

            reportData.Surfaces = surfaces;

            // Calculate aggregate metrics
            reportData.Aggregate = CalculateAggregate(surfaces);

            // Build heatmap data from first valid surface
            if (firstResult != null)
            {
                // Only the first surface feeds the heatmap, so any other surfaces are absent from
                // it and from the compliance figures.
                reportData.Heatmap = new HeatmapData
                {
                    GridU = firstResult.GridU,
                    GridV = firstResult.GridV,
                    Values = firstResult.SunlightHours,
                    Encoding = "raw"
                };
            }

            // Calculate compliance metrics
            reportData.Compliance = CalculateCompliance(reportData);

            // Optional: clamp distribution recompute if provided in query
            if (query.MinHours.HasValue && query.MaxHours.HasValue && query.BucketCount.HasValue && allValues.Count > 0)
            {
                // Runs only when MinHours, MaxHours and BucketCount are all set and there are
                // points. The bucket count is clamped to 3..14, so a request for 20 gives 14
                // buckets and a request for 1 gives 3.
                reportData.AggregateDistribution = CalculateDistributionWithClamp(
                    allValues.ToArray(),
                    query.MinHours.Value,
                    query.MaxHours.Value,
                    Math.Clamp(query.BucketCount.Value, 3, 14)
                );
            }

            return Task.FromResult(reportData);
        }

        /// <summary>
        /// Prepares the data required to render the sunlight report from a list of object IDs.
        /// This is a convenience method that wraps the query-based method.
        /// </summary>
        public Task<SunlightReportData> GetReportDataAsync(List<string> objectIds)
        {
            return GetReportDataAsync(new SunlightReportQuery { ObjectIds = objectIds });
        }

        /// <summary>
        /// Validates that the provided data structure is complete and usable.
        /// </summary>
        public bool ValidateData(SunlightReportData data)
        {
            // The null check short-circuits, so Surfaces is read only on a non-null object.
            return data != null && data.Surfaces.Count > 0;
        }

        #region Calculation Helpers

        private float CalculateStdDev(float[] values)
        {
            if (values.Length == 0) return 0;
            var avg = values.Average();
            // Population standard deviation, dividing by N: values 1 and 3 give an average of 2,
            // squared deviations 1+1=2, 2/2=1, and a square root of 1.
            return (float)Math.Sqrt(values.Sum(v => Math.Pow(v - avg, 2)) / values.Length);
        }

        private float CalculateMedian(float[] values)
        {
            if (values.Length == 0) return 0;
            var sorted = values.OrderBy(v => v).ToArray();
            int mid = sorted.Length / 2;
            // For [4,1,3,2], sorted is 1,2,3,4 and mid=2, giving (3+2)/2=2.5. For [5,1,3], sorted
            // is 1,3,5 and mid=1, giving 3.
            return sorted.Length % 2 == 0
                ? (sorted[mid] + sorted[mid - 1]) / 2f
                : sorted[mid];
        }

        private DataDistribution CalculateDistribution(float[] values)
        {
            if (values.Length == 0)
            {
                return new DataDistribution { Bins = Array.Empty<int>() };
            }

            var min = values.Min();
            var max = values.Max();
            var range = max - min;
            var binCount = 10;
            // When all values are equal the range is 0, so the width falls back to 1 and every
            // value lands in bin 0, which avoids a division by zero.
            var binWidth = range > 0 ? range / binCount : 1f;
            var bins = new int[binCount];

            foreach (var v in values)
            {
                int binIndex = range > 0
                    ? (int)((v - min) / binWidth)
                    : 0;
                // The maximum value maps to index 10 exactly: with min 0, max 10 and width 1, v=10
                // gives 10 and is folded into bin 9.
                if (binIndex >= binCount) binIndex = binCount - 1;
                bins[binIndex]++;
            }

            return new DataDistribution
            {
                Bins = bins,
                BinWidth = binWidth,
                MinValue = min,
                MaxValue = max
            };
        }

        private DataDistribution CalculateDistributionWithClamp(float[] values, float minHours, float maxHours, int bucketCount)
        {
            if (values.Length == 0)
            {
                return new DataDistribution { Bins = Array.Empty<int>() };
            }

            // The 0.001 floor keeps the width positive when maxHours <= minHours. If maxHours <
            // minHours, every value fails the bounds test below, so all bins stay zero.
            var range = Math.Max(0.001f, maxHours - minHours);
            var binWidth = range / bucketCount;
            var bins = new int[bucketCount];

            foreach (var v in values)
            {
                // Out-of-range values are dropped, not pushed into the edge buckets, so the bins
                // can sum to fewer than the point count.
                if (v < minHours || v > maxHours) continue;
                // With minHours 0, maxHours 12 and 4 buckets, the width is 3: v=6 goes to bucket
                // 2, and v=12 is forced into bucket 3 instead of index 4.
                int binIndex = v >= maxHours ? bucketCount - 1 : (int)((v - minHours) / binWidth);
                if (binIndex >= bucketCount) binIndex = bucketCount - 1;
                // Keeps the index in bounds even for values that reach this line due to float
                // rounding.
                if (binIndex < 0) binIndex = 0;
                bins[binIndex]++;
            }

            return new DataDistribution
            {
                Bins = bins,
                BinWidth = binWidth,
                MinValue = minHours,
                MaxValue = maxHours
            };
        }

        private AggregateMetrics CalculateAggregate(List<SurfaceMetrics> surfaces)
        {
            return new AggregateMetrics
            {
                AvgHours = surfaces.Average(s => s.AvgHours),
                MinHours = surfaces.Min(s => s.MinHours),
                MaxHours = surfaces.Max(s => s.MaxHours),
                TotalSurfaces = surfaces.Count,
                TotalPoints = surfaces.Sum(s => s.Distribution.Bins.Sum())
            };
        }

        private ComplianceMetrics CalculateCompliance(SunlightReportData data)
        {
            // Without heatmap values there are no points to measure, so a default
            // ComplianceMetrics is returned.
            if (data.Heatmap == null || data.Heatmap.Values.Length == 0)
            {
                return new ComplianceMetrics();
            }

            var values = data.Heatmap.Values;
            var total = values.Length;

            // Each threshold is inclusive, so a point with exactly 1.5 hours counts toward the
            // 1.5h figure.
            var count1_5 = values.Count(v => v >= 1.5f);
            var count3_0 = values.Count(v => v >= 3.0f);
            var count4_0 = values.Count(v => v >= 4.0f);
            var count2_0 = values.Count(v => v >= 2.0f);

            // For example, 200 points with 120 at or above 1.5 hours give 120/200*100 = 60
            // percent.
            var compliance = new ComplianceMetrics
            {
                Exposure_1_5h_Percentage = (float)count1_5 / total * 100f,
                Exposure_3_0h_Percentage = (float)count3_0 / total * 100f,
                Exposure_4_0h_Percentage = (float)count4_0 / total * 100f,
                BRE_Amenity_2_0h_Percentage = (float)count2_0 / total * 100f
            };

            // A standard passes when at least half of the points meet its threshold, so exactly 50
            // percent counts as a pass.
            compliance.Standards["EN17037_Minimum"] = compliance.Exposure_1_5h_Percentage >= 50f;
            compliance.Standards["EN17037_Medium"] = compliance.Exposure_3_0h_Percentage >= 50f;
            compliance.Standards["EN17037_High"] = compliance.Exposure_4_0h_Percentage >= 50f;
            compliance.Standards["BRE_Amenity"] = compliance.BRE_Amenity_2_0h_Percentage >= 50f;

            return compliance;
        }

        #endregion
    }
}
