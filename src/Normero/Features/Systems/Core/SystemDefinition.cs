using System.Collections.Generic;

namespace Normero.Features.Systems.Core
{
    /// <summary>
    /// Describes a system: its id, name, the parameters it takes and the input presets whose
    /// changes it is notified of. InputPresets are written "namespace:contract:presetId".
    /// </summary>
    public class SystemDefinition
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public List<SystemParameter> Parameters { get; set; } = new();
        public List<string> InputPresets { get; set; } = new();
    }
}
