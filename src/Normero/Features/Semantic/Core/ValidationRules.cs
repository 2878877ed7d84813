/*
 * Plain settable constraint data for one value: required flag, optional numeric bounds, units,
 * allowed values.
 */
namespace Normero.Features.Semantic.Core
{
    public class ValidationRules
    {
        public bool Required { get; set; }
        public double? MinValue { get; set; }
        public double? MaxValue { get; set; }
        public string? Units { get; set; }
        public string[]? AllowedValues { get; set; }
    }
}
