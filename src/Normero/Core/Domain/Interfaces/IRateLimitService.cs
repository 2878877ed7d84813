using System.Threading.Tasks;
using Normero.Core.Domain.Models;

namespace Normero.Core.Domain.Interfaces;

/// <summary>
/// Service for rate limit validation using authoritative Dataverse data.
/// </summary>
public interface IRateLimitService
{
    /// <summary>
    /// Check if a user operation is allowed based on current rate limits from Dataverse.
    /// Validates: daily call count, daily token count, and per-minute request limit.
    /// </summary>
    /// <param name="userId">User ID to check</param>
    /// <param name="operation">Operation type (e.g., "semantic_processing", "api_call")</param>
    /// <returns>RateLimitResult with allowed/denied and limits</returns>
    Task<RateLimitResult> CheckRateLimitAsync(string userId, string operation);

    /// <summary>
    /// Record token usage for a user operation.
    /// Updates Dataverse with incremented counters.
    /// </summary>
    /// <param name="userId">User ID that consumed tokens</param>
    /// <param name="tokensUsed">Number of tokens consumed</param>
    /// <returns>True if recording successful, false if error occurred</returns>
    Task<bool> RecordTokenUsageAsync(string userId, int tokensUsed);

    /// <summary>
    /// Get user's current limits and usage from Dataverse (for UI display).
    /// </summary>
    /// <param name="userId">User ID to fetch data for</param>
    /// <returns>Usage data with current and maximum limits</returns>
    Task<RateLimitUsageData> GetUserLimitsAndUsageAsync(string userId);
}
