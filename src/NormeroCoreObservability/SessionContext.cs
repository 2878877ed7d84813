/*
 * Holds the session envelope in one static slot; Runtime copies its session id, user hash and
 * build into every signal. The file also defines the consent flags and the trace-id triple that
 * signals carry.
 */
using System;

namespace Normero.Core.Observability;

/// <summary>
/// Per-session envelope fields: set once at plugin load, immutable thereafter.
/// </summary>
public sealed record SessionContext(
    string SessionId,
    string UserHash,
    string Build,
    string RhinoVersion,
    string RhinoSdkVersion,
    string OsDescription,
    string SessionRootPath,
    ConsentFlags Consent
)
{
    private static SessionContext? _current;

    /// <summary>
    /// Throws rather than returning null, so code that may run before setup should check
    /// IsInitialized first.
    /// </summary>
    public static SessionContext Current =>
        _current ?? throw new InvalidOperationException("SessionContext not initialized. Call Runtime.SetSessionContext during plugin load.");

    public static bool IsInitialized => _current != null;

    internal static void SetCurrent(SessionContext ctx) => _current = ctx;
}

public sealed record ConsentFlags(bool Telemetry, bool MlEvents, bool CrashUpload)
{
    /// <summary>
    /// Each access builds a new instance; records compare by value, so these still compare equal.
    /// </summary>
    public static ConsentFlags DenyAll => new(false, false, false);
    public static ConsentFlags AllowAll => new(true, true, true);
}

/// <summary>OTel trace identifiers extracted from Activity.Current.</summary>
public readonly record struct SpanIds(string TraceId, string SpanId, string? ParentId);
