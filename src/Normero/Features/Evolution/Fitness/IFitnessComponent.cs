/*
 * Declares a cost rating and a fitness-component contract that asynchronously scores a batch of
 * metric dictionaries into a double array, with cancellation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Normero.Features.Evolution.Fitness;

public enum FitnessCost { Cheap, Moderate, Expensive }

public interface IFitnessComponent
{
    string Name { get; }
    FitnessCost Cost { get; }
    Task<double[]> EvaluateBatchAsync(
        IReadOnlyList<Dictionary<string,object>> plotMetrics,
        System.Threading.CancellationToken ct = default);
}
