using Normero.Features.Semantic.Core;

namespace Normero.Features.Semantic.Clustering;

/// <summary>
/// Algoritmo que agrupa objetos de escena en clusters
/// </summary>
public interface IClusteringAlgorithm
{
    /// <summary>
    /// Asigna a cada objeto el índice del cluster al que pertenece
    /// </summary>
    Dictionary<Guid, int> Cluster(Dictionary<Guid, SceneObjectRecord> objects, ClusterConfig config);
}

/// <summary>
/// Regla para determinar si dos objetos deberían ser clusterizados
/// </summary>
public interface IClusteringRule
{
    /// <summary>
    /// Nombre de la regla para debugging
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Determina si dos objetos cumplen las condiciones de clusterización
    /// </summary>
    bool ShouldCluster(SceneObjectRecord obj1, SceneObjectRecord obj2);

    /// <summary>
    /// Calcula la "afinidad" entre dos objetos (0-1, donde 1 es máxima afinidad)
    /// </summary>
    double CalculateAffinity(SceneObjectRecord obj1, SceneObjectRecord obj2);
}
