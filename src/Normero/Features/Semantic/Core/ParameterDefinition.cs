namespace Normero.Features.Semantic.Core
{
    /// <summary>
    /// One editable (or computed) parameter of a preset, as listed in the preset registry.
    /// DefaultValue is kept as text; callers convert it by Type.
    /// </summary>
    public class ParameterDefinition
    {
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public ParameterType Type { get; set; }
        public string? DefaultValue { get; set; }
        public ValidationRules? Validation { get; set; }
        public string[]? EnumOptions { get; set; }
        /// <summary>
        /// Computed parameters are filled from geometry or context, not from defaults.
        /// </summary>
        public bool IsComputed { get; set; }
        public string? ComputedDescription { get; set; }
    }
}
