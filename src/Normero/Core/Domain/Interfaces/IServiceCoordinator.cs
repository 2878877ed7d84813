namespace Normero.Core.Domain.Interfaces;

/// <summary>
/// Coordinates enabling and disabling of background services as a group.
/// </summary>
public interface IServiceCoordinator
{
    /// <summary>
    /// True while the coordinated services are enabled.
    /// </summary>
    bool AreServicesEnabled { get; }

    /// <summary>
    /// Enable all coordinated services.
    /// </summary>
    void EnableAll();

    /// <summary>
    /// Disable all coordinated services.
    /// </summary>
    void DisableAll();
}
