namespace Normero.Features.Semantic.Handlers;

/// <summary>
/// Estructura JSON de request/response. Comparte tipos con el JS layer.
/// </summary>
public static class ApiContract
{
    /// <summary>Versión del API expuesto al frontend.</summary>
    public const int Version = 1;
}
