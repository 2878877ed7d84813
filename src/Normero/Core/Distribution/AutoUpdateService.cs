/*
 * Finds the latest published package version, stores it through UpdateStateStore, and decides
 * whether the panel should show an update notice. The startup check and the status request both
 * reach the server only through TryFetchLatestAsync. That method lets one request run at a time
 * and records the check time and version it saw. Every public method loads a fresh UpdateState
 * from the store, so the 24-hour throttle, snooze window and last error are shared across calls
 * and processes.
 */
namespace Normero.Core.Distribution;

using System.Reflection;
using System.Text.Json;
using System.Threading;
using Normero.Core.Infrastructure.Services;

/// <summary>
/// Fetches the latest Yak package version and caches it.
/// The current version is read from the assembly via reflection — never hard-code the version.
/// </summary>
internal static class AutoUpdateService
{
    /// <summary>
    /// Used only when the stored state has no PackageUrl of its own.
    /// </summary>
    private const string YakPackageUrl = "https://yak.rhino3d.com/packages/normero";
    /// <summary>
    /// A stored check younger than this is reused instead of contacting the server.
    /// </summary>
    private const int CheckIntervalHours = 24;
    /// <summary>
    /// Applied when Snooze is called without a day count.
    /// </summary>
    private const int DefaultSnoozeDays = 3;

    // De-dupe overlapping checks: only one request is in flight at a time.
    private static readonly SemaphoreSlim _checkLock = new(1, 1);

