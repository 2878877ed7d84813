/*
 * Decides whether a user may make another call, based on per-user limits, daily usage counters and
 * a token credit balance kept in three Azure tables reached through a connection string read from
 * Key Vault. CheckRateLimitAsync runs before a call and RecordTokenUsageAsync after it. Both work
 * on one lazily created instance whose in-memory caches sit in front of the tables: limits are
 * read per user, then from a shared default row, then from hard-coded values. Table clients stay
 * null until Key Vault returns a connection string, so any method may start initialization again.
 * Failures are mostly swallowed, and the pre-call check lets the call through when anything
 * throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Data.Tables;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Domain.Models;
using Normero.Core.Observability;
using Rhino;

namespace Normero.Core.Infrastructure.Services;

/// <summary>
/// Client-side rate limiting service with Azure Table Storage backend.
/// </summary>
public class RateLimitService : IRateLimitService
{
    #region Singleton

    private static RateLimitService _instance;
    /// <summary>
    /// The instance is built on first access, and building it starts table initialization and the
    /// refresh timer.
    /// </summary>
    public static RateLimitService Instance => _instance ??= new RateLimitService();

    #endregion

    #region Fields

    /// <summary>
    /// The three table clients stay null until InitializeAzureTablesAsync gets a connection string;
    /// every table read or write checks for null first and falls back to defaults or zero.
    /// </summary>
    private TableClient _limitsTableClient;
    private TableClient _usageTableClient;
    private TableClient _creditsTableClient;
    /// <summary>
    /// Makes sure the Backend.Unavailable event is sent at most once for the lifetime of the
    /// instance.
    /// </summary>
    private bool _backendUnavailableLogged;
    /// <summary>
    /// Both caches are keyed by user id with the default case-sensitive comparer, so ids that
    /// differ only in case get separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, UserLimits> _limitsCache;
    private readonly ConcurrentDictionary<string, UserUsage> _usageCache;
    private const string LimitsTableName = "UserLimits";
    private const string UsageTableName = "UserUsage";
    private const string CreditsTableName = "UserCredits";
    /// <summary>
    /// Kept in a field so the timer stays referenced by the instance and keeps firing.
    /// </summary>
    private readonly Timer _cacheRefreshTimer;

    // Default rate limits for new users (generous - only caps abuse/cost)
    private const int DefaultDailyApiCalls = 1000;     // 1K API calls per day (each CoPilot call ≠ 1 API call)
    /// <summary>
    /// Compared against UserUsage.DailyTokens, which only RecordTokenUsageAsync raises.
    /// </summary>
    private const int DefaultDailyTokens = 500000;     // 500K tokens per day
    private const int DefaultRateLimitPerMinute = 60;  // 60 calls per minute

    // Default welcome tokens for new users without credits row (50K tokens_in)
    private const long DefaultWelcomeTokens = 50000;

    #endregion

    #region Constructor

    private RateLimitService()
    {
        _limitsCache = new ConcurrentDictionary<string, UserLimits>();
        _usageCache = new ConcurrentDictionary<string, UserUsage>();

        // Initialize Azure Table clients
        InitializeAzureTablesAsync().ContinueWith(t =>
        {
            // Ignore errors during initialization
            if (t.IsFaulted)
            {
                // The continuation is registered OnlyOnFaulted, so it runs only when
                // initialization throws past its own catch.
                RhinoApp.WriteLine("[RateLimit] Init failed: " + t.Exception?.InnerException?.Message);
            }
        }, TaskContinuationOptions.OnlyOnFaulted);

        // Start cache refresh timer (every 5 minutes)
        _cacheRefreshTimer = new Timer(async _ =>
        {
            try
            {
                // Clears only the limits cache, first after five minutes and then every five
                // minutes, so limits edited in the table take effect within that time; usage and
                // credits are not affected.
                await RefreshLimitsCacheAsync();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[RateLimit] Cache refresh error: {ex.Message}");
            }
        }, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    private async Task InitializeAzureTablesAsync()
    {
        try
        {
            // No token is passed, so Key Vault falls back to the signed-in user's token; before
            // sign-in this returns null and the clients stay null.
            var connectionString = await KeyVaultService.Instance.GetSecretAsync("AuditTableConnectionString");
            if (string.IsNullOrEmpty(connectionString))
            {
                // Leaves every client null, so GetUserLimitsAsync calls this method again on the
                // next request.
                return;
            }

            var serviceClient = new TableServiceClient(connectionString);
            _limitsTableClient = serviceClient.GetTableClient(LimitsTableName);
            _usageTableClient = serviceClient.GetTableClient(UsageTableName);
            // The credits client is assigned last of the three, and GetUserLimitsAsync tests it to
            // decide whether to initialize again.
            _creditsTableClient = serviceClient.GetTableClient(CreditsTableName);

            // Create tables if they don't exist
            await _limitsTableClient.CreateIfNotExistsAsync();
            await _usageTableClient.CreateIfNotExistsAsync();
            await _creditsTableClient.CreateIfNotExistsAsync();
            var activityTableClient = serviceClient.GetTableClient("UserActivity");
            // This table is created here, but its client is not kept by this class.
            await activityTableClient.CreateIfNotExistsAsync();

            // Seed default limits if they don't exist
            await EnsureDefaultLimitsExistAsync();
        }
        catch (Exception)
        {
            // Log once per session — repeated failures would flood the telemetry
            if (!_backendUnavailableLogged)
            {
                // Set before the event is sent, so later failures in this instance send nothing
                // more.
                _backendUnavailableLogged = true;
                TelemetryService.Instance.TrackEvent("Backend.Unavailable",
                    new Dictionary<string, object> { ["source"] = "RateLimit" }, 0, "Plugin", "Init", null, null, null);
            }
        }
    }

    private async Task EnsureDefaultLimitsExistAsync()
    {
        if (_limitsTableClient == null)
        {
            return;
        }

        try
        {
            // A row with partition "default" and row key "limits" is the shared fallback that
            // GetUserLimitsAsync reads for users without their own row.
            await _limitsTableClient.GetEntityAsync<TableEntity>("default", "limits");
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            try
            {
                var defaultEntity = new TableEntity("default", "limits")
                {
                    { "DailyApiCalls", DefaultDailyApiCalls },
                    { "DailyTokens", DefaultDailyTokens },
                    { "RateLimitPerMinute", DefaultRateLimitPerMinute },
                    { "IsUnlimited", false }
                };
                // Only a 404 reaches this point; any other read error goes up to the catch in
                // InitializeAzureTablesAsync.
                await _limitsTableClient.AddEntityAsync(defaultEntity);
            }
            catch
            {
                // Ignore errors - defaults will be used
            }
        }
    }

    #endregion

    #region IRateLimitService Implementation

    /// <summary>
    /// Check rate limit for a user before making an API call.
    /// </summary>
    public async Task<RateLimitResult> CheckRateLimitAsync(string userId, string operation)
    {
        try
        {
            // The checks below run in a fixed order: unlimited bypass, credits, day rollover,
            // daily call count, calls per minute, daily tokens. The first one that fails is
            // returned, and nothing is counted for a denied call.
            var limits = await GetUserLimitsAsync(userId);

            // Unlimited users (admins) bypass all checks
            if (limits.IsUnlimited)
            {
                // -1 in both remaining fields means no limit for an unlimited user.
                return new RateLimitResult
                {
                    IsAllowed = true,
                    RemainingCalls = -1,
                    RemainingTokens = -1,
                    IsUnlimited = true
                };
            }

            // Check credits first — no credits = hard stop for non-admins
            await EnsureWelcomeCreditsAsync(userId);
            // The welcome row is created just before the read, so a first-time user starts with
            // 50,000 tokens and is not turned away. When the credits table is unavailable the
            // balance comes back as 0, and every non-unlimited user gets NoCredits.
            var credits = await GetUserCreditsAsync(userId);
            // The balance drops only through DeductCreditsAsync, which floors it at 0, so this
            // check stops further calls once credits run out.
            if (credits.TokenBalance <= 0)
            {
                return new RateLimitResult
                {
                    IsAllowed = false,
                    Reason = "No credits remaining",
                    Code = "NoCredits",
                    RetryAfter = null,
                    IsUnlimited = false
                };
            }

            var usage = await GetUserUsageAsync(userId);

            var now = DateTime.UtcNow;
            // Days roll over at UTC midnight, not at local midnight.
            var today = now.Date;

            // Reset daily counters if it's a new day
            if (usage.LastResetDate != today)
            {
                usage.DailyApiCalls = 0;
                usage.DailyTokens = 0;
                usage.LastResetDate = today;
                // The rollover happens only here; RecordTokenUsageAsync adds tokens without
                // checking the date, so tokens recorded after midnight but before the next check
                // are wiped by this reset.
                usage.CallTimestamps.Clear();
            }

            // Check daily API call limit
            if (usage.DailyApiCalls >= limits.DailyApiCalls)
            {
                // RetryAfter runs to the next UTC midnight; at 18:30 UTC it is 5 h 30 min.
                return new RateLimitResult
                {
                    IsAllowed = false,
                    Reason = $"Daily API call limit exceeded ({limits.DailyApiCalls} calls/day)",
                    RetryAfter = today.AddDays(1) - now,
                    Code = "RateLimitExceeded",
                    IsUnlimited = false
                };
            }

            // Check rate limit (calls per minute)
            var oneMinuteAgo = now.AddMinutes(-1);
            // Timestamps live only in memory and are never saved, so the one-minute window starts
            // empty again after a restart or after InvalidateCache.
            usage.CallTimestamps.RemoveAll(t => t < oneMinuteAgo);
            // With the default of 60, the 61st call within any 60 seconds is denied. RetryAfter is
            // a fixed 60 seconds, not the time until the oldest timestamp leaves the window.
            if (usage.CallTimestamps.Count >= limits.RateLimitPerMinute)
            {
                return new RateLimitResult
                {
                    IsAllowed = false,
                    Reason = $"Rate limit exceeded ({limits.RateLimitPerMinute} calls/minute)",
                    RetryAfter = TimeSpan.FromSeconds(60),
                    Code = "RateLimitExceeded",
                    IsUnlimited = false
                };
            }

            // Check daily token limit
            if (usage.DailyTokens >= limits.DailyTokens)
            {
                // DailyTokens is only compared here, not reserved, so the call that crosses the
                // limit is still allowed and the calls after it are denied.
                return new RateLimitResult
                {
                    IsAllowed = false,
                    Reason = $"Daily token limit exceeded ({limits.DailyTokens} tokens/day)",
                    RetryAfter = today.AddDays(1) - now,
                    Code = "RateLimitExceeded",
                    IsUnlimited = false
                };
            }

            // Update usage tracking
            usage.DailyApiCalls++;
            // The call is counted at check time, before it is made, so a call that later fails
            // still counts toward both the daily and the per-minute limit.
            usage.CallTimestamps.Add(now);

            _usageCache[userId] = usage;
            // The returned task is not awaited, so the check returns without waiting for the table
            // write; write errors are swallowed inside SaveUserUsageAsync.
            SaveUserUsageAsync(userId, usage);

            // RemainingCalls uses the count after the increment: with a limit of 1000 and the
            // first call of the day, it is 999. RemainingTokens is the credit balance, not the
            // daily token limit, capped at int.MaxValue: a balance of 3,000,000,000 is reported as
            // 2,147,483,647.
            return new RateLimitResult
            {
                IsAllowed = true,
                RemainingCalls = limits.DailyApiCalls - usage.DailyApiCalls,
                RemainingTokens = (int)Math.Min(credits.TokenBalance, int.MaxValue),
                IsUnlimited = false
            };
        }
        catch (Exception)
        {
            // On error, allow the call (fail open)
            return new RateLimitResult { IsAllowed = true };
        }
    }

    /// <summary>
    /// Record token usage after a successful API call.
    /// </summary>
    public async Task<bool> RecordTokenUsageAsync(string userId, int tokensUsed)
    {
        try
        {
            // Unlimited users are the only ones whose credits are left untouched.
            var limits = await GetUserLimitsAsync(userId);

            if (limits.IsUnlimited)
            {
                // Admins: just track usage, don't deduct credits
                var adminUsage = await GetUserUsageAsync(userId);
                adminUsage.DailyTokens += tokensUsed;
                _usageCache[userId] = adminUsage;
                // Like the check, this write is not awaited.
                SaveUserUsageAsync(userId, adminUsage);
                return true;
            }

            // Regular users: deduct credits
            await DeductCreditsAsync(userId, tokensUsed);

            var usage = await GetUserUsageAsync(userId);
            usage.DailyTokens += tokensUsed;
            _usageCache[userId] = usage;
            SaveUserUsageAsync(userId, usage);

            // Reached after a normal deduction, so false here does not mean failure; only the
            // unlimited path returns true.
            return false;
        }
        catch (Exception)
        {
            // Exceptions from the credit deduction, such as a missing credits row, land here; the
            // usage counter is then not updated.
            return false;
        }
    }

    /// <summary>
    /// Get current user limits and usage statistics.
    /// </summary>
    public async Task<RateLimitUsageData> GetUserLimitsAndUsageAsync(string userId)
    {
        // This method has no try/catch, so errors thrown while creating or reading the credits row
        // go to the caller.
        var limits = await GetUserLimitsAsync(userId);
        var usage = await GetUserUsageAsync(userId);

        // Unlimited users are reported with a balance of 0 and do not get a welcome credits row
        // from this call.
        long tokenBalance = 0;
        if (!limits.IsUnlimited)
        {
            await EnsureWelcomeCreditsAsync(userId);
            var credits = await GetUserCreditsAsync(userId);
            tokenBalance = credits.TokenBalance;
        }

        return new RateLimitUsageData
        {
            DailyApiCalls = limits.DailyApiCalls,
            DailyTokens = limits.DailyTokens,
            RateLimitPerMinute = limits.RateLimitPerMinute,
            CurrentApiCalls = usage.DailyApiCalls,
            CurrentTokens = usage.DailyTokens,
            IsUnlimited = limits.IsUnlimited,
            TokenBalance = tokenBalance
        };
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Limits are resolved in this order: cache, the user's own row, the shared default row, then
    /// hard-coded constants. Whatever is found is cached per user until the timer or
    /// InvalidateCache clears it.
    /// </summary>
    private async Task<UserLimits> GetUserLimitsAsync(string userId)
    {
        // The tables connect once Key Vault can be read, i.e. after sign-in.
        if (_creditsTableClient == null)
            await InitializeAzureTablesAsync();

        // Check cache first
        if (_limitsCache.TryGetValue(userId, out var cached))
        {
            // A cached value is returned even if it came from the hard-coded fallback while the
            // table was unreachable, so the table is not read again until the next five-minute
            // clear.
            return cached;
        }

        // Try to load from Azure Table Storage
        if (_limitsTableClient != null)
        {
            try
            {
                // Any failure here, not only a missing row, moves on to the default row.
                var userResponse = await _limitsTableClient.GetEntityAsync<TableEntity>(userId, "limits");
                var limits = ParseLimitsFromEntity(userResponse.Value);
                _limitsCache[userId] = limits;
                return limits;
            }
            catch
            {
                // User-specific record not found, try default
                try
                {
                    var defaultResponse = await _limitsTableClient.GetEntityAsync<TableEntity>("default", "limits");
                    var defaultLimits = ParseLimitsFromEntity(defaultResponse.Value);
                    _limitsCache[userId] = defaultLimits;
                    return defaultLimits;
                }
                catch
                {
                    // No defaults configured, use hard-coded fallback
                }
            }
        }

        // Fallback to hard-coded defaults
        var fallbackLimits = new UserLimits
        {
            DailyApiCalls = DefaultDailyApiCalls,
            DailyTokens = DefaultDailyTokens,
            RateLimitPerMinute = DefaultRateLimitPerMinute,
            IsUnlimited = false
        };

        _limitsCache[userId] = fallbackLimits;
        return fallbackLimits;
    }

    /// <summary>
    /// Each missing or mistyped column falls back on its own: a row that holds only
    /// IsUnlimited=true gives an unlimited user with default numbers.
    /// </summary>
    private static UserLimits ParseLimitsFromEntity(TableEntity entity)
    {
        return new UserLimits
        {
            DailyApiCalls = entity.GetInt32("DailyApiCalls") ?? DefaultDailyApiCalls,
            DailyTokens = entity.GetInt32("DailyTokens") ?? DefaultDailyTokens,
            RateLimitPerMinute = entity.GetInt32("RateLimitPerMinute") ?? DefaultRateLimitPerMinute,
            IsUnlimited = entity.GetBoolean("IsUnlimited") ?? false
        };
    }

    /// <summary>
    /// The object returned is the cached instance, and callers change it in place; the explicit
    /// reassignment into the cache that follows is what puts freshly created records into it.
    /// </summary>
    private async Task<UserUsage> GetUserUsageAsync(string userId)
    {
        // Check cache first
        if (_usageCache.TryGetValue(userId, out var cached))
        {
            return cached;
        }

        // Try to load from Azure Table Storage
        if (_usageTableClient != null)
        {
            try
            {
                var response = await _usageTableClient.GetEntityAsync<TableEntity>(userId, "usage");
                var entity = response.Value;
                var usage = new UserUsage
                {
                    DailyApiCalls = entity.GetInt32("DailyApiCalls") ?? 0,
                    DailyTokens = entity.GetInt32("DailyTokens") ?? 0,
                    LastResetDate = entity.GetDateTime("LastResetDate")?.Date ?? DateTime.UtcNow.Date,
                    CallTimestamps = new List<DateTime>() // Don't persist this, rebuild from cache
                };
                _usageCache[userId] = usage;
                return usage;
            }
            catch
            {
                // No usage record, will create new one
            }
        }

        // Create new usage record
        var newUsage = new UserUsage
        {
            DailyApiCalls = 0,
            DailyTokens = 0,
            LastResetDate = DateTime.UtcNow.Date,
            CallTimestamps = new List<DateTime>()
        };
        // A new record is cached but reaches the table only when a caller saves it.
        _usageCache[userId] = newUsage;
        return newUsage;
    }

    private async Task SaveUserUsageAsync(string userId, UserUsage usage)
    {
        if (_usageTableClient == null)
        {
            return;
        }

        try
        {
            var entity = new TableEntity(userId, "usage")
            {
                { "DailyApiCalls", usage.DailyApiCalls },
                { "DailyTokens", usage.DailyTokens },
                { "LastResetDate", usage.LastResetDate }
            };
            // Replace overwrites the whole row with these three columns; CallTimestamps is never
            // written.
            await _usageTableClient.UpsertEntityAsync(entity, TableUpdateMode.Replace);
        }
        catch (Exception)
        {
            // Silently fail - we don't want to block the user
        }
    }

    /// <summary>
    /// Provisions a UserCredits row with welcome tokens if one doesn't exist.
    /// </summary>
    private async Task EnsureWelcomeCreditsAsync(string userId)
    {
        if (_creditsTableClient == null)
        {
            return;
        }
        try
        {
            // Only a 404 leads to provisioning; other errors go to the caller, where
            // CheckRateLimitAsync allows the call.
            await _creditsTableClient.GetEntityAsync<TableEntity>(userId, "credits");
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            try
            {
                var entity = new TableEntity(userId, "credits")
                {
                    { "TokenBalance", DefaultWelcomeTokens },
                    { "UpdatedAt", DateTime.UtcNow }
                };
                // If another caller created the row since the read, the add fails and only the
                // Fail telemetry event is sent, so the balance that row already holds is left as
                // it is.
                await _creditsTableClient.AddEntityAsync(entity);
                TelemetryService.Instance.TrackEvent("Credits.Provisioned",
                    new Dictionary<string, object> { ["defaultWelcomeTokens"] = DefaultWelcomeTokens }, 0, "RateLimit", "credits-provision", "Success", null, null);
            }
            catch (Exception ex2)
            {
                TelemetryService.Instance.TrackEvent("Credits.Provisioned",
                    new Dictionary<string, object> { ["error"] = ex2.Message }, 0, "RateLimit", "credits-provision", "Fail", null, null);
            }
        }
    }

    private async Task<UserCredits> GetUserCreditsAsync(string userId)
    {
        if (_creditsTableClient == null)
        {
            // A zero balance here makes CheckRateLimitAsync deny non-unlimited users with
            // NoCredits.
            return new UserCredits { TokenBalance = 0 };
        }
        try
        {
            var response = await _creditsTableClient.GetEntityAsync<TableEntity>(userId, "credits");
            var entity = response.Value;
            // The balance is read as a 64-bit value; a row whose TokenBalance was stored as a
            // 32-bit integer may come back as null and count as 0.
            var balance = entity.GetInt64("TokenBalance") ?? 0;
            var updatedAt = entity.GetDateTime("UpdatedAt");
            return new UserCredits { TokenBalance = balance, UpdatedAt = updatedAt };
        }
        catch
        {
            // No credits row — shouldn't happen after EnsureWelcomeCredits, but be safe
            return new UserCredits { TokenBalance = 0 };
        }
    }

    /// <summary>
    /// Reads the balance, subtracts, and writes back only if the row's ETag still matches the one
    /// read. A 412 means another writer changed the row in between, so the whole read-modify-write
    /// starts over.
    /// </summary>
    private async Task DeductCreditsAsync(string userId, int tokensUsed)
    {
        if (_creditsTableClient == null)
        {
            return;
        }
        // ETag optimistic concurrency with exponential backoff
        int attempt = 0;
        const int maxAttempts = 3;
        // Errors other than 412, such as a 404 for a missing row, leave the loop and go to
        // RecordTokenUsageAsync.
        while (attempt < maxAttempts)
        {
            try
            {
                var response = await _creditsTableClient.GetEntityAsync<TableEntity>(userId, "credits");
                var entity = response.Value;
                long currentBalance = entity.GetInt64("TokenBalance") ?? 0;
                // The balance stops at zero: 500 tokens left and 800 used gives 0, not -300.
                long newBalance = Math.Max(0, currentBalance - tokensUsed);
                entity["TokenBalance"] = newBalance;
                entity["UpdatedAt"] = DateTime.UtcNow;
                await _creditsTableClient.UpdateEntityAsync(entity, entity.ETag, TableUpdateMode.Replace);
                break;
            }
            catch (RequestFailedException ex) when (ex.Status == 412)
            {
                // The log holds the user id's hash code, not the id itself.
                Runtime.Emit(Signals.Log(LogLevel.WARN, "ratelimit.credits", $"ETag 412 conflict deducting credits for user={userId?.GetHashCode():x8} attempt={attempt+1}/{maxAttempts}", "DeductCredits", null, null, null));
                // On the third conflict the method gives up without retrying, and the tokens are
                // not deducted.
                if (attempt == maxAttempts - 1)
                {
                    Runtime.Emit(Signals.Log(LogLevel.ERROR, "ratelimit.credits", $"Credit deduction abandoned after {maxAttempts} ETag conflicts — tokens may double-spend", "DeductCredits", null, null, null));
                    return;
                }
                // Waits 100 ms after the first conflict and 300 ms after the second; the third
                // conflict returns above, before any wait.
                await Task.Delay(100 * (int)Math.Pow(3, attempt));
            }
            // Only reached after a 412, because a successful update breaks out of the loop first.
            attempt++;
        }
    }

    /// <summary>
    /// Clear the local cache (e.g., after admin updates).
    /// </summary>
    public void InvalidateCache()
    {
        _limitsCache.Clear();
        // Clearing usage also drops the in-memory per-minute timestamps; daily counters reload
        // from the table on the next read.
        _usageCache.Clear();
    }

    private Task RefreshLimitsCacheAsync()
    {
        // Clear cache to force reload from Azure
        _limitsCache.Clear();
        // Returns right away; clearing the limits cache is all the work, and the next lookup per
        // user reads the table again.
        return Task.CompletedTask;
    }

    #endregion
}

/// <summary>
/// User-specific rate limits configuration.
/// </summary>
public class UserLimits
{
    public int DailyApiCalls { get; set; }
    public int DailyTokens { get; set; }
    public int RateLimitPerMinute { get; set; }
    public bool IsUnlimited { get; set; }
}

/// <summary>
/// User usage tracking data.
/// </summary>
public class UserUsage
{
    public int DailyApiCalls { get; set; }
    public int DailyTokens { get; set; }
    public DateTime LastResetDate { get; set; }
    /// <summary>
    /// Built fresh on every load and never saved; used only for the sliding one-minute window.
    /// </summary>
    public List<DateTime> CallTimestamps { get; set; } = new List<DateTime>();
}

/// <summary>
/// User credit balance from Azure Table Storage.
/// </summary>
public class UserCredits
{
    /// <summary>
    /// The balance goes up only when the 50,000 welcome tokens are written and goes down in
    /// DeductCreditsAsync, which never lets it fall below 0.
    /// </summary>
    public long TokenBalance { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
