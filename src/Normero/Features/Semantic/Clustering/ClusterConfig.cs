namespace Normero.Features.Semantic.Clustering;

/// <summary>
/// Settings of the clustering pipeline. Distances are in model units (meters for the defaults).
/// </summary>
public class ClusterConfig
{
    public ClusteringAlgorithm Algorithm { get; set; } = ClusteringAlgorithm.RansacDbscanCrf;

    // DBSCAN
    public double DbscanEpsilon { get; set; } = 5.0;
    public int DbscanMinPoints { get; set; } = 3;
    public bool AutoTuneEpsilon { get; set; } = false;
    public bool AutoTuneMinPoints { get; set; } = false;

    // RANSAC plane detection
    public int RansacIterations { get; set; } = 100;
    public int RansacMinPoints { get; set; } = 3;
    public double RansacDistanceThreshold { get; set; } = 0.1;

    // Height separation into floor levels
    public bool UseHeightSeparation { get; set; } = true;
    public double HeightBinSize { get; set; } = 3.0;
    public bool AutoTuneHeightBins { get; set; } = false;

    // CRF refinement
    public double CrfSemanticWeight { get; set; } = 0.5;
    public double CrfSpatialWeight { get; set; } = 0.5;
    public bool CrfRescueNoisePoints { get; set; } = true;
    public double CrfNoiseRescueRadiusMultiplier { get; set; } = 2.0;
    public double CrfNoiseRescueMinScore { get; set; } = 0.3;

    // Rule-based engine
    public double RuleBasedSearchRadius { get; set; } = 10.0;
    public double RuleBasedAffinityThreshold { get; set; } = 0.5;

    /// <summary>
    /// Weights of the semantic similarity terms. Null keeps the defaults of SemanticSimilarity.
    /// </summary>
    public double? SimilarityWeightLayer { get; set; }
    public double? SimilarityWeightMaterial { get; set; }
    public double? SimilarityWeightObjectType { get; set; }
    public double? SimilarityWeightHeight { get; set; }
    public double? SimilarityWeightUserStrings { get; set; }
}
