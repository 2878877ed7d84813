using System.Collections.Generic;

namespace Normero.Features.Semantic.Core
{
    /// <summary>
    /// A preset of the registry: its identity within a category and sub-category, the geometry it
    /// applies to and the parameters it carries.
    /// </summary>
    public class PresetDefinition
    {
        public string Id { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string SubCategory { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public List<ParameterDefinition> Parameters { get; set; } = new();
        /// <summary>
        /// An empty list means the preset names no geometry restriction.
        /// </summary>
        public List<MironoGeometryKind> ApplicableGeometryTypes { get; set; } = new();
        public bool RequireClosed { get; set; }
        public bool RequirePlanar { get; set; }
    }
}
