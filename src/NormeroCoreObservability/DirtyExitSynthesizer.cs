/*
 * Marks earlier sessions that ended without a recorded exit. It appends a synthetic crash line to
 * their main.jsonl and stamps their session.json. ScanAndSynthesize walks every subfolder of the
 * sessions root except the current session and counts the successes of TrySynthesizeOne. A session
 * qualifies when session.json parses to an object with no non-null exitCode and main.jsonl holds
 * no crash line yet. Marker files then choose the reason: WER import, with the dump name read from
 * the marker, then launcher killed, otherwise a plain dirty exit.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Normero.Core.Observability
{
    // synthesizer — .wer marker, adoptace native crashů.
    public static class DirtyExitSynthesizer
    {
        /// <returns>Počet session, u nichž byl dopsán synthetic crash line.</returns>
        public static int ScanAndSynthesize(string sessionsRootDir, string? currentSessionId)
        {
            // A missing or empty root, or a folder list that cannot be read, yields 0 instead of
            // an exception.
            if (string.IsNullOrEmpty(sessionsRootDir) || !Directory.Exists(sessionsRootDir))
                return 0;

            string[] sessionDirs;
            try
            {
                sessionDirs = Directory.GetDirectories(sessionsRootDir);
            }
            catch
            {
                return 0;
            }

            int synthesized = 0;
            foreach (var sessionDir in sessionDirs)
            {
                var leafName = Path.GetFileName(sessionDir);
                // The running session has no exit code yet, so it is skipped by folder name; a
                // null currentSessionId skips nothing.
                if (leafName == currentSessionId)
                    continue;

                try
                {
                    // A failure in one folder is swallowed so the remaining sessions are still
                    // scanned.
                    if (TrySynthesizeOne(sessionDir))
                        synthesized++;
                }
                catch
                {
                }
            }
            return synthesized;
        }

        private static bool TrySynthesizeOne(string sessionDir)
        {
            var sessionJson = Path.Combine(sessionDir, "session.json");
            if (!File.Exists(sessionJson))
                return false;

            System.Collections.Generic.Dictionary<string, object?> loaded;
            try
            {
                using var fs = File.OpenRead(sessionJson);
                using var doc = JsonDocument.Parse(fs);
                var dict = FlattenTopLevel(doc.RootElement);
                if (dict is null)
                    return false;
                loaded = dict;
            }
            catch
            {
                return false;
            }

            // Any non-null exitCode, including 0 or the -1 written below, means the session closed
            // normally or was already handled.
            if (loaded.TryGetValue("exitCode", out var exitVal) && exitVal is not null)
                return false;

            var mainJsonl = Path.Combine(sessionDir, "main.jsonl");
            // This check keeps a repeat scan from appending a second line, e.g. when the
            // session.json rewrite below failed on an earlier run.
            if (AlreadyHasCrashLine(mainJsonl))
                return false;

            // Falls back to the folder name only when the key is absent; a present non-string
            // value gives null, which becomes "unknown" in the signal.
            var sessionId = loaded.TryGetValue("sessionId", out var sv) ? sv as string : Path.GetFileName(sessionDir);
            var userHash = loaded.TryGetValue("userHash", out var uv) ? uv as string : null;
            // build becomes "unknown" both when the key is absent and when its value is not a
            // string.
            var build = loaded.TryGetValue("build", out var bv) ? bv as string ?? "unknown" : "unknown";
            var werMarker = Path.Combine(sessionDir, ".wer_imported.flag");
            var launcherMarker = Path.Combine(sessionDir, ".launcher_killed.flag");

            string? nativeDump = null;
            string exitReason;
            string componentCrash;
            if (File.Exists(werMarker))
            {
                exitReason = "NativeCrash";
                componentCrash = "crash.wer_import";
                try
                {
                    // The marker's trimmed content is taken as a dump name inside the crashes
                    // folder; empty content leaves no dump reference.
                    var dumpRel = File.ReadAllText(werMarker).Trim();
                    if (!string.IsNullOrEmpty(dumpRel))
                        nativeDump = Path.Combine("crashes", dumpRel);
                }
                catch
                {
                }
            }
            else if (File.Exists(launcherMarker))
            {
                exitReason = "LauncherKilled";
                componentCrash = "crash.launcher_killed";
            }
            else
            {
                exitReason = "DirtyExit";
                componentCrash = "crash.dirty_exit";
            }

            // The timestamp is the scan time, and ThreadId is 0 because no thread of the ended
            // process is known.
            var sig = new Signal(
                TimestampUtc: DateTime.UtcNow,
                SessionId: sessionId ?? "unknown",
                UserHash: userHash,
                Build: build,
                Kind: SignalKind.Crash,
                Ids: null,
                Component: componentCrash,
                ThreadId: 0,
                Payload: new CrashPayload(
                    Fault: exitReason,
                    Module: null,
                    HResult: null,
                    DumpRelativePath: nativeDump,
                    StackTextRelativePath: null,
                    PrecedingSignals: 0));

            try
            {
                // FileMode.Append creates main.jsonl if it is missing; a failed write returns
                // false so the session is not counted and session.json is left as it was.
                var line = Serialization.SignalSerializer.ToJsonLine(sig);
                using Stream appendStream = new FileStream(mainJsonl, FileMode.Append, FileAccess.Write, FileShare.Read);
                using var sw = new StreamWriter(appendStream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)) { NewLine = "\n" };
                sw.WriteLine(line);
            }
            catch
            {
                return false;
            }

            try
            {
                // Existing endTime is kept, otherwise it is filled with the scan time in
                // round-trip format; a failure here still returns true because the crash line was
                // written.
                loaded["exitCode"] = -1;
                if (!loaded.ContainsKey("endTime") || loaded["endTime"] is null)
                    loaded["endTime"] = DateTime.UtcNow.ToString("O");
                var json = JsonSerializer.Serialize(
                    loaded,
                    new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(sessionJson, json);
            }
            catch
            {
            }

            return true;
        }

        private static bool AlreadyHasCrashLine(string mainJsonl)
        {
            if (!File.Exists(mainJsonl))
                return false;
            try
            {
                // FileShare.ReadWrite allows reading a log that another handle still has open for
                // writing.
                using var fs = new FileStream(mainJsonl, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                string? line;
                while ((line = sr.ReadLine()) is not null)
                {
                    // Detection is a plain ordinal substring test on each line for the compact
                    // "kind":"crash" pair, without JSON parsing.
                    if (line.IndexOf("\"kind\":\"crash\"", StringComparison.Ordinal) >= 0)
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        private static System.Collections.Generic.Dictionary<string, object?>? FlattenTopLevel(JsonElement root)
        {
            // A root that is not an object returns null, which TrySynthesizeOne treats as no
            // session.
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            var dict = new System.Collections.Generic.Dictionary<string, object?>();
            // Numbers that fit a long are kept as long and others as double, e.g. 3 becomes 3L and
            // 2.5 stays 2.5; cloned elements stay valid after the JsonDocument is disposed.
            foreach (var prop in root.EnumerateObject())
            {
                // Top-level values only: nested objects and arrays are kept as cloned JSON elements
                // so they round-trip when session.json is rewritten.
                dict[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString(),
                    JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? (object)l : prop.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Null => null,
                    JsonValueKind.Object or JsonValueKind.Array => prop.Value.Clone(),
                    _ => null
                };
            }
            return dict;
        }
    }
}
