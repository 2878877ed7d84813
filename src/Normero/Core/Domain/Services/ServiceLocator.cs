using Normero.Core.Domain.Interfaces;

namespace Normero.Core.Domain.Services;

/// <summary>
/// Service locator for accessing services before DI container is initialized.
/// This breaks circular dependencies between SettingsService and TokenValidationService.
/// </summary>
public static class ServiceLocator
{
    /// <summary>
    /// Token validation service instance.
    /// Initialized in App.OnCreateComplete.
    /// </summary>
    public static ITokenValidationService? TokenValidation { get; set; }

    /// <summary>
    /// Rate limit service instance.
    /// Initialized in App.OnCreateComplete.
    /// </summary>
    public static IRateLimitService? RateLimit { get; set; }

    /// <summary>
    /// Telemetry service instance.
    /// Initialized in App.OnCreateComplete.
    /// </summary>
    public static ITelemetryService? Telemetry { get; set; }

    /// <summary>
    /// Key Vault service instance.
    /// Initialized in App.OnCreateComplete.
    /// </summary>
    public static IKeyVaultService? KeyVault { get; set; }

    /// <summary>
    /// Audit service instance (for diagnostic logging of critical features).
    /// Initialized in App.OnCreateComplete.
    /// </summary>
    public static IAuditService? Audit { get; set; }

    /// <summary>
    /// User activity service instance (for login/logout audit logging).
    /// Initialized in App.OnCreateComplete.
    /// </summary>
    public static IUserActivityService? UserActivity { get; set; }

    /// <summary>
    /// Global selection coordinator (controls 3D selection loop).
    /// Initialized in SelectionCoordinator constructor.
    /// </summary>
    public static ISelectionCoordinator? SelectionCoordinator { get; set; }

    /// <summary>
    /// Visualization service instance (for inspection overlay labels and material writes).
    /// Initialized in App.OnCreateComplete.
    /// </summary>
    public static IVisualizationService? Visualization { get; set; }
}
