using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Normero.Features.Semantic.Handlers
{
    /// <summary>
    /// Request DTO for semantic key operations
    /// </summary>
    public class SemanticKeyBaseRequest
    {
        /// <summary>
        /// Every typed request inherits all of these fields, and each one is optional except
        /// Operation, which defaults to an empty string. Each handler reads only the subset it
        /// needs, so unused fields are simply ignored.
        /// </summary>
        public string Operation { get; set; } = "";
        public List<string>? ObjectIds { get; set; }
        public Dictionary<string, string>? KeyValues { get; set; }
        public List<string>? KeysToRemove { get; set; }
        public string? Category { get; set; }
        public string? Key { get; set; }
        public string? Value { get; set; }
        /// <summary>
        /// This is nullable so that a missing value can be told apart from an explicit false.
        /// </summary>
        public bool? ExactMatch { get; set; }
    }

    /// <summary>
    /// Response DTO for semantic key operations
    /// </summary>
    public class SemanticKeyBaseResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// Request to get all semantic data
    /// </summary>
    public class GetAllKeysRequest : SemanticKeyBaseRequest
    {
    }

    /// <summary>
    /// Response with all semantic data
    /// </summary>
    public class GetAllKeysResponse : SemanticKeyBaseResponse
    {
        public Dictionary<string, string>? SemanticData { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Request to set semantic keys
    /// </summary>
    public class SetKeysRequest : SemanticKeyBaseRequest
    {
    }

    /// <summary>
    /// Response for set keys operation
    /// </summary>
    public class SetKeysResponse : SemanticKeyBaseResponse
    {
        public int UpdatedObjects { get; set; }
        public string[]? UpdatedKeys { get; set; }
    }

    /// <summary>
    /// Request to remove semantic keys
    /// </summary>
    public class RemoveKeysRequest : SemanticKeyBaseRequest
    {
    }

    /// <summary>
    /// Response for remove keys operation
    /// </summary>
    public class RemoveKeysResponse : SemanticKeyBaseResponse
    {
        public int AffectedObjects { get; set; }
        public string[]? RemovedKeys { get; set; }
    }

    /// <summary>
    /// Request to initialize core keys
    /// </summary>
    public class InitializeCoreKeysRequest : SemanticKeyBaseRequest
    {
    }

    /// <summary>
    /// Response for initialize core keys
    /// </summary>
    public class InitializeCoreKeysResponse : SemanticKeyBaseResponse
    {
        public int InitializedObjects { get; set; }
        public int FailedObjects { get; set; }
        public int TotalObjects { get; set; }
    }

    /// <summary>
    /// Request to initialize all objects in bulk
    /// </summary>
    public class BulkInitializeRequest : SemanticKeyBaseRequest
    {
    }

    /// <summary>
    /// Response for bulk initialize operation
    /// </summary>
    public class BulkInitializeResponse : SemanticKeyBaseResponse
    {
        public int InitializedObjects { get; set; }
        public int SkippedObjects { get; set; }
        public int ErrorObjects { get; set; }
    }

    /// <summary>
    /// Request to get schema information
    /// </summary>
    public class GetSchemaRequest : SemanticKeyBaseRequest
    {
    }

    /// <summary>
    /// Response with schema information
    /// </summary>
    public class GetSchemaResponse : SemanticKeyBaseResponse
    {
        public SchemaInfo? Schema { get; set; }
        
        public class SchemaInfo
        {
            /// <summary>
            /// All the schema arrays and dictionaries start empty, so a partially filled schema
            /// serialises without nulls.
            /// </summary>
            public string[] CoreKeys { get; set; } = new string[0];
            public string[] CategoryKeys { get; set; } = new string[0];
            public Dictionary<string, string> DefaultKeys { get; set; } = new Dictionary<string, string>();
            public string[] ComputedKeys { get; set; } = new string[0];
            public string[] EditableKeys { get; set; } = new string[0];
            public Dictionary<string, string> KeyDisplayNames { get; set; } = new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Request to get statistics
    /// </summary>
    public class GetStatisticsRequest : SemanticKeyBaseRequest
    {
    }

    /// <summary>
    /// Response with statistics
    /// </summary>
    public class GetStatisticsResponse : SemanticKeyBaseResponse
    {
        public StatisticsInfo? Statistics { get; set; }
        
        public class StatisticsInfo
        {
            public int TotalObjects { get; set; }
            public int ObjectsWithMironoKeys { get; set; }
            public int ObjectsWithCoreKeys { get; set; }
            /// <summary>
            /// Coverage is supplied by the handler, and its scale (fraction or percent) is not
            /// fixed here.
            /// </summary>
            public double Coverage { get; set; }
            public Dictionary<string, int> ObjectsByType { get; set; } = new Dictionary<string, int>();
        }
    }

    /// <summary>
    /// Request to get selected object IDs
    /// </summary>
    public class GetSelectedObjectIdsRequest : SemanticKeyBaseRequest
    {
    }

    /// <summary>
    /// Response with selected object IDs
    /// </summary>
    public class GetSelectedObjectIdsResponse : SemanticKeyBaseResponse
    {
        /// <summary>
        /// This is initialised to an empty list, so an empty selection serialises as [] rather than
        /// null.
        /// </summary>
        public List<string> ObjectIds { get; set; } = new List<string>();
        /// <summary>
        /// Count is set separately from ObjectIds and is not derived from it, so the sender has to
        /// keep the two consistent.
        /// </summary>
        public int Count { get; set; }
    }

    /// <summary>
    /// Request to delete semantic keys
    /// </summary>
    public class DeleteKeysRequest : SemanticKeyBaseRequest
    {
    }

    /// <summary>
    /// Response for delete keys operation
    /// </summary>
    public class DeleteKeysResponse : SemanticKeyBaseResponse
    {
        public int AffectedObjects { get; set; }
        public string[]? DeletedKeys { get; set; }
    }

    /// <summary>
    /// Request to export semantic data
    /// </summary>
    public class ExportSemanticDataRequest : SemanticKeyBaseRequest
    {
    }

    /// <summary>
    /// Response for export semantic data operation
    /// </summary>
    public class ExportSemanticDataResponse : SemanticKeyBaseResponse
    {
        /// <summary>
        /// The export is returned as a single JSON string, matching the JsonData field that
        /// ImportSemanticDataRequest accepts.
        /// </summary>
        public string? JsonData { get; set; }
        public int ExportedObjects { get; set; }
    }

    /// <summary>
    /// Request to import semantic data
    /// </summary>
    public class ImportSemanticDataRequest : SemanticKeyBaseRequest
    {
        /// <summary>
        /// The payload travels as a raw JSON string and is parsed by the handler, not by the
        /// message deserializer.
        /// </summary>
        public string? JsonData { get; set; }
        /// <summary>
        /// Defaults to false, so an import leaves existing data alone unless the caller opts in.
        /// </summary>
        public bool OverwriteExisting { get; set; } = false;
    }

    /// <summary>
    /// Response for import semantic data operation
    /// </summary>
    public class ImportSemanticDataResponse : SemanticKeyBaseResponse
    {
        public int ImportedObjects { get; set; }
        public int SkippedObjects { get; set; }
        public int ErrorObjects { get; set; }
    }

    /// <summary>
    /// Request to update computed attributes
    /// </summary>
    public class UpdateComputedAttributesRequest : SemanticKeyBaseRequest
    {
    }

    /// <summary>
    /// Response for update computed attributes operation
    /// </summary>
    public class UpdateComputedAttributesResponse : SemanticKeyBaseResponse
    {
        public int UpdatedObjects { get; set; }
        public int FailedObjects { get; set; }
        public string[]? UpdatedKeys { get; set; }
    }

    /// <summary>
    /// Request to get preset registry
    /// </summary>
    public class GetPresetRegistryRequest : SemanticKeyBaseRequest
    {
    }

    /// <summary>
    /// Response for get preset registry operation
    /// </summary>
    public class GetPresetRegistryResponse : SemanticKeyBaseResponse
    {
        /// <summary>
        /// The registry is returned as a pre-serialised JSON string, and the receiver parses it.
        /// </summary>
        public string? RegistryJson { get; set; }
    }

    /// <summary>
    /// Request to apply a preset to selected objects
    /// </summary>
    public class ApplyPresetRequest : SemanticKeyBaseRequest
    {
        /// <summary>
        /// Preset category: "crear_objeto", "transform", "bim2tc"
        /// </summary>
        public string? PresetId { get; set; }
        
        /// <summary>
        /// For crear_objeto: "building", "plot", "block", "grid", "labels"
        /// </summary>
        public string? Category { get; set; }
        
        /// <summary>
        /// For sub-presets: "shape", "image", "material", "connectivity"
        /// </summary>
        public string? SubCategory { get; set; }
        
        /// <summary>
        /// Parameters to override in the preset (e.g., { distancia: 15, azimut: 45 })
        /// </summary>
        public Dictionary<string, JsonElement>? Parameters { get; set; }
    }

    /// <summary>
    /// Response for apply preset operation
    /// </summary>
    public class ApplyPresetResponse : SemanticKeyBaseResponse
    {
        public int AppliedCount { get; set; }
        public Dictionary<string, string>? SemanticData { get; set; }
    }

    /// <summary>
    /// Request to get full preset data for objects (used by GUI)
    /// </summary>
    public class GetPresetDataRequest : SemanticKeyBaseRequest
    {
        /// <summary>
        /// Single object ID (for interactive selection from layer colors)
        /// </summary>
        public string? ObjectId { get; set; }
        
        /// <summary>
        /// For sub-presets: "shape", "image", "material", "connectivity"
        /// </summary>
        public string? SubCategory { get; set; }
    }

    /// <summary>
    /// Response with preset data for GUI
    /// </summary>
    public class GetPresetDataResponse : SemanticKeyBaseResponse
    {
        /// <summary>
        /// Dictionary: objectId -> preset data (stored as object to preserve JSON structure)
        /// </summary>
        public Dictionary<string, object>? PresetDataByObject { get; set; }
        
        /// <summary>
        /// Single preset data as JSON string (deserialized on GUI side)
        /// When using StandardJsonSerializer, nested Dictionary structures are converted to strings,
        /// so we send it as a JSON string and let GUI deserialize it
        /// </summary>
        public string? PresetDataJson { get; set; }
    }

    /// <summary>
    /// Request to update preset parameters
    /// </summary>
    public class UpdatePresetParamsRequest : SemanticKeyBaseRequest
    {
        public string? PresetId { get; set; }
        public string? SubCategory { get; set; }
        /// <summary>
        /// These values stay as JsonElement so that numbers, strings and nested objects keep their
        /// JSON kind until a handler converts them.
        /// </summary>
        public Dictionary<string, JsonElement>? Parameters { get; set; }
    }

    /// <summary>
    /// Response for update preset params operation
    /// </summary>
    public class UpdatePresetParamsResponse : SemanticKeyBaseResponse
    {
        public int UpdatedCount { get; set; }
        public Dictionary<string, string>? SemanticData { get; set; }
    }

    /// <summary>
    /// Request to remove preset
    /// </summary>
    public class RemovePresetRequest : SemanticKeyBaseRequest
    {
        /// <summary>
        /// This redeclares Category from the base request. Serialisation and code typed as
        /// RemovePresetRequest use this property, while code typed as the base class reads the
        /// inherited one.
        /// </summary>
        public string? Category { get; set; }
        public string? SubCategory { get; set; }
    }

    /// <summary>
    /// Response for remove preset operation
    /// </summary>
    public class RemovePresetResponse : SemanticKeyBaseResponse
    {
        public int RemovedCount { get; set; }
        public Dictionary<string, string>? SemanticData { get; set; }
    }

    /// <summary>
    /// Request to select objects by preset
    /// </summary>
    public class SelectObjectsByPresetRequest : SemanticKeyBaseRequest
    {
        /// <summary>
        /// Selection matches on the preset fields given here; the handler decides which of them are
        /// required.
        /// </summary>
        public string? PresetId { get; set; }
        public string? Category { get; set; }
        public string? SubCategory { get; set; }
    }

    /// <summary>
    /// Response for select objects by preset
    /// </summary>
    public class SelectObjectsByPresetResponse : SemanticKeyBaseResponse
    {
        public int SelectedCount { get; set; }
        public List<string>? ObjectIds { get; set; }
    }

    /// <summary>
    /// Request to count plot edges
    /// </summary>
    public class GetPlotEdgeCountRequest : SemanticKeyBaseRequest
    {
    }

    /// <summary>
    /// Response for plot edge count
    /// </summary>
    public class GetPlotEdgeCountResponse : SemanticKeyBaseResponse
    {
        public List<PlotEdgeCountResult>? Results { get; set; }
    }

    public class PlotEdgeCountResult
    {
        /// <summary>
        /// Defaults to an empty string, so every result carries a non-null identifier.
        /// </summary>
        public string ObjectId { get; set; } = "";
        public int SegmentCount { get; set; }
    }

    /// <summary>
    /// Request to get curve length
    /// </summary>
    public class GetCurveLengthRequest : SemanticKeyBaseRequest
    {
    }

    /// <summary>
    /// Response for curve length
    /// </summary>
    public class GetCurveLengthResponse : SemanticKeyBaseResponse
    {
        public List<CurveLengthResult>? Results { get; set; }
    }

    public class CurveLengthResult
    {
        /// <summary>
        /// Defaults to an empty string, so every result carries a non-null identifier.
        /// </summary>
        public string ObjectId { get; set; } = "";
        public double Length { get; set; }
    }

    /// <summary>
    /// Request to transform preset
    /// </summary>
    public class TransformPresetRequest : SemanticKeyBaseRequest
    {
        /// <summary>
        /// This names the sub-category to convert the existing preset into. The source sub-category
        /// comes from what is already stored on the objects.
        /// </summary>
        public string? TargetSubCategory { get; set; }
    }

    /// <summary>
    /// Response for transform preset
    /// </summary>
    public class TransformPresetResponse : SemanticKeyBaseResponse
    {
        public int TransformedCount { get; set; }
        public Dictionary<string, string>? SemanticData { get; set; }
    }

    /// <summary>
    /// Request to migrate material refs (from index to UUID)
    /// </summary>
    public class MigrateMaterialRefsRequest : SemanticKeyBaseRequest
    {
    }

    /// <summary>
    /// Response for migrate material refs
    /// </summary>
    public class MigrateMaterialRefsResponse : SemanticKeyBaseResponse
    {
        /// <summary>
        /// Counts the objects whose material references were rewritten.
        /// </summary>
        public int MigratedCount { get; set; }
    }

    /// <summary>
    /// Request to get semantic presets
    /// </summary>
    public class GetSemanticPresetsRequest
    {
    }

    /// <summary>
    /// Response for get semantic presets
    /// </summary>
    public class GetSemanticPresetsResponse
    {
        /// <summary>
        /// This response does not derive from SemanticKeyBaseResponse, so it has no Message field;
        /// only Success and Error report the outcome.
        /// </summary>
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? PresetsJson { get; set; }
    }

    /// <summary>
    /// Request to save semantic presets
    /// </summary>
    public class SaveSemanticPresetsRequest
    {
        /// <summary>
        /// This defaults to an empty string, not null, so handlers always receive a non-null value
        /// even when the field is absent from the payload.
        /// </summary>
        public string PresetsJson { get; set; } = string.Empty;
    }

    /// <summary>
    /// Response for save semantic presets
    /// </summary>
    public class SaveSemanticPresetsResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Request to save semantic data
    /// </summary>
    public class SaveSemanticDataRequest
    {
        /// <summary>
        /// This defaults to an empty dictionary, so a request without SemanticData yields zero
        /// entries rather than null.
        /// </summary>
        public Dictionary<string, string> SemanticData { get; set; } = new();
    }

    /// <summary>
    /// Response for save semantic data
    /// </summary>
    public class SaveSemanticDataResponse
    {
        /// <summary>
        /// This response stands alone and does not derive from the base response, so it carries no
        /// Message field.
        /// </summary>
        public bool Success { get; set; }
        public string? Error { get; set; }
        public int AppliedCount { get; set; }
    }

    /// <summary>
    /// Request to append core keys to selected objects
    /// Appends only normero_AppearanceID, normero_AppearanceName, and normero_Type
    /// </summary>
    public class AppendCoreKeysRequest
    {
        /// <summary>
        /// Type value for normero_Type key (e.g., "building", "outlet", "sensor", "path")
        /// </summary>
        public string? TypeValue { get; set; }
    }

    /// <summary>
    /// Response for append core keys operation
    /// </summary>
    public class AppendCoreKeysResponse
    {
        /// <summary>
        /// This response stands alone and does not derive from the base response, so it carries no
        /// Message field.
        /// </summary>
        public bool Success { get; set; }
        public string? Error { get; set; }
        public int AppliedCount { get; set; }
    }

    /// <summary>
    /// Request to request semantic update
    /// </summary>
    public class RequestSemanticUpdateRequest
    {
    }

    /// <summary>
    /// Response for request semantic update
    /// </summary>
    public class RequestSemanticUpdateResponse
    {
        /// <summary>
        /// Only Success and Error are reported; there is no payload.
        /// </summary>
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Request to classify geometry (suggest preset)
    /// </summary>
    public class ClassifyGeometryRequest : SemanticKeyBaseRequest
    {
    }

    /// <summary>
    /// Response for classify geometry
    /// </summary>
    public class ClassifyGeometryResponse : SemanticKeyBaseResponse
    {
        public List<GeometryClassificationInfo>? Classifications { get; set; }
        
        public class GeometryClassificationInfo
        {
            /// <summary>
            /// ObjectId and the name fields default to empty strings, while the Recommended fields
            /// stay null when no preset is suggested.
            /// </summary>
            public string ObjectId { get; set; } = "";
            public string ObjectTypeName { get; set; } = "";
            public string GeometryClassName { get; set; } = "";
            public string SemanticClass { get; set; } = "";
            public string? RecommendedPresetId { get; set; }
            public string? RecommendedCategory { get; set; }
            public string? RecommendedSubCategory { get; set; }
            public bool IsClosed { get; set; }
            public bool IsPlanar { get; set; }
            /// <summary>
            /// Defaults to an empty string when no identifier is assigned.
            /// </summary>
            public string HexId { get; set; } = "";
        }
    }

    /// <summary>
    /// Request to change preset on selected objects
    /// </summary>
    public class ChangePresetRequest : SemanticKeyBaseRequest
    {
        /// <summary>
        /// Together with PresetId this selects the replacement preset. Both are optional at this
        /// level.
        /// </summary>
        public string? SubCategory { get; set; }
        public string? PresetId { get; set; }
    }

    /// <summary>
    /// Response for change preset operation
    /// </summary>
    public class ChangePresetResponse : SemanticKeyBaseResponse
    {
        public int AppliedCount { get; set; }
    }

    /// <summary>
    /// Legacy request DTO (kept for backward compatibility)
    /// </summary>
    public class SemanticKeysRequest
    {
        /// <summary>
        /// This older request is flat and carries every operation's fields in one type. Operation
        /// is nullable here, unlike in SemanticKeyBaseRequest.
        /// </summary>
        public string? Operation { get; set; }
        public List<string>? ObjectIds { get; set; }
        public Dictionary<string, string>? KeyValues { get; set; }
        public List<string>? KeysToRemove { get; set; }
        public string? JsonData { get; set; }
        /// <summary>
        /// This is nullable, whereas ImportSemanticDataRequest uses a non-null bool defaulting to
        /// false, so the handler must choose a value for null.
        /// </summary>
        public bool? OverwriteExisting { get; set; }
        // Category key support
        public string? Category { get; set; }
        // Preset support
        public string? SubCategory { get; set; }
        /// <summary>
        /// PresetId, SubCategory and TargetSubCategory mirror the typed preset requests, so one
        /// payload can be routed to any of them.
        /// </summary>
        public string? PresetId { get; set; }
        // Transform preset support
        public string? TargetSubCategory { get; set; }
        // Generic parameters (for GetPlotEdgeCount, GetCurveLength, TransformPreset, etc)
        public Dictionary<string, JsonElement>? Parameters { get; set; }
    }
}
