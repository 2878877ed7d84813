/*
 * Plain container for document-wide semantic counts: total objects, objects with each kind of key,
 * and a per-type tally.
 */
using System.Collections.Generic;

namespace Normero.Features.Semantic.Services
{
    /// <summary>
    /// Estadísticas de semántica en el documento
    /// </summary>
    public class SemanticDataStatistics
    {
        public int TotalObjects { get; set; }
        public int ObjectsWithMironoKeys { get; set; }
        public int ObjectsWithCoreKeys { get; set; }
        public Dictionary<string, int> ObjectsByType { get; set; } = new();
    }
}
