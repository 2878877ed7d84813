/*
 * Ranks EN 17037 tiers from None to High as integers 0 to 3.
 */
namespace Normero.Features.ViewAnalysis.Core;

public enum EN17037Tier
{
    None = 0,
    Minimum = 1,
    Medium = 2,
    High = 3
}
