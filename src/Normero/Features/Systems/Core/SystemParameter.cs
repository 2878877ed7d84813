namespace Normero.Features.Systems.Core
{
    /// <summary>
    /// One parameter of a system: its key, display name, value type, default and units. Value holds
    /// the runtime value when the parameter is reported to the panel.
    /// </summary>
    public class SystemParameter
    {
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = "string";
        public string Default { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Units { get; set; } = string.Empty;
    }
}
