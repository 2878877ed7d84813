using System.Collections.Generic;

namespace Normero.Features.Systems.Core
{
    /// <summary>
    /// Snapshot of a system's state: enabled, number of generated objects, whether a run is in
    /// progress, and a copy of its current parameters.
    /// </summary>
    public record SystemStatus(bool Enabled, int GeneratedCount, bool IsProcessing, Dictionary<string, string> Parameters);
}
