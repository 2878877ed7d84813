using System;
using System.IO;

namespace Normero.Core.Observability;

/// <summary>
/// Best-effort importer for native-crash minidumps named
/// <c>Rhino.exe.{pid}.dmp</c>. Each dump whose PID matches the <c>pid</c>
/// recorded in an earlier session's <c>session.json</c> is moved into that
/// session's <c>crashes</c> folder. Core stays Rhino-agnostic; the caller
/// supplies the directories.
/// </summary>
public static class WerCrashImporter
{
    /// <summary>
    /// Marker file written into the session folder to indicate a crash dump
    /// has been imported, so tools can tell at a glance that a minidump is
    /// attached. The file's contents are the bare dump filename, e.g.
    /// <c>Rhino.exe.1234.dmp</c>.
    /// </summary>
    public const string ImportedFlagFile = ".wer_imported.flag";

    /// <summary>
    /// Scan <paramref name="werDumpsDir"/> for <c>Rhino.exe.*.dmp</c>,
    /// correlate each dump's PID against session directories under
    /// <paramref name="sessionsRootDir"/>, and move matched dumps into
    /// <c>{session}\crashes\</c>. Best-effort by design — a locked source,
    /// or a dump whose PID matches no recorded session, is left in place.
    /// </summary>
    /// <returns>Count of dumps successfully imported this call.</returns>
    public static int Import(string werDumpsDir, string sessionsRootDir, string currentSessionId)
    {
        // Missing or empty directories are a normal case and simply import nothing.
        if (string.IsNullOrEmpty(werDumpsDir) || !Directory.Exists(werDumpsDir))
        {
            return 0;
        }
        if (string.IsNullOrEmpty(sessionsRootDir) || !Directory.Exists(sessionsRootDir))
        {
            return 0;
        }

        string[] dumps;
        try
        {
            dumps = Directory.GetFiles(werDumpsDir, "Rhino.exe.*.dmp");
        }
        catch
        {
            return 0;
        }

        if (dumps.Length == 0)
        {
            return 0;
        }

        // Built once per call; with no recorded pids no dump can match, so the dump loop is
        // skipped.
        var pidIndex = BuildPidIndex(sessionsRootDir, currentSessionId);
        if (pidIndex.Count == 0)
        {
            return 0;
        }

        int imported = 0;
        foreach (var dumpPath in dumps)
        {
            try
            {
                // Dumps whose name does not carry a numeric third segment are left in place.
                if (!TryExtractPid(Path.GetFileName(dumpPath), out int pid))
                {
                    continue;
                }
                if (!pidIndex.TryGetValue(pid, out string? sessionDir))
                {
                    continue;
                }

                string crashDir = Path.Combine(sessionDir, "crashes");
                if (!Directory.Exists(crashDir))
                {
                    Directory.CreateDirectory(crashDir);
                }

                string dest = Path.Combine(crashDir, Path.GetFileName(dumpPath));
                // An existing destination file means this name was already imported; the source
                // stays in place rather than overwriting.
                if (File.Exists(dest))
                {
                    continue;
                }

                // Move (not copy) so each dump is imported exactly once. The flag
                // file sits alongside session.json rather than in the crashes
                // subfolder the dump lands in.
                File.Move(dumpPath, dest);
                // Written after the move, so the flag holds the name of the last dump imported
                // into that session.
                File.WriteAllText(Path.Combine(sessionDir, ImportedFlagFile), Path.GetFileName(dumpPath));
                imported++;
            }
            catch
            {
                // Swallow — a locked or partially written dump is left for a
                // later call. Never let an importer hiccup crash Rhino.
            }
        }

        return imported;
    }

    private static System.Collections.Generic.Dictionary<int, string> BuildPidIndex(
        string sessionsRootDir, string currentSessionId)
    {
        var index = new System.Collections.Generic.Dictionary<int, string>();
        string[] dirs;
        try
        {
            dirs = Directory.GetDirectories(sessionsRootDir);
        }
        catch
        {
            return index;
        }

        foreach (var dir in dirs)
        {
            // The current session is our own process — skip it, since dumps
            // are produced by some OTHER rhino.exe process.
            var name = Path.GetFileName(dir);
            // Exact match on the directory name against currentSessionId.
            if (name == currentSessionId)
            {
                continue;
            }

            var sessionJson = Path.Combine(dir, "session.json");
            if (!File.Exists(sessionJson))
            {
                continue;
            }

            try
            {
                using var stream = File.OpenRead(sessionJson);
                using var doc = System.Text.Json.JsonDocument.Parse(stream);
                if (!doc.RootElement.TryGetProperty("pid", out var pidElem))
                {
                    continue;
                }
                if (pidElem.ValueKind != System.Text.Json.JsonValueKind.Number)
                {
                    continue;
                }

                // Numbers that do not fit in Int32 or have a fraction are skipped; a duplicate pid
                // keeps the last directory enumerated.
                if (pidElem.TryGetInt32(out int pid))
                {
                    index[pid] = dir;
                }
            }
            catch
            {
                // Malformed session.json — skip and keep indexing others.
            }
        }

        return index;
    }

    private static bool TryExtractPid(string fileName, out int pid)
    {
        // Rhino.exe.1234.dmp -> split on '.' yields ["Rhino", "exe", "1234", "dmp"].
        pid = 0;
        var parts = fileName.Split('.');
        // "Rhino.exe.1234.dmp" gives 4 parts; any dotted suffix beyond that is ignored and
        // parts[2] is still read.
        if (parts.Length < 4)
        {
            return false;
        }
        return int.TryParse(parts[2], out pid);
    }
}
