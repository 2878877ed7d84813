namespace Normero.Features.Systems.Implementations;

/// <summary>
/// Preview is the default enum value, so an unset mode never persists geometry.
/// </summary>
public enum PlotOutputMode {
    Preview,   // PreviewExtrusion — efimero, sin persistencia
    Baked      // PersistentBake — persistido con atributos semánticos
}
