using System.Threading.Tasks;
using Normero.Core.Domain.Models;

namespace Normero.Core.Domain.Interfaces;

/// <summary>
/// Service for Azure AD token validation and MSAL authentication.
/// </summary>
public interface ITokenValidationService
{
    /// <summary>
    /// Checks if a valid authenticated session is present.
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// Checks if the on-disk session was encrypted with a key that is no longer
    /// available (machine-specific DPAPI key changed). This means the server
    /// processed the login but our machine cannot decrypt the resulting session token.
    /// </summary>
    bool HasExpiredSession { get; }

    /// <summary>
    /// Initializes authentication session state and logs in via Platform API.
    /// </summary>
    void Initialize(string tenantId, string clientId, string authority);

    /// <summary>
    /// Validates a token (delegates to Platform JWT verification).
    /// </summary>
    Task<(bool isValid, UserContext user, string error)> ValidateTokenAsync(string token);

    /// <summary>
    /// Gets the current authenticated user context from in-memory session cache.
    /// </summary>
    UserContext GetCurrentUser();

    /// <summary>
    /// Gets the current access token from in-memory session cache.
    /// </summary>
    string GetAccessToken();

    /// <summary>
    /// Clears in-memory session state and removes persisted settings session keys.
    /// </summary>
    void Logout();
}
