/*
 * Owns the per-process session folder under local app data. `InitializeRhinoSession` names a
 * `rhino_<timestamp>_<4 hex>` folder, creates it with `panels`, `crashes` and `pending_upload`
 * subfolders, writes `session.json`, and connects the observability runtime to the folder's
 * `main.jsonl`. It then starts background pruning, crash import and dirty-exit scanning. Panel
 * sessions and wind runs are nested under that folder and start it on demand. All session state is
 * static and guarded by `_lock`, and the path getters return null until a session exists.
 * `ShutdownAsync` flushes the runtime and stamps `endTime` and, if `MarkCleanShutdown` ran,
 * `exitCode` into `session.json`. `SessionRetention` deletes old session folders.
 */
using Normero.Core.Observability;
using Normero.Core.Observability.Sinks;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Normero.Core.Infrastructure.Services
{
    public static class SessionManager
    {
        /// <summary>
        /// Session folders live under local (non-roaming) app data. The telemetry id file in
        /// `GetOrCreateUserHash` lives under roaming app data instead.
        /// </summary>
        private static readonly string BaseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Normero");

        private static readonly string SessionsDir = Path.Combine(BaseDir, "sessions");
        /// <summary>
        /// Guards the session ids and paths, start time, clean exit code and version override.
        /// Monitor locks are re-entrant, so the methods that hold it can still call
        /// `InitializeRhinoSession`, which locks again.
        /// </summary>
        private static readonly object _lock = new object();

        public const int SessionSchemaVersion = 2;

        /// <summary>
        /// Assigned at the start of `InitializeRhinoSession`, before any disk work, so these stay
        /// set even when folder creation fails.
        /// </summary>
        private static string _rhinoSessionId;
        private static string _rhinoSessionPath;
        private static string _currentPanelSessionId;
        private static string _currentPanelSessionPath;

        /// <summary>
        /// Stays null unless `MarkCleanShutdown` runs; `FinalizeSessionMetadata` writes `exitCode`
        /// only when it has a value.
        /// </summary>
        private static int? _cleanExitCode;
        private static DateTime? _sessionStartUtc;
        private static string _pluginVersion;
        private static string _pluginVersionOverride;

        /// <summary>
        /// The override takes effect only if set before `InitializeRhinoSession`, because the
        /// resolved version is cached there and reused for the runtime context.
        /// </summary>
        public static void SetPluginVersionOverride(string version)
        {
            lock (_lock)
            {
                _pluginVersionOverride = version;
            }
        }

        /// <summary>
        /// Each call starts a new session and forgets any panel session, so panel ids never point
        /// into an earlier session folder.
        /// </summary>
        public static void InitializeRhinoSession()
        {
            lock (_lock)
            {
                var now = DateTime.Now;
                // Second resolution plus four GUID hex characters; two sessions started in the
                // same second differ only by that suffix.
                var timestamp = now.ToString("yyyy-MM-dd_HH-mm-ss");
                var sid = Guid.NewGuid().ToString("N").Substring(0, 4);
                _rhinoSessionId = "rhino_" + timestamp + "_" + sid;
                _rhinoSessionPath = Path.Combine(SessionsDir, _rhinoSessionId);
                _currentPanelSessionId = null;
                _currentPanelSessionPath = null;

                _cleanExitCode = null;
                _sessionStartUtc = DateTime.UtcNow;

                // All disk and observability failures are swallowed. Ids and paths stay set, so
                // getters can return a path that does not exist on disk.
                try
                {
                    if (!Directory.Exists(SessionsDir))
                    {
                        Directory.CreateDirectory(SessionsDir);
                    }

                    if (!Directory.Exists(_rhinoSessionPath))
                    {
                        Directory.CreateDirectory(_rhinoSessionPath);
                    }

                    // Holds the folders named by `CreatePanelSession`.
                    var legacyPanels = Path.Combine(_rhinoSessionPath, "panels");
                    if (!Directory.Exists(legacyPanels))
                    {
                        Directory.CreateDirectory(legacyPanels);
                    }

                    EnsureSubdir("crashes");
                    EnsureSubdir("pending_upload");

                    // Must run before `InitializeObservabilityRuntime`, which reuses the
                    // `_pluginVersion` this call caches.
                    WriteSessionMetadata(_rhinoSessionPath);

                    InitializeObservabilityRuntime(_rhinoSessionPath);
                }
                catch
                {
                }
            }

            // Runs on the thread pool after the lock is released. The current session folder was
            // just written, so its last-write time is recent and the 30-day cutoff skips it.
            try
            {
                _ = System.Threading.Tasks.Task.Run(() =>
                    SessionRetention.PruneOlderThan(SessionsDir, retentionDays: 30,
                        keepIfContainsCrashDump: true, keepIfContainsPendingUpload: true));
            }
            catch { }

            try
            {
                string currentId = _rhinoSessionId ?? string.Empty;
                string werDumpsDir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "CrashDumps");
                // The import and the dirty-exit scan run one after the other on a single
                // background task, given the current session id.
                _ = System.Threading.Tasks.Task.Run(() =>
                {
                    Core.Observability.WerCrashImporter.Import(werDumpsDir, SessionsDir, currentId);
                    Core.Observability.DirtyExitSynthesizer.ScanAndSynthesize(SessionsDir, currentId);
                });
            }
            catch { }
        }

        /// <summary>
        /// Only names the panel session; its folder is created later by `EnsurePanelSessionPath`.
        /// If no Rhino session exists yet, one is started here.
        /// </summary>
        public static void CreatePanelSession()
        {
            lock (_lock)
            {
                EnsureRhinoSession();
                if (string.IsNullOrEmpty(_rhinoSessionPath))
                {
                    return;
                }

                var now = DateTime.Now;
                var timestamp = now.ToString("HH-mm-ss");
                var pid = Guid.NewGuid().ToString("N").Substring(0, 4);
                // The name uses time of day only, plus four hex characters, because it already
                // sits inside a dated Rhino session folder.
                var panelSessionId = "panel_" + timestamp + "_" + pid;
                var panelPath = Path.Combine(_rhinoSessionPath, "panels", panelSessionId);

                _currentPanelSessionId = panelSessionId;
                _currentPanelSessionPath = panelPath;
            }
        }

        /// <summary>
        /// Creates the panel folder on first use. Returns null when no panel session has been
        /// created or when folder creation throws.
        /// </summary>
        public static string EnsurePanelSessionPath()
        {
            lock (_lock)
            {
                if (string.IsNullOrEmpty(_currentPanelSessionPath))
                {
                    return null;
                }

                try
                {
                    if (!Directory.Exists(_currentPanelSessionPath))
                    {
                        Directory.CreateDirectory(_currentPanelSessionPath);
                    }
                }
                catch
                {
                    return null;
                }

                return _currentPanelSessionPath;
            }
        }

        public static string GetCurrentRhinoSessionPath()
        {
            lock (_lock)
            {
                return _rhinoSessionPath;
            }
        }

        public static string GetCurrentRhinoSessionId()
        {
            lock (_lock)
            {
                return _rhinoSessionId;
            }
        }

        public static string GetCurrentPanelSessionPath()
        {
            lock (_lock)
            {
                return _currentPanelSessionPath;
            }
        }

        public static string GetCurrentPanelSessionId()
        {
            lock (_lock)
            {
                return _currentPanelSessionId;
            }
        }

        /// <summary>
        /// Only combines paths: it returns null before a session exists and creates no file or
        /// folder.
        /// </summary>
        public static string GetLogPath(string logFileName)
        {
            var sessionPath = GetCurrentRhinoSessionPath();
            if (string.IsNullOrEmpty(sessionPath))
            {
                return null;
            }

            return Path.Combine(sessionPath, logFileName);
        }

        /// <summary>
        /// This is the same file the `FileSink` in `InitializeObservabilityRuntime` writes to.
        /// </summary>
        public static string GetSignalLogPath() => GetLogPath("main.jsonl");
        public static string GetTraceLogPath() => GetLogPath("trace.jsonl");
        public static string GetMetricsLogPath() => GetLogPath("metrics.jsonl");
        public static string GetMlEventsLogPath() => GetLogPath("ml_events.jsonl");

        public static string GetCrashesDirectory()
        {
            var s = GetCurrentRhinoSessionPath();
            // Only null is checked here. After initialization the path is never empty, because it
            // is set by `Path.Combine`.
            return s == null ? null : Path.Combine(s, "crashes");
        }

        public static string GetPendingUploadDirectory()
        {
            var s = GetCurrentRhinoSessionPath();
            return s == null ? null : Path.Combine(s, "pending_upload");
        }

        public static string GetPanelAreaCalculationsPath()
        {
            var sessionPath = GetCurrentPanelSessionPath();
            if (string.IsNullOrEmpty(sessionPath))
            {
                return null;
            }

            return Path.Combine(sessionPath, "area-calculations");
        }

        /// <summary>
        /// Unlike panel sessions, the run folder is created at once, along with the intermediate
        /// `wind` folder. Creation errors are not caught and reach the caller. Names follow
        /// `run_yyyyMMdd_HHmmss_&lt;6 hex&gt;`.
        /// </summary>
        public static string CreateWindSessionFolder()
        {
            lock (_lock)
            {
                EnsureRhinoSession();

                // The `no-session` folder is used only when the session path is still null after
                // `EnsureRhinoSession`.
                var rootSessionPath = _rhinoSessionPath ?? Path.Combine(BaseDir, "sessions", "no-session");
                var windRoot = Path.Combine(rootSessionPath, "wind");

                var now = DateTime.Now;
                var timestamp = now.ToString("yyyyMMdd_HHmmss");
                var guid = Guid.NewGuid().ToString("N").Substring(0, 6);
                var runName = "run_" + timestamp + "_" + guid;
                var runPath = Path.Combine(windRoot, runName);

                if (!Directory.Exists(runPath))
                {
                    Directory.CreateDirectory(runPath);
                }

                return runPath;
            }
        }

        public static string GetBaseDirectory()
        {
            return BaseDir;
        }

        public static string GetSessionsDirectory()
        {
            return SessionsDir;
        }

        public static SessionContext Context => SessionContext.Current;

        /// <summary>
        /// Only records the code; nothing reaches disk until `ShutdownAsync`.
        /// </summary>
        public static void MarkCleanShutdown(int exitCode)
        {
            lock (_lock)
            {
                _cleanExitCode = exitCode;
            }
        }

        /// <summary>
        /// Copies the state under the lock, then does the slow work outside it. The runtime gets 2
        /// s to shut down before `session.json` is finalized. It returns immediately if no session
        /// was ever started.
        /// </summary>
        public static async Task ShutdownAsync()
        {
            string sessionPath;
            DateTime? start;
            int? exit;

            lock (_lock)
            {
                sessionPath = _rhinoSessionPath;
                start = _sessionStartUtc;
                exit = _cleanExitCode;
            }

            if (string.IsNullOrEmpty(sessionPath))
            {
                return;
            }

            try
            {
                await Runtime.ShutdownAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
            catch { }

            try
            {
                FinalizeSessionMetadata(sessionPath, start, exit);
            }
            catch { }
        }

        /// <summary>
        /// Called by methods already holding `_lock`; the nested lock in `InitializeRhinoSession`
        /// is allowed by re-entrancy.
        /// </summary>
        private static void EnsureRhinoSession()
        {
            if (!string.IsNullOrEmpty(_rhinoSessionPath))
            {
                return;
            }

            InitializeRhinoSession();
        }

        /// <summary>
        /// The caller holds `_lock`. Any exception reaches the catch in `InitializeRhinoSession`
        /// and stops the remaining setup steps.
        /// </summary>
        private static void EnsureSubdir(string name)
        {
            if (string.IsNullOrEmpty(_rhinoSessionPath)) return;
            var dir = Path.Combine(_rhinoSessionPath, name);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }

        private static void WriteSessionMetadata(string sessionPath)
        {
            try
            {
                string rhinoVersion = $"{Rhino.RhinoApp.ExeVersion}.{Rhino.RhinoApp.ExeServiceRelease}";
                string os = RuntimeInformation.OSDescription;
                string machine = Environment.MachineName;
                string user = Environment.UserName;

                // Cached for `InitializeObservabilityRuntime` so the version is resolved once per
                // session.
                _pluginVersion = ResolvePluginVersion();

                // `exitCode` and `endTime` start as null and are filled by
                // `FinalizeSessionMetadata`. The `gpu` entry comes from `SafeGpuDescription` and
                // may be replaced by the background probe.
                var meta = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["schema"] = SessionSchemaVersion,
                    ["sessionId"] = _rhinoSessionId,
                    ["pid"] = Process.GetCurrentProcess().Id,
                    ["startTime"] = (_sessionStartUtc?.ToString("O")) ?? DateTime.UtcNow.ToString("O"),
                    ["rhinoVersion"] = rhinoVersion,
                    ["rhinoSdkVersion"] = SafeSdkVersion(),
                    ["build"] = _pluginVersion,
                    ["os"] = os,
                    ["machineName"] = machine,
                    ["user"] = user,
                    ["userHash"] = GetOrCreateUserHash(),
                    ["cpu"] = SafeCpuDescription(),
                    ["gpu"] = SafeGpuDescription(),
                    ["ram_mb"] = SafeTotalRamMb(),
                    ["features"] = new System.Collections.Generic.Dictionary<string, bool>
                    {
                        ["optix"] = false,
                        ["lbwind"] = false,
                    },
                    ["consent"] = new System.Collections.Generic.Dictionary<string, bool>
                    {
                        ["telemetry"]   = LogConfig.Instance.ConsentTelemetry,
                        ["ml_events"]   = LogConfig.Instance.ConsentMlEvents,
                        ["crash_upload"] = LogConfig.Instance.ConsentCrashUpload,
                    },
                    ["exitCode"] = null,
                    ["endTime"] = null,
                };

                // These options have no naming policy, so the dictionary keys are written exactly
                // as given.
                var json = JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true });
                var sessionJsonPath = Path.Combine(sessionPath, "session.json");
                File.WriteAllText(sessionJsonPath, json);

                // Runs the WMI query on the thread pool, so session start does not wait for it.
                ProbeGpuAndPatchAsync(sessionJsonPath);
            }
            catch { }
        }

        /// <summary>
        /// Returns void without awaiting the task. The rewrite takes `_lock`, so it waits until
        /// `InitializeRhinoSession` has released it. It does nothing when no GPU name is found.
        /// Values deserialize as `JsonElement` and serialize back unchanged, so only `gpu` changes.
        /// </summary>
        private static void ProbeGpuAndPatchAsync(string sessionJsonPath)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                string gpu;
                try { gpu = QueryGpuViaWmi(); }
                catch { gpu = "unknown"; }

                if (string.IsNullOrEmpty(gpu) || gpu == "unknown") return;

                lock (_lock)
                {
                    try
                    {
                        if (!System.IO.File.Exists(sessionJsonPath)) return;
                        var raw = System.IO.File.ReadAllText(sessionJsonPath);
                        var dict = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(raw);
                        if (dict == null) return;
                        dict["gpu"] = gpu;
                        var newJson = System.Text.Json.JsonSerializer.Serialize(dict,
                            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                        System.IO.File.WriteAllText(sessionJsonPath, newJson);
                    }
                    catch { }
                }
            });
        }

        private static string QueryGpuViaWmi()
        {
            using (var searcher = new ManagementObjectSearcher(
                "SELECT Name, AdapterRAM, DriverVersion FROM Win32_VideoController"))
            {
                var names = new System.Collections.Generic.List<string>();
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    var name = obj["Name"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(name)) { names.Add(name.Trim()); obj.Dispose(); }
                }
                // Names of several adapters are joined, as in "A | B"; with no named adapter the
                // result is "unknown".
                return names.Count > 0 ? string.Join(" | ", names) : "unknown";
            }
        }

        /// <summary>
        /// Reads, changes and rewrites `session.json`. A missing, unreadable or null-deserializing
        /// file leaves it untouched, and write errors reach `ShutdownAsync`, which swallows them.
        /// </summary>
        private static void FinalizeSessionMetadata(string sessionPath, DateTime? start, int? exitCode)
        {
            var path = Path.Combine(sessionPath, "session.json");
            if (!File.Exists(path))
            {
                return;
            }

            System.Collections.Generic.Dictionary<string, object> meta;
            try
            {
                var raw = File.ReadAllText(path);
                meta = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(raw);
            }
            catch
            {
                return;
            }
            if (meta == null)
            {
                return;
            }

            meta["endTime"] = DateTime.UtcNow.ToString("O");
            if (exitCode.HasValue)
            {
                meta["exitCode"] = exitCode.Value;
            }

            var json = JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// Builds the session context and a composite sink that writes to `main.jsonl` and to an
        /// in-memory ring. It starts the runtime with the configured emit flag, then registers the
        /// ring. Any failure is swallowed, and the runtime is left as it was.
        /// </summary>
        private static void InitializeObservabilityRuntime(string sessionPath)
        {
            try
            {
                var userHash = GetOrCreateUserHash();
                var pluginVersion = _pluginVersion ?? ResolvePluginVersion();
                var rhinoVersion = $"{Rhino.RhinoApp.ExeVersion}.{Rhino.RhinoApp.ExeServiceRelease}";
                var sdkVersion = SafeSdkVersion();
                var os = RuntimeInformation.OSDescription;

                var ctx = new SessionContext(
                    SessionId:       _rhinoSessionId ?? "unknown",
                    UserHash:        userHash,
                    Build:           pluginVersion,
                    RhinoVersion:    rhinoVersion,
                    RhinoSdkVersion: sdkVersion,
                    OsDescription:   os,
                    SessionRootPath: sessionPath,
                    Consent:         new ConsentFlags(
                        Telemetry:   LogConfig.Instance.ConsentTelemetry,
                        MlEvents:    LogConfig.Instance.ConsentMlEvents,
                        CrashUpload: LogConfig.Instance.ConsentCrashUpload));

                var mainPath = Path.Combine(sessionPath, "main.jsonl");
                var fileSink = new FileSink(mainPath, 4096);
                var ring = new RingSink(2048);
                var sink = new CompositeSink(fileSink, ring);

                Runtime.Initialize(ctx, sink, emitEnabled: LogConfig.Instance.ObservabilityEmitNewSignals);
                Runtime.SetRingSink(ring);
            }
            catch { }
        }

        /// <summary>
        /// Lookup order: explicit override, then a loaded assembly named NormeRo
        /// (case-insensitive), then the executing assembly, and finally "0.0.0".
        /// </summary>
        private static string ResolvePluginVersion()
        {
            // The override is read under the lock. Calls from `WriteSessionMetadata` already hold
            // it, which is allowed because the lock is re-entrant.
            string overrideVersion;
            lock (_lock)
            {
                overrideVersion = _pluginVersionOverride;
            }
            if (!string.IsNullOrEmpty(overrideVersion))
            {
                return overrideVersion;
            }

            try
            {
                // The first loaded assembly whose name matches wins. Assemblies that cannot be
                // inspected end the scan and fall through to the executing assembly.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var name = asm.GetName().Name;
                    if (string.Equals(name, "NormeRo", StringComparison.OrdinalIgnoreCase))
                    {
                        return asm.GetName().Version?.ToString() ?? "0.0.0";
                    }
                }
            }
            catch { }

            try
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
            }
            catch
            {
                return "0.0.0";
            }
        }

        private static string SafeSdkVersion()
        {
            try
            {
                return typeof(Rhino.RhinoApp).Assembly.GetName().Version?.ToString() ?? "unknown";
            }
            catch { return "unknown"; }
        }

        private static string SafeCpuDescription()
        {
            try
            {
                // Logical processor count plus the process architecture, for example "8c X64".
                return $"{Environment.ProcessorCount}c {RuntimeInformation.ProcessArchitecture}";
            }
            catch { return "unknown"; }
        }

        private static string SafeGpuDescription()
        {
            // Always "unknown" here; `ProbeGpuAndPatchAsync` fills in the real name when WMI finds
            // one.
            return "unknown";
        }

        private static long SafeTotalRamMb()
        {
            try
            {
                var info = GC.GetGCMemoryInfo();
                // Integer division truncates to whole MiB: 17,179,869,184 bytes gives 16384. It
                // returns 0 if the call throws.
                return info.TotalAvailableMemoryBytes / (1024 * 1024);
            }
            catch { return 0; }
        }

        private static string _cachedUserHash;
        private static readonly object _userHashLock = new object();
        /// <summary>
        /// Double-checked: the fast path reads the cache without locking, and the check is repeated
        /// under `_userHashLock` so only one thread creates the id file. If the file cannot be read
        /// or written, a fresh GUID is hashed and cached for this process only, so the hash differs
        /// on the next run.
        /// </summary>
        private static string GetOrCreateUserHash()
        {
            if (_cachedUserHash != null) return _cachedUserHash;
            lock (_userHashLock)
            {
                if (_cachedUserHash != null) return _cachedUserHash;

                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Normero");
                var idFile = Path.Combine(dir, "telemetry_id");

                string id;
                try
                {
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    if (File.Exists(idFile))
                    {
                        id = File.ReadAllText(idFile).Trim();
                    }
                    else
                    {
                        id = Guid.NewGuid().ToString();
                        File.WriteAllText(idFile, id);
                    }
                }
                catch
                {
                    id = Guid.NewGuid().ToString();
                }

                // Hashes the id's UTF-8 bytes by XOR-ing each byte into a 64-bit value and then
                // multiplying by a fixed constant. Only the hash leaves this method, never the raw
                // id.
                var bytes = Encoding.UTF8.GetBytes(id);
                ulong hash = 14695981039346656037UL;
                foreach (var b in bytes)
                {
                    hash ^= b;
                    hash *= 1099511628211UL;
                }
                // "x12" pads to at least 12 hex digits and `Substring` keeps the first 12. A full
                // 16-digit value loses its last four digits, and the result is always "u_" plus 12
                // hex characters.
                _cachedUserHash = "u_" + hash.ToString("x12").Substring(0, 12);
                return _cachedUserHash;
            }
        }
    }
}

