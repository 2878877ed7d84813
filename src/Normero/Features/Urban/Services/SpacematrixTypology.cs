namespace Normero.Features.Urban.Services;

/// <summary>
///     Clasificación de tipología de parcela.
/// </summary>
public enum SpacematrixTypology
{
    /// <summary>
    /// Unclassified is the default value before a typology is assigned.
    /// </summary>
    Unclassified,
    Villa,
    Row,
    Slab,
    Tower,
    Court
}
