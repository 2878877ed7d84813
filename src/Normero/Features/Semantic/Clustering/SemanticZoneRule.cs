/*
 * Groups objects that carry the same non-empty preset id, which is read from the first user-string
 * key holding parsable JSON. Affinity is simply 1 for a match and 0 otherwise.
 */
using System.Text.Json;
using Normero.Features.Semantic.Core;

namespace Normero.Features.Semantic.Clustering
{
    public class SemanticZoneRule : IClusteringRule
    {
        public string Name => "SemanticZone";

        public bool ShouldCluster(SceneObjectRecord obj1, SceneObjectRecord obj2)
        {
            var presetId1 = GetPresetId(obj1);
            var presetId2 = GetPresetId(obj2);
            
            // The emptiness check keeps two objects that both lack a preset id (null equals null)
            // from being grouped.
            return presetId1 == presetId2 && !string.IsNullOrEmpty(presetId1);
        }

        public double CalculateAffinity(SceneObjectRecord obj1, SceneObjectRecord obj2)
        {
            if (!ShouldCluster(obj1, obj2))
                return 0.0;
                
            return 1.0;
        }

        private string? GetPresetId(SceneObjectRecord obj)
        {
            // Keys are checked in this order. The first key whose text deserializes decides the
            // result.
            var keys = new[] { "normero:urban:2d", "normero:urban", "normero:semantics" };
            
            foreach (var key in keys)
            {
                if (obj.UserStrings.TryGetValue(key, out var json) && !string.IsNullOrEmpty(json))
                {
                    try 
                    {
                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        var parsed = JsonSerializer.Deserialize<PresetData>(json, options);
                        // Returns even when PresetId is null. For example, if "normero:urban:2d"
                        // parses but has no id, "normero:urban" is never read.
                        return parsed?.PresetId;
                    } 
                    catch { continue; }
                }
            }
            return null;
        }
    }
}
