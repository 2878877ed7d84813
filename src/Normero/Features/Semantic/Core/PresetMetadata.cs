using System.Text.Json.Serialization;
using Normero.Features.Systems.Core;

namespace Normero.Features.Semantic.Core
{
    /// <summary>
    /// Metadata stored with a preset document: who generated it, when it was created and last
    /// updated, and which preset it was inherited from.
    /// </summary>
    public class PresetMetadata
    {
        [JsonPropertyName("generated_by")]
        public SystemProvenance? GeneratedBy { get; set; }

        [JsonPropertyName("created_at")]
        public string? CreatedAt { get; set; }

        [JsonPropertyName("updated_at")]
        public string? UpdatedAt { get; set; }

        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("inherited_from")]
        public string? InheritedFrom { get; set; }
    }
}