namespace Normero.Core.Infrastructure.Services
{
    /// <summary>
    /// Deletes session folders older than a cutoff. Folders whose `crashes` or `pending_upload`
    /// child still has entries are kept when the flags ask for that.
    /// </summary>
    internal static class SessionRetention
    {
        public static void PruneOlderThan(string sessionsDir, int retentionDays,
            bool keepIfContainsCrashDump, bool keepIfContainsPendingUpload)
        {
            // Does nothing when the folder is missing or `retentionDays` is zero or negative.
            if (string.IsNullOrEmpty(sessionsDir) || !System.IO.Directory.Exists(sessionsDir)) return;
            if (retentionDays <= 0) return;

            // With 30 days, only folders whose own last-write time is more than 30 days before now
            // are considered.
            var cutoffUtc = DateTime.UtcNow - TimeSpan.FromDays(retentionDays);
            string[] sessions;
            try { sessions = System.IO.Directory.GetDirectories(sessionsDir); }
            catch { return; }

            // Every subfolder is checked, whatever its name. Each folder has its own try, so one
            // failed delete does not stop the rest.
            foreach (var path in sessions)
            {
                try
                {
                    var di = new System.IO.DirectoryInfo(path);
                    if (di.LastWriteTimeUtc >= cutoffUtc) continue;

                    if (keepIfContainsCrashDump && HasNonEmpty(path, "crashes")) continue;
                    if (keepIfContainsPendingUpload && HasNonEmpty(path, "pending_upload")) continue;

                    System.IO.Directory.Delete(path, recursive: true);
                }
                catch { }
            }
        }

        /// <summary>
        /// True when at least one file or folder exists. A listing error returns false, so that
        /// folder is treated as empty and may be deleted.
        /// </summary>
        private static bool HasNonEmpty(string sessionDir, string childName)
        {
            var dir = System.IO.Path.Combine(sessionDir, childName);
            if (!System.IO.Directory.Exists(dir)) return false;
            try { return System.IO.Directory.EnumerateFileSystemEntries(dir).GetEnumerator().MoveNext(); }
            catch { return false; }
        }
    }
}
