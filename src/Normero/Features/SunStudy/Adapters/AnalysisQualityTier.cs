/*
 * Ranks analysis quality tiers with explicit integer values from zero to three.
 */
namespace Normero.Features.SunStudy.Adapters;

public enum AnalysisQualityTier
{
    Preview = 0,
    Standard = 1,
    Accurate = 2,
    FastRepeated = 3
}
