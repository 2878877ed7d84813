using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Core;

namespace Normero.Features.Semantic.Clustering;

/// <summary>
/// Assigns floor levels to clusters based on average height using histogram binning.
/// </summary>
public class HeightHistogramBinning
{
    /// <summary>
    /// Returns floor levels starting at 1 per cluster id. Noise (-1) and ids with no record are
    /// ignored.
    /// </summary>
    public Dictionary<int, int> AssignFloorLevels(
        Dictionary<Guid, SceneObjectRecord> objects,
        Dictionary<Guid, int> clusterAssignments,
        ClusterConfig config)
    {
        // Calculate average height for each cluster
        var clusterGroups = new Dictionary<int, List<double>>();

        foreach (var (objectId, clusterId) in clusterAssignments)
        {
            if (clusterId < 0 || !objects.TryGetValue(objectId, out var record))
                continue;

            // Each object contributes its mid-height; a cluster's height is the mean of its
            // members' mid-heights.
            var avgZ = (record.MinHeight + record.MaxHeight) / 2.0;

            if (!clusterGroups.ContainsKey(clusterId))
                clusterGroups[clusterId] = new List<double>();

            clusterGroups[clusterId].Add(avgZ);
        }

        // Compute average height for each cluster
        var clusterHeights = new Dictionary<int, double>();
        foreach (var (clusterId, heights) in clusterGroups)
        {
            clusterHeights[clusterId] = heights.Average();
        }

        // Auto-detect floor spacing if requested
        double effectiveBinSize = GetEffectiveBinSize(clusterHeights.Values.ToList(), config);

        // Sort clusters by height
        var sortedClusters = clusterHeights.OrderBy(kvp => kvp.Value).ToList();

        // Assign floor levels using gap-aware binning
        var floorLevels = new Dictionary<int, int>();
        int currentLevel = 0;
        double? prevHeight = null;

        foreach (var (clusterId, height) in sortedClusters)
        {
            // A new level starts only when the height has risen by at least the bin size above the
            // first height of the current level. Example: with bin 3, heights 0, 2, 3.5 and 5 get
            // levels 1, 1, 2 and 2.
            if (prevHeight == null || (height - prevHeight.Value) >= effectiveBinSize)
            {
                currentLevel++;
                prevHeight = height;
            }

            floorLevels[clusterId] = currentLevel;
        }

        return floorLevels;
    }

    /// <summary>
    /// This is the same binning as AssignFloorLevels, but per object, with every object included.
    /// </summary>
    public Dictionary<Guid, int> AssignObjectFloorLevels(
        Dictionary<Guid, SceneObjectRecord> objects,
        ClusterConfig config)
    {
        var floorLevels = new Dictionary<Guid, int>();

        // Pre-sort by average height to avoid repeated sorting
        var sortedObjects = objects
            .OrderBy(kvp => (kvp.Value.MinHeight + kvp.Value.MaxHeight) / 2.0)
            .ToList();

        var heights = sortedObjects.Select(kvp => (kvp.Value.MinHeight + kvp.Value.MaxHeight) / 2.0).ToList();
        double effectiveBinSize = GetEffectiveBinSize(heights, config);

        int currentLevel = 0;
        double? prevHeight = null;

        foreach (var (objectId, record) in sortedObjects)
        {
            var avgZ = (record.MinHeight + record.MaxHeight) / 2.0;

            if (prevHeight == null || (avgZ - prevHeight.Value) >= effectiveBinSize)
            {
                currentLevel++;
                prevHeight = avgZ;
            }

            floorLevels[objectId] = currentLevel;
        }

        return floorLevels;
    }

    /// <summary>
    /// Determine the effective bin size, optionally auto-detecting from floor height gaps.
    /// </summary>
    private double GetEffectiveBinSize(List<double> heights, ClusterConfig config)
    {
        // Gap detection needs at least two gaps, so fewer than three heights fall back to the
        // configured bin size.
        if (!config.AutoTuneHeightBins || heights.Count < 3)
            return config.HeightBinSize;

        double detectedSpacing = DetectFloorSpacingFromGaps(heights);
        if (detectedSpacing > 0)
        {
            PanelLogger.LogInfo(
                $"HeightBinning: Auto-detected floor spacing {detectedSpacing:F2}m " +
                $"(config default: {config.HeightBinSize:F2}m)",
                null);
            return detectedSpacing;
        }

        return config.HeightBinSize;
    }

    /// <summary>
    /// Detect floor spacing by analyzing the distribution of height gaps.
    /// Significant gaps in the sorted height distribution indicate floor boundaries.
    /// </summary>
    private double DetectFloorSpacingFromGaps(List<double> heights)
    {
        if (heights.Count < 3) return 0;

        var sortedHeights = heights.OrderBy(h => h).ToList();
        var gaps = new List<double>();

        for (int i = 1; i < sortedHeights.Count; i++)
        {
            double gap = sortedHeights[i] - sortedHeights[i - 1];
            // Gaps of 0.01 or less are treated as the same height, so stacks of coplanar objects
            // do not drag the median down.
            if (gap > 0.01) // Ignore near-zero gaps (same height objects)
                gaps.Add(gap);
        }

        if (gaps.Count < 2) return 0;

        // Find the median gap — typical floor spacing is well above median
        gaps.Sort();
        double medianGap = gaps[gaps.Count / 2];

        // Significant floor gaps should be notably larger than median
        // (2x median is a reasonable threshold for building floor detection)
        var significantGaps = gaps.Where(g => g > medianGap * 2.0 && g >= 1.5).ToList();

        if (significantGaps.Count == 0) return 0;

        // Use the median significant gap as estimated floor spacing
        significantGaps.Sort();
        double floorSpacing = significantGaps[significantGaps.Count / 2];

        // Clamp to reasonable bounds (2m to 20m)
        if (floorSpacing < 2.0 || floorSpacing > 20.0)
        {
            PanelLogger.LogInfo(
                $"HeightBinning: Detected spacing {floorSpacing:F2}m outside [2,20]m range, " +
                $"using 80% of detected value as bin threshold",
                null);
            // The clamp only forces the value into the range 2 to 20; the 80% step below applies
            // either way.
            floorSpacing = Math.Max(2.0, Math.Min(20.0, floorSpacing));
        }

        // Use 80% of detected spacing as bin threshold (to ensure floors don't merge)
        var effectiveBin = floorSpacing * 0.8;

        PanelLogger.LogInfo(
            $"HeightBinning: Gap analysis — {gaps.Count} gaps, " +
            $"median={medianGap:F2}m, significant={significantGaps.Count}, " +
            $"floor spacing={floorSpacing:F2}m, bin threshold={effectiveBin:F2}m",
            null);

        return effectiveBin;
    }
}
