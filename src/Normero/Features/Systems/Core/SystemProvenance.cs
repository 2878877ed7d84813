using System;
using System.Collections.Generic;

namespace Normero.Features.Systems.Core
{
    /// <summary>
    /// Provenance for a system analysis result, preserving the logic version and sources used.
    /// </summary>
    public class SystemProvenance
    {
        /// <summary>
        /// Only Version has a non-empty default; every other string starts empty, so an unset
        /// provenance is recognisable by an empty System or ComputedAt.
        /// </summary>
        public string System { get; set; } = string.Empty;
        public string Version { get; set; } = "1.0";
        public Dictionary<string, object> Sources { get; set; } = new();
        public string ComputedAt { get; set; } = string.Empty;
        public string GeometryHash { get; set; } = string.Empty;
        public Dictionary<string, object> SourceParams { get; set; } = new();
    }
}
