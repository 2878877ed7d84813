using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Normero.Features.Semantic.Core
{
    /// <summary>
    /// Representación en memoria de un documento preset
    /// </summary>
    public class PresetData
    {
        [JsonPropertyName("preset_id")]
        public string PresetId { get; set; } = string.Empty;

        [JsonPropertyName("category_id")]
        public string CategoryId { get; set; } = string.Empty;  // e.g. "climate", "cfd", "structure"

        [JsonPropertyName("sub_category")]
        public string? SubCategory { get; set; }                // e.g. "roughness", "layout", "thermal"

        [JsonPropertyName("params")]
        public Dictionary<string, object> Params { get; set; } = new();

        [JsonPropertyName("meta")]
        public PresetMetadata? Meta { get; set; }
    }
}
