using Normero.Features.Authentication.Handlers;

namespace Normero.Core.Domain.Models;

/// <summary>
/// The signed-in user, built from a validated token: the user fields of UserInfo
/// plus the expiry check used before refreshing the token.
/// </summary>
public class UserContext : UserInfo
{
    /// <summary>
    /// True when the token expires within the given number of minutes (or already has).
    /// TokenExpiration is in UTC (the token's ValidTo).
    /// </summary>
    public bool IsTokenExpiringSoon(int minutes)
    {
        return DateTime.UtcNow.AddMinutes(minutes) >= TokenExpiration;
    }
}
