using System;

namespace Normero.Core.Domain.Models;

/// <summary>
/// Rate limit check result for a user operation.
/// </summary>
public class RateLimitResult
{
    /// <summary>
    /// Whether the operation is allowed.
    /// </summary>
    public bool IsAllowed { get; set; }

    /// <summary>
    /// Reason if operation is not allowed.
    /// </summary>
    public string Reason { get; set; }

    /// <summary>
    /// Time until user can retry (if rate limited).
    /// </summary>
    public TimeSpan? RetryAfter { get; set; }

    /// <summary>
    /// Remaining daily calls.
    /// </summary>
    public int RemainingCalls { get; set; }

    /// <summary>
    /// Remaining tokens (if applicable).
    /// </summary>
    public int RemainingTokens { get; set; }

    /// <summary>
    /// Error code if check failed.
    /// </summary>
    public string Code { get; set; }

    /// <summary>
    /// Whether the user has unlimited access from Azure SQL.
    /// </summary>
    public bool IsUnlimited { get; set; }
}

/// <summary>
/// User rate limit configuration and current usage from Dataverse.
/// </summary>
public class RateLimitUsageData
{
    /// <summary>
    /// Daily API call limit from user.nordemex_apicallslimit.
    /// </summary>
    public int DailyApiCalls { get; set; }

    /// <summary>
    /// Daily token limit from user.nordemex_tokenlimit.
    /// </summary>
    public int DailyTokens { get; set; }

    /// <summary>
    /// Requests per minute limit from user.nordemex_requestsperminute.
    /// </summary>
    public int RateLimitPerMinute { get; set; }

    /// <summary>
    /// Current API calls from user.nordemex_apicallscurrent.
    /// </summary>
    public int CurrentApiCalls { get; set; }

    /// <summary>
    /// Current tokens from user.nordemex_tokenscurrent.
    /// </summary>
    public int CurrentTokens { get; set; }

    /// <summary>
    /// Whether the user has unlimited access from Azure SQL.
    /// </summary>
    public bool IsUnlimited { get; set; }
    /// <summary>
    /// The only 64-bit counter here; the others are int.
    /// </summary>
    public long TokenBalance { get; set; }
}
