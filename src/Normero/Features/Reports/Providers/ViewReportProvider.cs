/*
 * Builds a view-study report from analysis results cached in ViewStudyStateManager. It filters
 * them to the requested observers and maps each observer to its metrics, a histogram and one row
 * of the observer-to-target visibility matrix. It then derives per-target and study-wide
 * aggregates. Both public GetReportDataAsync overloads feed the same internal method, and the list
 * overload always uses the default histogram settings. An empty cache or an empty filter result
 * throws InvalidOperationException, which ReportHandler catches and returns as an error response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Normero.Features.Reports.Core;
using Normero.Features.Reports.Models;
using Normero.Features.ViewAnalysis.Core;
using Normero.Features.ViewAnalysis.Storage;

namespace Normero.Features.Reports.Providers
{
    /// <summary>
    /// Report provider for View Study extraction.
    /// Supports both single observer and multi-observer analysis.
    /// Includes Sighthouse quality metrics when available.
    /// </summary>
    public class ViewReportProvider : IReportProvider<ViewReportData>
    {
        /// <summary>
        /// ReportHandler lowercases this key when registering and lowercases the request type when
        /// looking it up, so "View" and "view" both reach this provider.
        /// </summary>
        public string ReportType => "view";

        public async Task<ViewReportData> GetReportDataAsync(ViewReportQuery query)
        {
            var objectIds = query?.ObjectIds ?? new List<string>();
            // A null query is accepted and means all observers, the 0-100 range and 10 buckets.
            return await GetReportDataAsyncInternal(objectIds, query?.MinVisibility, query?.MaxVisibility, query?.BucketCount);
        }

        public async Task<ViewReportData> GetReportDataAsync(List<string> objectIds)
        {
            return await GetReportDataAsyncInternal(objectIds ?? new List<string>(), null, null, null);
        }

        private async Task<ViewReportData> GetReportDataAsyncInternal(List<string> objectIds, float? minVisibility, float? maxVisibility, int? bucketCount)
        {
            // The results and the analysis time come from a shared singleton, so the report
            // reflects whatever analysis ran last; when no time is cached, the Timestamp falls
            // back to the current time.
            var (results, analysisDateTime) = ViewStudyStateManager.Instance.GetCachedResults();
            if (results == null || results.Count == 0)
            {
                throw new InvalidOperationException("No view study analysis results found. Please run an analysis first.");
            }

            // Filter results based on requested observer IDs if provided
            var filteredResults = (objectIds != null && objectIds.Count > 0)
                ? results.Where(r => objectIds.Contains(r.ObserverId)).ToList()
                : results;

            // This is also reached when none of the requested IDs match a cached observer. The
            // guard keeps the Average, Max, Min and First calls further down from throwing on an
            // empty sequence.
            if (filteredResults.Count == 0)
            {
                throw new InvalidOperationException("No analysis results found for the selected observers.");
            }

            var viewResult = new ViewReportData
            {
                Timestamp = analysisDateTime ?? DateTime.UtcNow,
                Location = Features.Location.Services.LocationService.Instance.GetLocation(),
                Config = ViewStudyStateManager.Instance.GetConfig()
            };

            // Populate Observer Metrics
            foreach (var obs in filteredResults)
            {
                var metrics = new ObserverMetrics
                {
                    ObserverId = obs.ObserverId,
                    ObserverName = obs.ObserverName,
                    AverageVisibility = obs.AverageVisibility,
                    VisibleTargetCount = obs.VisibleTargetCount,
                    TotalTargetCount = obs.TotalTargetCount,
                    AnalysisDurationMs = obs.AnalysisDurationMs,
                    Distribution = CalculateDistribution(obs.VisibilityValues, minVisibility, maxVisibility, bucketCount),

                    // Sighthouse quality metrics (composite, EN 17037, LEED, Green View)
                    QualityMetrics = obs.QualityMetrics
                };

                viewResult.Observers.Add(metrics);

                // A later target result with the same TargetId overwrites an earlier one in the
                // row, and a later observer with the same ObserverId replaces the whole row.
                var matrixRow = new Dictionary<string, float>();
                foreach (var target in obs.TargetResults)
                {
                    matrixRow[target.TargetId] = target.VisibilityPercentage;
                }
                viewResult.VisibilityMatrix[obs.ObserverId] = matrixRow;
            }

            // Populate Target Metrics
            var allTargetIds = filteredResults.SelectMany(r => r.TargetResults.Select(t => t.TargetId)).Distinct();
            // allTargetIds is a deferred Distinct query, so it is enumerated here and enumerated
            // again for TotalTargets.
            foreach (var targetId in allTargetIds)
            {
                // This gathers the target's entry from every filtered observer. The ID came from
                // these same results, so the list always holds at least one entry.
                var targetVisibilities = filteredResults.SelectMany(r => r.TargetResults).Where(t => t.TargetId == targetId).ToList();
                if (targetVisibilities.Count > 0)
                {
                    // The display name comes from the first observer's record of the target.
                    var firstObs = targetVisibilities[0];
                    // TotalObserverCount counts all filtered observers, including ones that have
                    // no result for this target. Obstructing IDs are ranked by how often they
                    // occur, and because OrderByDescending is stable, ties keep their first-seen
                    // order before the top 5 are taken.
                    var targetMetric = new TargetMetrics
                    {
                        TargetId = targetId,
                        TargetName = firstObs.TargetName,
                        AverageVisibilityPercentage = targetVisibilities.Average(t => t.VisibilityPercentage),
                        TotalObserverCount = filteredResults.Count,
                        ObserversWithVisibilityCount = targetVisibilities.Count(t => t.VisibilityPercentage > 0),
                        CommonObstructingObjectIds = targetVisibilities.SelectMany(t => t.ObstructingObjectIds)
                            .GroupBy(id => id)
                            .OrderByDescending(g => g.Count())
                            .Take(5)
                            .Select(g => g.Key)
                            .ToList()
                    };

                    viewResult.Targets.Add(targetMetric);
                }
            }

            // Populate Aggregate Metrics
            viewResult.Aggregate = new AggregateViewMetrics
            {
                AverageVisibility = filteredResults.Average(r => r.AverageVisibility),
                TotalObservers = filteredResults.Count,
                TotalTargets = allTargetIds.Count(),
                TotalRaysCast = filteredResults.Sum(r => r.TotalRaysCast),
                BestObserverName = filteredResults.OrderByDescending(r => r.AverageVisibility).First().ObserverName,
                BestObserverVisibility = filteredResults.Max(r => r.AverageVisibility),
                WorstObserverName = filteredResults.OrderBy(r => r.AverageVisibility).First().ObserverName,
                WorstObserverVisibility = filteredResults.Min(r => r.AverageVisibility)
            };

            // Populate Sighthouse quality aggregates (only when quality data exists)
            var qualityResults = filteredResults.Where(r => r.QualityMetrics != null).Select(r => r.QualityMetrics).ToList();
            // The quality aggregates are computed only over observers that carry quality data. For
            // example, with 4 observers of which 3 have quality data and 2 of those qualify for
            // LEED, the percentage is 66.7, not 50.
            if (qualityResults.Count > 0)
            {
                viewResult.Aggregate.AverageCompositeScore = qualityResults.Average(q => q.CompositeScore);
                viewResult.Aggregate.AverageGreenViewIndex = qualityResults.Average(q => q.Content.GreenViewIndex);
                // Casting to float before dividing avoids integer division, which would give 2/3 =
                // 0 here.
                viewResult.Aggregate.LEEDQualityViewPercentage =
                    (float)qualityResults.Count(q => q.LEED.IsQualityView) / qualityResults.Count * 100f;

                // Most common EN17037 tier
                var tierGroups = qualityResults.GroupBy(q => q.EN17037Tier)
                    .OrderByDescending(g => g.Count());
                // When two tiers have the same count, the tier seen first among the observers
                // wins, because the ordering is stable.
                viewResult.Aggregate.EN17037TierSummary = tierGroups.First().Key.ToString();
            }

            // No asynchronous work happens here; the finished report is wrapped in an already
            // completed task.
            return await Task.FromResult(viewResult);
        }

        public bool ValidateData(ViewReportData data)
        {
            // A report is treated as valid only when it has at least one observer and at least one
            // target.
            return data.Observers.Count > 0 && data.Targets.Count > 0;
        }

        private DataDistribution CalculateDistribution(float[] values, float? minVisibility, float? maxVisibility, int? bucketCount)
        {
            // Empty or null input returns a distribution with no bins and zero width and bounds.
            if (values == null || values.Length == 0) return new DataDistribution();

            var finalMin = minVisibility ?? 0f;
            var finalMax = maxVisibility ?? 100f;
            // Without this, an inverted or equal range would give a zero or negative bin width.
            if (finalMax <= finalMin) finalMax = finalMin + 0.001f;

            // With the defaults 0, 100 and null, this gives 10 buckets of width 10; a request for
            // 20 buckets is clamped to 14.
            var count = Math.Clamp(bucketCount ?? 10, 3, 14);
            var width = (finalMax - finalMin) / count;

            var dist = new DataDistribution
            {
                MinValue = finalMin,
                MaxValue = finalMax,
                BinWidth = width,
                Bins = new int[count]
            };

            foreach (var v in values)
            {
                // Values outside the range are dropped rather than counted in the first or last
                // bin.
                if (v < finalMin || v > finalMax) continue;
                int bin = (int)((v - finalMin) / width);
                // A value equal to the maximum would land one past the end: 100 with width 10
                // gives index 10, which is moved into the last bin, 9.
                if (bin >= count) bin = count - 1;
                if (bin < 0) bin = 0;
                dist.Bins[bin]++;
            }

            return dist;
        }
    }
}
