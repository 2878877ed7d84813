namespace Normero.Features.Semantic.Clustering;

/// <summary>
/// Clustering pipeline selected by ClusterConfig.Algorithm.
/// </summary>
public enum ClusteringAlgorithm
{
    /// <summary>
    /// RANSAC plane detection, DBSCAN base clustering, CRF refinement.
    /// </summary>
    RansacDbscanCrf,
    Dbscan,
    Rule,
    RuleBasedEngine
}
