/*
 * Defines the persisted update-notification record and the store that reads and writes it as
 * indented JSON. Load returns a default state when the file is missing or unreadable. Save writes
 * a temporary file and moves it over the real one. Both methods swallow their exceptions, so
 * callers in the update service and installer never see file or lock failures. Each call opens its
 * own named mutex and releases it only if it was actually acquired.
 */
namespace Normero.Core.Distribution;

using System.Text.Json;
using System.Text.Json.Serialization;
using Normero.Core.Infrastructure.Services;

/// <summary>
/// Persistent update-notification state at %LOCALAPPDATA%\Normero\update-state.json.
/// Access is guarded by a named Mutex, waited on for up to two seconds before
/// proceeding regardless.
/// </summary>
public sealed class UpdateState
{
    /// <summary>
    /// Explicit camelCase names fix the on-disk keys regardless of serializer options.
    /// </summary>
    [JsonPropertyName("lastCheckedUtc")] public DateTime? LastCheckedUtc { get; set; }
    [JsonPropertyName("lastSeenVersion")] public string? LastSeenVersion { get; set; }
    [JsonPropertyName("snoozedVersion")] public string? SnoozedVersion { get; set; }
    [JsonPropertyName("snoozedUntilUtc")] public DateTime? SnoozedUntilUtc { get; set; }
    [JsonPropertyName("lastUpdateAttemptUtc")] public DateTime? LastUpdateAttemptUtc { get; set; }
    [JsonPropertyName("lastUpdateAttemptVersion")] public string? LastUpdateAttemptVersion { get; set; }
    /// <summary>
    /// The generated PowerShell launcher writes this same lastUpdateError key after a failed Yak
    /// install, so renaming it would break that hand-off.
    /// </summary>
    [JsonPropertyName("lastUpdateError")] public string? LastUpdateError { get; set; }
    /// <summary>Package query address; unset means the public package server.</summary>
    [JsonPropertyName("packageUrl")] public string? PackageUrl { get; set; }
}

internal static class UpdateStateStore
{
    /// <summary>
    /// The Global\ prefix puts the mutex in the machine-wide namespace, so every session shares one
    /// lock.
    /// </summary>
    private const string MutexName = @"Global\NormeRo_UpdateStateMutex";

    private static readonly string StateDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Normero");

    private static readonly string StatePath = Path.Combine(StateDir, "update-state.json");

    /// <summary>
    /// Null properties are left out of the file; Load reads missing keys back as null, so the two
    /// sides agree.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static UpdateState Load()
    {
        using var mutex = TryOpenMutex();
        bool hadMutex = false;
        try
        {
            // False on timeout or when no mutex could be created; the read then continues without
            // holding the lock.
            hadMutex = mutex?.WaitOne(TimeSpan.FromSeconds(2)) == true;
            if (!File.Exists(StatePath)) return new UpdateState();
            var json = File.ReadAllText(StatePath);
            // A file holding the JSON literal null also yields a fresh state.
            return JsonSerializer.Deserialize<UpdateState>(json) ?? new UpdateState();
        }
        catch (AbandonedMutexException)
        {
            // A holder died mid-access; re-read what we can and fall back to
            // a fresh state if the file cannot be parsed.
            try
            {
                if (!File.Exists(StatePath)) return new UpdateState();
                return JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(StatePath)) ?? new UpdateState();
            }
            catch { return new UpdateState(); }
        }
        catch
        {
            // Parse or I/O failures make a corrupt file behave like a first run. The next Save
            // then overwrites it.
            return new UpdateState();
        }
        finally
        {
            // ReleaseMutex throws when the caller does not own the mutex, hence the hadMutex
            // check.
            if (hadMutex) mutex?.ReleaseMutex();
        }
    }

    public static void Save(UpdateState state)
    {
        using var mutex = TryOpenMutex();
        bool hadMutex = false;
        try
        {
            hadMutex = mutex?.WaitOne(TimeSpan.FromSeconds(2)) == true;
            if (!Directory.Exists(StateDir)) Directory.CreateDirectory(StateDir);
            var json = JsonSerializer.Serialize(state, JsonOpts);
            // Writing to a sibling .tmp and moving it over the target replaces the state file in
            // one step instead of rewriting it in place.
            var tmp = StatePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, StatePath, overwrite: true);
        }
        catch (AbandonedMutexException)
        {
            // A holder died mid-access; write the state directly.
            try
            {
                if (!Directory.Exists(StateDir)) Directory.CreateDirectory(StateDir);
                File.WriteAllText(StatePath, JsonSerializer.Serialize(state, JsonOpts));
            }
            catch { }
        }
        catch
        {
            // fail-silent on IO; never throw into the panel
        }
        finally
        {
            if (hadMutex) mutex?.ReleaseMutex();
        }
    }

    /// <summary>
    /// Returns null when the mutex cannot be created; Load and Save then run unlocked.
    /// </summary>
    private static Mutex? TryOpenMutex()
    {
        try { return new Mutex(initiallyOwned: false, name: MutexName); }
        catch { return null; }
    }
}
