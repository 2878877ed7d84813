namespace Normero.Features.Systems.Handlers;

/// <summary>
/// Define los tipos de operaciones que se pueden realizar sobre sistemas
/// </summary>
public enum SystemOperation
{
    /// <summary>
    /// Enable comes first, so it is the default value of an uninitialised operation.
    /// </summary>
    Enable,
    Disable,
    Refresh
}
