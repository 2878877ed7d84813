/*
 * Progress counts with a derived percentage, which is 0 whenever TotalCount is zero.
 */
namespace Normero.Features.Urban.Services;
public record BlockGenerationProgress
{
    public int ProcessedCount { get; init; }
    public int TotalCount { get; init; }
    public double Percentage => TotalCount > 0 ? (double)ProcessedCount / TotalCount * 100 : 0;
}
