/*
 * Compares one numeric parameter, named by ParameterKey, read from JSON preset text stored in an
 * object's user strings. ShouldCluster applies an inclusive absolute-difference cutoff of
 * Threshold. CalculateAffinity ignores Threshold and scores 1 minus the difference. Both return a
 * negative result when either object lacks a readable value.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Normero.Features.Semantic.Core;

namespace Normero.Features.Semantic.Clustering
{
    public class ParameterSimilarityRule : IClusteringRule
    {
        public string ParameterKey { get; set; } = "priority";
        public double Threshold { get; set; } = 0.1;
        public string Name => "ParameterSimilarity";

        public bool ShouldCluster(SceneObjectRecord obj1, SceneObjectRecord obj2)
        {
            var val1 = GetParameterValue(obj1, ParameterKey);
            var val2 = GetParameterValue(obj2, ParameterKey);

            if (val1 == null || val2 == null)
                return false;

            // Inclusive cutoff: with the default 0.1, values 0.5 and 0.55 differ by 0.05 and
            // cluster, while 0.5 and 0.7 do not.
            return Math.Abs(val1.Value - val2.Value) <= Threshold;
        }

        public double CalculateAffinity(SceneObjectRecord obj1, SceneObjectRecord obj2)
        {
            var val1 = GetParameterValue(obj1, ParameterKey);
            var val2 = GetParameterValue(obj2, ParameterKey);

            if (val1 != null && val2 != null)
            {
                // Normalized difference (assuming parameters are 0..1)
                // Affinity = 1 - difference
                var diff = Math.Abs(val1.Value - val2.Value);
                // Example: 0.2 and 0.7 give 0.5. Any difference of 1 or more is clamped to 0, so
                // values outside 0..1 can only lower affinity, never make it negative.
                return Math.Max(0, 1.0 - diff);
            }
            return 0;
        }

        private double? GetParameterValue(SceneObjectRecord obj, string key)
        {
            // Keys are tried in this order. A key whose JSON fails to parse, lacks the parameter,
            // or holds a non-numeric value falls through to the next key.
            var keys = new[] { "normero:urban:2d", "normero:urban" };
            
            foreach (var k in keys)
            {
                if (obj.UserStrings.TryGetValue(k, out var json) && !string.IsNullOrEmpty(json))
                {
                    try 
                    {
                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        var parsed = JsonSerializer.Deserialize<PresetData>(json, options);
                        if (parsed?.Params != null && parsed.Params.TryGetValue(key, out var val))
                        {
                            // Boxed doubles and ints are returned directly. Anything else is
                            // turned to text and parsed with the invariant culture, so "0.5" reads
                            // the same under every locale.
                            if (val is double d) return d;
                            if (val is int i) return i;
                            if (double.TryParse(val.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedVal)) return parsedVal;
                        }
                    } 
                    catch {}
                }
            }
            // Null makes ShouldCluster return false and CalculateAffinity return 0.
            return null;
        }
    }
}