    // Reflection-derived, never a literal.
    private static readonly Lazy<string> _currentVersion = new(() =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0");

    public static string CurrentVersion => _currentVersion.Value;

    /// <summary>Non-UI-blocking startup check. Never throws.</summary>
    public static async Task BackgroundCheckAsync()
    {
        // Every failure is logged here and swallowed, so a startup check can never crash the
        // caller.
        try
        {
            var state = UpdateStateStore.Load();
            // A check 23 hours old skips the fetch; one 25 hours old, or no record at all,
            // fetches.
            if (state.LastCheckedUtc.HasValue &&
                DateTime.UtcNow - state.LastCheckedUtc.Value < TimeSpan.FromHours(CheckIntervalHours))
                return; // still fresh, skip

            // The result is discarded; what matters is the state TryFetchLatestAsync persists.
            await TryFetchLatestAsync(state).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            PanelLogger.LogWarn($"AutoUpdateService: background check failed: {ex.Message}");
        }
    }

    /// <summary>Request/response handler for AutoUpdate/getStatus.</summary>
    public static async Task<GetUpdateStatusResponse> GetUpdateStatusAsync(bool forceRefresh = false)
    {
        var state = UpdateStateStore.Load();

        // Starts from the cached version, so a call that skips the fetch or fails it still reports
        // the last known release.
        string? latestVersion = state.LastSeenVersion;
        string? releaseUrl = null;
        string? error = null;

        // At exactly 24 hours this counts as stale, which matches the background check skipping
        // only while under 24 hours.
        bool needsRefresh = !state.LastCheckedUtc.HasValue ||
            DateTime.UtcNow - state.LastCheckedUtc.Value >= TimeSpan.FromHours(CheckIntervalHours);

        if (forceRefresh || needsRefresh)
        {
            var result = await TryFetchLatestAsync(state).ConfigureAwait(false);
            // A failed or empty fetch keeps the cached version. ReleaseUrl is only filled when a
            // fetch happens in this call.
            latestVersion = result.LatestVersion ?? latestVersion;
            releaseUrl = result.ReleaseUrl;
            error = result.Error;
        }

        bool available = !string.IsNullOrEmpty(latestVersion) && IsNewer(latestVersion, CurrentVersion);
        // The snooze only hides the exact snoozed version (case-insensitive) until its deadline.
        // If 1.4.0 is snoozed until tomorrow and 1.5.0 appears, ShouldNotify is true again.
        bool snoozed = available && !string.IsNullOrEmpty(state.SnoozedVersion)
            && string.Equals(state.SnoozedVersion, latestVersion, StringComparison.OrdinalIgnoreCase)
            && state.SnoozedUntilUtc.HasValue
            && DateTime.UtcNow < state.SnoozedUntilUtc.Value;

        return new GetUpdateStatusResponse
        {
            Available = available,
            CurrentVersion = CurrentVersion,
            LatestVersion = latestVersion,
            ReleaseUrl = releaseUrl,
            ShouldNotify = available && !snoozed,
            Error = error,
            LastUpdateError = state.LastUpdateError,
        };
    }

    /// <summary>Request/response handler for AutoUpdate/snooze.</summary>
    public static SnoozeUpdateResponse Snooze(string? version, int? days)
    {
        try
        {
            var state = UpdateStateStore.Load();
            // A null version snoozes whatever was last seen. Days 7 sets the deadline to now plus
            // seven days; null days uses 3.
            state.SnoozedVersion = version ?? state.LastSeenVersion;
            state.SnoozedUntilUtc = DateTime.UtcNow.AddDays(days ?? DefaultSnoozeDays);
            UpdateStateStore.Save(state);
            return new SnoozeUpdateResponse { Success = true };
        }
        catch (Exception ex)
        {
            return new SnoozeUpdateResponse { Success = false, Error = ex.Message };
        }
    }

    /// <summary>Clears the persistent LastUpdateError after the panel has displayed it.</summary>
    public static void ClearLastError()
    {
        var state = UpdateStateStore.Load();
        // Saves only when there is an error to clear, avoiding a needless write.
        if (state.LastUpdateError != null)
        {
            state.LastUpdateError = null;
            UpdateStateStore.Save(state);
        }
    }

    // --- internals -----------------------------------------------------------

    private static async Task<FetchResult> TryFetchLatestAsync(UpdateState state)
    {
        // A zero timeout returns at once. A second concurrent caller gets an error result instead
        // of waiting or sending a duplicate request.
        if (!await _checkLock.WaitAsync(0).ConfigureAwait(false))
        {
            PanelLogger.LogWarn("AutoUpdateService: check already in flight, skipping concurrent request");
            return new FetchResult { Error = "Check already in progress." };
        }
        try
        {
            // The 10-second timeout surfaces as an exception, which the catch below turns into an
            // error result.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            using var resp = await client.GetAsync(state.PackageUrl ?? YakPackageUrl).ConfigureAwait(false);
            // A non-success status returns before LastCheckedUtc is updated, so the next call
            // retries instead of waiting a day.
            if (!resp.IsSuccessStatusCode)
                return new FetchResult { Error = $"HTTP {(int)resp.StatusCode}" };

            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);

            string? latest = null;
            string? url = null;

            var root = doc.RootElement;
            // Only top-level "version" and "url" are read; missing keys leave null. A non-string
            // value makes GetString throw, which is caught below.
            if (root.TryGetProperty("version", out var vEl)) latest = vEl.GetString();
            if (root.TryGetProperty("url", out var uEl)) url = uEl.GetString();

            // The check time is recorded after any successfully parsed body, even one without a
            // version. An empty version never overwrites the cached one.
            state.LastCheckedUtc = DateTime.UtcNow;
            if (!string.IsNullOrEmpty(latest)) state.LastSeenVersion = latest;
            UpdateStateStore.Save(state);

            return new FetchResult { LatestVersion = latest, ReleaseUrl = url };
        }
        catch (Exception ex)
        {
            PanelLogger.LogWarn($"AutoUpdateService: fetch failed: {ex.Message}");
            return new FetchResult { Error = ex.Message };
        }
        finally
        {
            // Runs only after the semaphore was actually taken, because the early return sits
            // outside the try.
            _checkLock.Release();
        }
    }

    /// <summary>
    /// Compares numerically when both strings parse, so "1.10.0" beats "1.9.0". Otherwise it falls
    /// back to an ordinal comparison of the raw strings.
    /// </summary>
    internal static bool IsNewer(string candidate, string current)
    {
        if (Version.TryParse(Normalize(candidate), out var c) &&
            Version.TryParse(Normalize(current), out var cur))
            return c > cur;
        return string.CompareOrdinal(candidate, current) > 0;
    }

    private static string Normalize(string v)
    {
        // Drops any suffix after the first '-' for multi-part versions: "1.2.3-beta" becomes
        // "1.2.3".
        var hasPre = v.Split('-')[0];
        var parts = hasPre.Split('.');
        // Version.TryParse needs at least two components, so a bare "5" becomes "5.0".
        return parts.Length == 1 ? v + ".0" : string.Join(".", parts);
    }

    /// <summary>
    /// Carries either a version and URL or an Error message back to the two public callers.
    /// </summary>
    private readonly struct FetchResult
    {
        public string? LatestVersion { get; init; }
        public string? ReleaseUrl { get; init; }
        public string? Error { get; init; }
    }
}
