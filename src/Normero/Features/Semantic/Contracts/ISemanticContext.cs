using Normero.Features.Semantic.Core;
using Rhino.Geometry;

namespace Normero.Features.Semantic.Contracts;

/// <summary>
///     Puerto que expone las operaciones del dominio Semantic para la capa Application.
///
///     El adapter Rhino inyecta este servicio como ISemanticContext via DI,
///     lo que permite Application consumir semantica sin depender del DLL concreto.
/// </summary>
public interface ISemanticContext
{
    // === Preset Operations ===
    PresetData GetPresetData(Guid objectId, string category, string subCategory = null);
    /// <summary>
    /// Applies one preset to all the given ids together and returns a single success flag for the
    /// whole set.
    /// </summary>
    bool SetPresetData(IEnumerable<Guid> objectIds, string category, PresetData presetData, string subCategory = null);
    void InvalidatePresetCache(Guid objectId);
    IEnumerable<Guid> FindObjectsByPreset(string category, string presetId, string subCategory = null);

    /// <summary>
    /// The preset index is opt-in. EnablePresetIndex switches it on and RebuildPresetIndex
    /// repopulates it.
    /// </summary>
    bool PresetIndexEnabled { get; }
    void EnablePresetIndex();
    void RebuildPresetIndex();

    // === SceneObject Operations ===
    bool SceneHasBeenIndexed { get; }

    /// <summary>
    ///     True si hay registros de escena. False en primera carga.
    /// </summary>
    bool SceneHasRecords { get; }

    /// <summary>
    ///     Query síncrono filtrando por bbox.
    /// </summary>
    List<SceneObjectRecord> QueryByBoundingBox(BoundingBox bbox);

    /// <summary>
    /// The removal is deferred, so the record may still appear in queries until the deferred work
    /// runs.
    /// </summary>
    void RemoveSceneRecordDeferred(Guid objectId);
}
