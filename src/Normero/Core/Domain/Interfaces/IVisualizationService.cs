using Normero.Core.Domain.Models;

namespace Normero.Core.Domain.Interfaces;

/// <summary>
/// Interface logique du capteur thermique
/// Contient uniquement les étapes du processus, sans implémentation technique
/// </summary>
public interface IVisualizationService
{
    /// <summary>
    /// Enregistre un provider de visualisation pour un conduit
    /// </summary>
    void RegisterProvider(IConduitProvider provider);

    /// <summary>
    /// Désenregistre le provider d'un conduit
    /// </summary>
    void UnregisterProvider(string conduitId);

    /// <summary>
    /// Obtient le provider enregistré pour un conduit
    /// </summary>
    IConduitProvider? GetProvider(string conduitId);

    /// <summary>
    /// Rafraîchit la visualisation pour un conduit spécifique
    /// </summary>
    Task RefreshConduitAsync(string conduitId, IEnumerable<Guid>? objectIds = null);

    /// <summary>
    /// Rafraîchit la visualisation pour tous les conduits
    /// </summary>
    Task RefreshAllConduitsAsync();

    /// <summary>
    /// Efface la visualisation d'un conduit spécifique
    /// </summary>
    void ClearConduit(string conduitId);

    /// <summary>
    /// Efface la visualisation de tous les conduits
    /// </summary>
    void ClearAllConduits();

    /// <summary>
    /// Active le capteur thermique
    /// </summary>
    void Enable();

    /// <summary>
    /// Désactive le capteur thermique
    /// </summary>
    void Disable();

    /// <summary>
    /// Indique si le capteur thermique est actif
    /// </summary>
    bool IsEnabled { get; }
}
