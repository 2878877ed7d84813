/*
 * Turns one JSON text line into a LegacyLogEntry, reporting any failure through a false return
 * with entry left null instead of an exception.
 */
using System.Text.Json;

namespace Normero.Core.Observability;

/// <summary>
/// Canonical parser for the shared legacy line-log JSON payload.
/// </summary>
public static class LegacyLogEntryReader
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public static bool TryParseJsonLine(string? jsonLine, out LegacyLogEntry? entry)
    {
        entry = null;
        if (string.IsNullOrWhiteSpace(jsonLine))
            return false;

        try
        {
            entry = JsonSerializer.Deserialize<LegacyLogEntry>(jsonLine, Options);
            // A JSON literal null deserializes to null, so it counts as a failure; malformed JSON
            // falls through to the catch.
            return entry is not null;
        }
        catch
        {
            return false;
        }
    }
}
