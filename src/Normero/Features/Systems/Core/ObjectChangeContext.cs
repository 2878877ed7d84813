using System;

namespace Normero.Features.Systems.Core
{
    /// <summary>
    /// Kind of change the orchestrator reports for a document object.
    /// </summary>
    public enum ChangeType
    {
        Added,
        Deleted,
        Modified,
        Transformed,
        Geometry
    }

    /// <summary>
    /// One changed object handed to a system, with the input preset it matched
    /// ("namespace:contract:presetId"), or null when none was matched (e.g. deleted objects).
    /// </summary>
    public class ObjectChangeContext
    {
        public Guid ObjectId { get; set; }
        public ChangeType Type { get; set; }
        public string? PresetId { get; set; }
    }
}
