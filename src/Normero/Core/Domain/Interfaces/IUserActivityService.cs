using System.Threading.Tasks;
using Normero.Core.Domain.Models;

namespace Normero.Core.Domain.Interfaces;

/// <summary>
/// Service for logging user login/logout activity to user_activity table.
/// Calls Platform's log-user-audit endpoint which routes to Azure SQL.
/// </summary>
public interface IUserActivityService
{
    /// <summary>
    /// Initializes the service by authenticating with Platform API.
    /// Call once during add-in startup.
    /// </summary>
    Task InitializeAsync();

    /// <summary>
    /// Starts a new session (login) for the given user.
    /// Calls Platform's log-user-audit endpoint.
    /// Captures telemetry for session creation failures.
    /// </summary>
    Task StartSessionAsync(UserContext user);

    /// <summary>
    /// Ends the current session (logout).
    /// </summary>
    Task EndSessionAsync();
}
