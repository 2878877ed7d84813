/*
 * Turns one observer's per-target visibility into view-quality figures. Analyze indexes the tags
 * by TargetId, then sums visibility per content category into fractions. The EN 17037 tier and the
 * diversity indices are read from those fractions, depth statistics from tagged distances, and the
 * LEED flags from fractions plus depth. The composite score is computed last from all of them.
 * Targets with no positive visibility or no matching tag are dropped in both the composition pass
 * and the depth pass, and each observer is analysed independently of the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normero.Features.ViewAnalysis.Core;

/// <summary>
/// Computes advanced view quality metrics from a <see cref="ViewStudyResult"/>:
/// content composition per spectral category, diversity indices, depth distribution,
/// EN17037/LEED quality classification, and a composite quality score.
/// </summary>
public static class ViewQualityAnalyzer
{
    /// <summary>
    /// Analyses view quality from pre-computed study results and target tag metadata.
    /// </summary>
    /// <param name="result">Per-observer visibility ray-cast results.</param>
    /// <param name="targetTags">Category tags for each visible target.</param>
    /// <param name="unitsToMeters">Conversion factor from model units to metres.</param>
    public static ViewQualityResult Analyze(
        ViewStudyResult result,
        IReadOnlyList<ViewTargetTag> targetTags,
        double unitsToMeters = 1.0)
    {
        // Observer ID is copied first so that even the early return below yields an identifiable
        // result, with default sub-metrics and a zero score.
        var metrics = new ViewQualityResult { ObserverId = result.ObserverId };

        // With no targets or no tags nothing can be classified, so all fractions, depths and the
        // score stay zero.
        if (result.TargetResults is null || result.TargetResults.Count == 0 || targetTags.Count == 0)
        {
            return metrics;
        }

        var tagLookup = new Dictionary<string, ViewTargetTag>();
        foreach (var tag in targetTags)
        {
            // Indexer assignment means a duplicate TargetId keeps the last tag instead of
            // throwing.
            tagLookup[tag.TargetId] = tag;
        }

        // Order matters: tier and diversity read the composition, LEED reads both composition and
        // depth, and the composite score reads every field set above, so it must run last.
        var composition = ComputeContentComposition(result.TargetResults, tagLookup);
        metrics.Content = composition;
        metrics.EN17037Tier = ComputeEN17037Tier(composition);
        metrics.Diversity = ComputeDiversity(composition);
        metrics.Depth = ComputeDepth(result.TargetResults, tagLookup, unitsToMeters);
        metrics.LEED = ComputeLEED(composition, metrics.Depth);
        metrics.CompositeScore = ComputeCompositeScore(metrics);

        return metrics;
    }

    /// <summary>
    /// Analyses view quality for multiple observer results.
    /// </summary>
    public static List<ViewQualityResult> AnalyzeAll(
        IReadOnlyList<ViewStudyResult> results,
        IReadOnlyList<ViewTargetTag> targetTags,
        double unitsToMeters = 1.0)
    {
        // Each observer is analysed against the same tag list, and output order matches input
        // order.
        return results.Select(r => Analyze(r, targetTags, unitsToMeters)).ToList();
    }

    // ── Content composition ─────────────────────────────────────────────────

    private static ViewContentComposition ComputeContentComposition(
        List<TargetVisibility> targets,
        Dictionary<string, ViewTargetTag> tagLookup)
    {
        var composition = new ViewContentComposition();
        float totalVisibility = 0f;
        var categoryTotals = new Dictionary<ViewContentCategory, float>();

        // Every enum value is seeded with zero so the += below cannot hit a missing key and the
        // per-category reads after the loop always succeed.
        foreach (ViewContentCategory cat in Enum.GetValues(typeof(ViewContentCategory)))
        {
            categoryTotals[cat] = 0f;
        }

        foreach (var target in targets)
        {
            // Hidden targets and targets without a tag contribute nothing, neither to a category
            // nor to the total.
            if (target.VisibilityPercentage <= 0f) continue;
            if (!tagLookup.TryGetValue(target.TargetId, out var tag)) continue;

            float vis = target.VisibilityPercentage;

            // Weighting is by visibility percentage, not by target count. Example: a sky target at
            // 30 and a tree at 10 give a total of 40, SkyFraction 0.75 and GreenViewIndex 0.25.
            categoryTotals[tag.Category] += vis;
            totalVisibility += vis;
        }

        // With no visible tagged target, all-zero fractions are returned rather than dividing by
        // zero.
        if (totalVisibility <= 0f) return composition;

        composition.SkyFraction = categoryTotals[ViewContentCategory.Sky] / totalVisibility;
        composition.GreenViewIndex = categoryTotals[ViewContentCategory.Vegetation] / totalVisibility;
        composition.BuildingViewFactor = categoryTotals[ViewContentCategory.Building] / totalVisibility;
        composition.WaterViewIndex = categoryTotals[ViewContentCategory.Water] / totalVisibility;
        composition.GroundFraction = categoryTotals[ViewContentCategory.Ground] / totalVisibility;
        composition.InfrastructureFraction = categoryTotals[ViewContentCategory.Infrastructure] / totalVisibility;

        // Counts every category with any positive total, with no 1% floor unlike the tier and LEED
        // tests; in the example above LayerCount is 2.
        composition.LayerCount = categoryTotals.Count(kv => kv.Value > 0f);

        return composition;
    }

    // ── EN17037 classification ─────────────────────────────────────────────

    private static EN17037Tier ComputeEN17037Tier(ViewContentComposition comp)
    {
        // A component counts only above 1% of the view, so trace amounts do not lift the tier.
        bool hasSky = comp.SkyFraction > 0.01f;
        bool hasNonSkyAbove = comp.GreenViewIndex + comp.BuildingViewFactor +
                              comp.WaterViewIndex + comp.InfrastructureFraction > 0.01f;
        bool hasGround = comp.GroundFraction > 0.01f;

        // Tier ladder: all three components plus at least two of vegetation, building, water and
        // infrastructure over 1% gives High; all three components otherwise gives Medium; two
        // gives Minimum; fewer gives None. Example: sky 0.5, building 0.3 and ground 0.2 give
        // three components but only one such category, so Medium.
        int componentCount = (hasSky ? 1 : 0) + (hasNonSkyAbove ? 1 : 0) + (hasGround ? 1 : 0);

        if (componentCount >= 3)
        {
            int spectralCount = 0;
            if (comp.GreenViewIndex > 0.01f) spectralCount++;
            if (comp.BuildingViewFactor > 0.01f) spectralCount++;
            if (comp.WaterViewIndex > 0.01f) spectralCount++;
            if (comp.InfrastructureFraction > 0.01f) spectralCount++;

            return spectralCount >= 2 ? EN17037Tier.High : EN17037Tier.Medium;
        }

        return componentCount >= 2 ? EN17037Tier.Minimum : EN17037Tier.None;
    }

    // ── Diversity indices ──────────────────────────────────────────────────

    private static ViewDiversityMetrics ComputeDiversity(ViewContentComposition comp)
    {
        // Shares at or below 0.001 are dropped so ln(p) stays finite and richness counts only real
        // categories; at most six remain.
        float[] proportions = new[]
        {
            comp.SkyFraction,
            comp.GreenViewIndex,
            comp.BuildingViewFactor,
            comp.WaterViewIndex,
            comp.GroundFraction,
            comp.InfrastructureFraction
        }.Where(f => f > 0.001f).ToArray();

        int richness = proportions.Length;
        if (richness == 0) return new ViewDiversityMetrics();

        double shannon = 0.0;
        foreach (float p in proportions)
        {
            // Shannon index H = -Σ p ln p. Example: two categories at 0.5 each give H = ln 2 ≈
            // 0.693.
            shannon -= p * Math.Log(p);
        }

        // Simpson diversity is 1 - Σ p²; for the two-halves example it is 0.5.
        double simpson = 1.0 - proportions.Sum(p => (double)p * p);
        // Evenness is H divided by its maximum, ln(richness), which gives 1.0 for the two-halves
        // example. A single category would make that maximum zero, so evenness is defined as 1 in
        // that case.
        double evenness = richness > 1 ? shannon / Math.Log(richness) : 1.0;

        return new ViewDiversityMetrics
        {
            ShannonIndex = (float)shannon,
            SimpsonIndex = (float)Math.Max(0, simpson),
            Evenness = (float)(evenness < 0 ? 0 : evenness > 1 ? 1 : evenness),
            Richness = richness,
        };
    }

    // ── Depth distribution ─────────────────────────────────────────────────

    private static ViewDepthMetrics ComputeDepth(
        List<TargetVisibility> targets,
        Dictionary<string, ViewTargetTag> tagLookup,
        double unitsToMeters)
    {
        var depthValues = new List<float>();

        foreach (var target in targets)
        {
            if (target.VisibilityPercentage <= 0f) continue;
            if (!tagLookup.TryGetValue(target.TargetId, out var tag)) continue;

            // Depth comes from the tag's Distance converted to metres, not from the ray cast. Each
            // visible target counts once regardless of its visibility share.
            float depth = tag.Distance * (float)unitsToMeters;
            depthValues.Add(depth);
        }

        if (depthValues.Count == 0) return new ViewDepthMetrics();

        // Sorting lets min, max and median be read by index.
        depthValues.Sort();

        // Median takes index Count/2, the upper middle for even counts. Sorted depths 2, 5, 10 and
        // 20 give median 10, mean 9.25 and FractionBeyond7_5m 0.5, since only values strictly
        // above 7.5 count.
        return new ViewDepthMetrics
        {
            MinDepth = depthValues[0],
            MaxDepth = depthValues[^1],
            MeanDepth = depthValues.Average(),
            MedianDepth = depthValues[depthValues.Count / 2],
            FractionBeyond7_5m = (float)depthValues.Count(d => d > 7.5f) / depthValues.Count
        };
    }

    // ── LEED quality assessment ────────────────────────────────────────────

    private static LEEDViewQuality ComputeLEED(ViewContentComposition comp, ViewDepthMetrics depth)
    {
        // Type 1 needs at least two categories with any visibility at all.
        var leed = new LEEDViewQuality
        {
            HasType1SightLineDiversity = comp.LayerCount >= 2
        };

        // Type 2 counts three signals and needs any two of them: vegetation or sky over 1%,
        // infrastructure over 1%, and more than 10% of visible targets beyond 7.5 m.
        bool hasContent = comp.GreenViewIndex > 0.01f || comp.SkyFraction > 0.01f;
        bool hasInfrastructure = comp.InfrastructureFraction > 0.01f;

        bool hasUnobstructedDepth = depth.FractionBeyond7_5m > 0.1f;

        int typeCount = 0;
        if (hasContent) typeCount++;
        if (hasInfrastructure) typeCount++;
        if (hasUnobstructedDepth) typeCount++;

        leed.HasType2ViewContent = typeCount >= 2;
        // Type 3 uses the mean rather than the fraction, so the two can disagree: nine targets at
        // 1 m and one at 100 m give a mean of 10.9 m, so Type 3 passes, but a fraction of 0.1,
        // which is not above 0.1.
        leed.HasType3Unobstructed = depth.MeanDepth >= 7.5f;

        return leed;
    }

    // ── Composite score (0-100) ────────────────────────────────────────────

    private static float ComputeCompositeScore(ViewQualityResult q)
    {
        float score = 0f;

        // Weights sum to 100: diversity 25, vegetation 20, sky 15, depth 15, tier 15 and LEED 10.
        // Shannon is divided by 1.79 ≈ ln 6, the value for six equal shares, which is the most the
        // six-category composition allows.
        float diversityScore = Math.Min(q.Diversity.ShannonIndex / 1.79f, 1.0f);
        score += diversityScore * 25f;

        // Vegetation earns full marks at a 40% share and sky at 30%; larger shares are capped.
        float greenScore = Math.Min(q.Content.GreenViewIndex / 0.4f, 1.0f);
        score += greenScore * 20f;

        float skyScore = Math.Min(q.Content.SkyFraction / 0.30f, 1.0f);
        score += skyScore * 15f;

        if (q.Depth.MeanDepth > 0f)
        {
            // Depth is scored on a log scale that reaches 1 at a mean of 500 m. A mean of 7.5 m
            // gives ln 8.5 / ln 501 ≈ 0.34, about 5.2 points.
            float logNormalized = (float)(Math.Log(1f + q.Depth.MeanDepth) / Math.Log(501.0));
            score += Math.Min(logNormalized, 1.0f) * 15f;
        }

        float tierScore = q.EN17037Tier switch
        {
            EN17037Tier.High => 1.0f,
            EN17037Tier.Medium => 0.75f,
            EN17037Tier.Minimum => 0.50f,
            _ => 0f
        };
        score += tierScore * 15f;

        // TypeCount runs from 0 to 3, so meeting all three LEED types gives the full 10 points.
        float leedScore = q.LEED.TypeCount / 3.0f;
        score += leedScore * 10f;

        // The final clamp keeps the score within 0–100.
        return Math.Min(Math.Max(score, 0f), 100f);
    }

    /// <summary>
    /// Resolves a content category from an engine type string.
    /// Maps engine types to the viewscape spectral model.
    /// </summary>
    public static ViewContentCategory ResolveCategory(string? mironoType, string? mironoSubtype = null)
    {
        // Matching is case-insensitive; a null type becomes empty and falls through to the default
        // arm.
        var type = mironoType?.ToLowerInvariant() ?? "";
        var subtype = mironoSubtype?.ToLowerInvariant() ?? "";

        // Unrecognised types map to Building. The subtype only changes the result for ground,
        // where road turns it into Infrastructure; building and buildingfacade give Building
        // whatever the subtype.
        return type switch
        {
            "tree" or "treecanopy" or "vegetation" or "grass" => ViewContentCategory.Vegetation,
            "water" => ViewContentCategory.Water,
            "terrain" => ViewContentCategory.Ground,
            "ground" => subtype == "road" ? ViewContentCategory.Infrastructure : ViewContentCategory.Ground,
            "building" or "buildingfacade" => subtype == "roof" ? ViewContentCategory.Building : ViewContentCategory.Building,
            "roof" => ViewContentCategory.Building,
            "porous" => ViewContentCategory.Vegetation,
            "road" or "rail" or "rails" or "roads" => ViewContentCategory.Infrastructure,
            "glass" or "window" => ViewContentCategory.Building,
            _ => ViewContentCategory.Building
        };
    }
}

/// <summary>
/// LEED view quality classification.
///
/// Type 1 — Sightline diversity (at least two content layers)
/// Type 2 — View content (at least two of: vegetation or sky, infrastructure, unobstructed depth)
/// Type 3 — Unobstructed view (mean depth of at least 7.5m)
/// </summary>
public class LEEDViewQuality
{
    public bool HasType1SightLineDiversity { get; set; }
    public bool HasType2ViewContent { get; set; }
    public bool HasType3Unobstructed { get; set; }

    /// <summary>
    /// A quality view needs Types 2 and 3. Type 1 is not required, though it still adds to
    /// TypeCount.
    /// </summary>
    public bool IsQualityView => HasType2ViewContent && HasType3Unobstructed;
    public int TypeCount =>
        (HasType1SightLineDiversity ? 1 : 0) +
        (HasType2ViewContent ? 1 : 0) +
        (HasType3Unobstructed ? 1 : 0);
}

/// <summary>
/// Per-observer content composition by spectral category.
/// Derived from visibility percentages weighted by ViewTargetTag.
/// </summary>
public class ViewContentComposition
{
    /// <summary>
    /// Each fraction is that category's summed visibility percentage divided by the total across
    /// visible tagged targets; all stay zero when nothing is visible.
    /// </summary>
    public float SkyFraction { get; set; }
    public float GreenViewIndex { get; set; }
    public float BuildingViewFactor { get; set; }
    public float WaterViewIndex { get; set; }
    public float GroundFraction { get; set; }
    public float InfrastructureFraction { get; set; }

    /// <summary>
    /// Number of categories with any positive visibility.
    /// </summary>
    public int LayerCount { get; set; }
}

/// <summary>
/// Shannon diversity, Simpson dominance, and evenness for view content.
/// </summary>
public class ViewDiversityMetrics
{
    /// <summary>
    /// Shannon index using natural logs; with at most six categories it is at most ln 6 ≈ 1.79.
    /// </summary>
    public float ShannonIndex { get; set; }
    public float SimpsonIndex { get; set; }
    /// <summary>
    /// Shannon divided by ln(richness), clamped to 0–1; it is 1 when only one category is present.
    /// </summary>
    public float Evenness { get; set; }
    public int Richness { get; set; }
}

/// <summary>
/// Statistical distribution of visible-target distances.
/// </summary>
public class ViewDepthMetrics
{
    public float MinDepth { get; set; }
    public float MaxDepth { get; set; }
    public float MeanDepth { get; set; }
    public float MedianDepth { get; set; }
    /// <summary>
    /// Share of visible tagged targets strictly farther than 7.5 m, counted by targets rather than
    /// weighted by visibility.
    /// </summary>
    public float FractionBeyond7_5m { get; set; }
}

/// <summary>
/// Complete view quality analysis for a single observer position.
/// </summary>
public class ViewQualityResult
{
    public string ObserverId { get; set; } = "";
    public LEEDViewQuality LEED { get; set; } = new();
    public ViewContentComposition Content { get; set; } = new();
    public ViewDiversityMetrics Diversity { get; set; } = new();
    public ViewDepthMetrics Depth { get; set; } = new();
    public EN17037Tier EN17037Tier { get; set; }
    /// <summary>
    /// Analyze does not assign this, so it stays null in the results Analyze returns.
    /// </summary>
    public float? SkyViewFactor { get; set; }
    /// <summary>
    /// Score from 0 to 100 computed by ComputeCompositeScore; it is zero when Analyze returns
    /// early.
    /// </summary>
    public float CompositeScore { get; set; }
}
