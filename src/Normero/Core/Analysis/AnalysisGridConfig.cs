/*
 * Holds immutable settings for an analysis grid: a mode, spacing, two resolutions and a ray
 * offset.
 */
namespace Normero.Core.Analysis;

public record AnalysisGridConfig
{
    public GridMode Mode { get; init; }
    public float Spacing { get; init; } = 1.0f;
    public int ResolutionU { get; init; } = 50;
    public int ResolutionV { get; init; } = 50;
    public float RayOffset { get; init; } = 0.05f;
}
