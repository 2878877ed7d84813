using Normero.Features.Semantic.Core;
using Normero.Core.Domain.Models;

namespace Normero.Core.Domain.Interfaces;

/// <summary>
/// Servicio que gestiona el estado del documento Rhino y mantiene sincronizados
/// los datos semánticos con las geometrías.
/// </summary>
public interface IDocumentStateService
{
    /// <summary>
    /// Se dispara cuando se aplican datos semánticos a un objeto.
    /// Permite que los sistemas visuales se auto-actualicen.
    /// </summary>
    event EventHandler<Domain.Events.SemanticObjectChangedEventArgs> SemanticObjectChanged;

    /// <summary>
    /// Se dispara cuando se elimina un objeto con datos semánticos.
    /// </summary>
    event EventHandler<Domain.Events.SemanticObjectDeletedEventArgs> SemanticObjectDeleted;

    /// <summary>
    /// Se dispara cuando se bakea geometria con semanticas en un solo evento.
    /// Reemplaza la emision individual de SemanticObjectChanged durante el baking.
    /// </summary>
    event EventHandler<Domain.Events.SemanticObjectBakedEventArgs> SemanticObjectBaked;

    /// <summary>
    /// Se dispara despues de un BakeGeometryBatchAsync completado, con el lote completo.
    /// Suscriptores reciben ObjectIds + Envelope + variante para procesamiento bulk.
    /// </summary>
    event EventHandler<Domain.Events.SemanticObjectsBatchChangedEventArgs> SemanticObjectsBatchChanged;

    #region Baking Operations

    /// <summary>
    /// Bakea geometría al documento con sus semánticas asociadas (versión síncrona).
    /// </summary>
    List<Guid> BakeGeometryWithSemantics(IEnumerable<GeometryWithSemantics> items);

    /// <summary>
    /// Bakea geometría al documento con sus semánticas asociadas de forma asíncrona.
    /// </summary>
    Task<List<Guid>> BakeGeometryWithSemanticsAsync(IEnumerable<GeometryWithSemantics> items);

    /// <summary>
    /// Bakea un lote de geometria usando el pipeline bulk (sin CommitAsync por item).
    /// Usar cuando se bakean cientos de objetos de una vez (ej: injection de meshes clonados).
    /// </summary>
    Task<List<Guid>> BakeGeometryBatchAsync(IEnumerable<GeometryWithSemantics> items);

    /// <summary>
    /// Habilita baking masivo: el documento batchea commits en vez de refrescar por cada objeto.
    /// Llamar explícitamente cuando se hagan muchos bakes seguidos (ej: ResultsGrid bake all).
    /// </summary>
    IDisposable BeginBulkWrite();

    #endregion

    #region Semantic Data Management

    /// <summary>
    /// Aplica datos semánticos a un objeto y dispara el evento de actualización
    /// </summary>
    Task UpdateSemanticDataAsync(Guid objectId, PresetData semantics);

    /// <summary>
    /// Elimina un objeto semántico del documento
    /// </summary>
    Task DeleteSemanticObjectAsync(Guid objectId);

    /// <summary>
    /// Verifica si un objeto tiene datos semánticos
    /// </summary>
    bool HasSemantics(Guid objectId);

    /// <summary>
    /// Obtiene los datos semánticos de un objeto
    /// </summary>
    PresetData GetSemantics(Guid objectId, string category, string subCategory);

    /// <summary>
    /// Obtiene todos los objetos semánticos con una categoría y preset específicos
    /// </summary>
    IEnumerable<Guid> GetSemanticObjects(string category, string subCategory, string presetId);

    #endregion

    #region Observation Control

    /// <summary>
    /// Habilita la observación de cambios en el documento
    /// </summary>
    void Enable();

    /// <summary>
    /// Deshabilita la observación de cambios en el documento.
    /// Útil para operaciones masivas donde no queremos eventos.
    /// </summary>
    void Disable();

    /// <summary>
    /// Indica si la observación está habilitada.
    /// </summary>
    bool IsEnabled { get; }

    #endregion
}
