using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Rhino;

namespace Normero.Core.Infrastructure.Services
{
    /// <summary>
    /// Configuration for logging levels and specialized logging
    /// Loads from log_config.json in the session directory
    /// </summary>
    public sealed class LogConfig
    {
        /// <summary>
        /// The lock serialises reloads only; readers outside the lock may see the previous instance
        /// until the new one is assigned.
        /// </summary>
        private static readonly object _lock = new object();
        private static LogConfig? _instance;
        private static DateTime _lastLoadTime = DateTime.MinValue;
        /// <summary>
        /// Edits to the config file take effect within about this interval, with no restart needed.
        /// </summary>
        private static readonly TimeSpan ConfigReloadInterval = TimeSpan.FromSeconds(30); // Reload config every 30 seconds

        /// <summary>
        /// Minimum log level for normal logs (DEBUG, INFO, WARN, ERROR)
        /// </summary>
        [JsonPropertyName("minLogLevel")]
        public string MinLogLevel { get; set; } = "DEBUG";

        /// <summary>
        /// Per-component log level overrides. Component key matches PanelLogger source name
        /// (e.g. "PanelHandler", "WebViewHandler", or from ExtractSourceName when no component given).
        /// When a component is missing, MinLogLevel is used.
        /// </summary>
        [JsonPropertyName("componentLogLevels")]
        public Dictionary<string, string>? ComponentLogLevels { get; set; }

        /// <summary>
        /// Days to retain version-bumped log files (default 7)
        /// </summary>
        [JsonPropertyName("retentionDays")]
        public int RetentionDays { get; set; } = 7;

        /// <summary>
        /// Buffer size for log writes
        /// </summary>
        [JsonPropertyName("bufferSize")]
        public int BufferSize { get; set; } = 50;

        /// <summary>
        /// Flush interval in milliseconds
        /// </summary>
        [JsonPropertyName("flushIntervalMs")]
        public int FlushIntervalMs { get; set; } = 500;

        /// <summary>
        /// Specialized logging toggles
        /// </summary>
        [JsonPropertyName("specializedLogs")]
        public SpecializedLogsConfig? SpecializedLogs { get; set; }

        /// <summary>
        /// Unified observability stack toggles.
        /// </summary>
        [JsonPropertyName("observability")]
        public ObservabilityConfig? Observability { get; set; }

        /// <summary>
        /// Crash-dump controls.
        /// </summary>
        [JsonPropertyName("crashDumps")]
        public CrashDumpsConfig? CrashDumps { get; set; }

        /// <summary>
        /// Telemetry / upload consent flags. Default-off.
        /// </summary>
        [JsonPropertyName("consent")]
        public ConsentConfig? Consent { get; set; }

        /// <summary>Helper accessor — Observability.EmitNewSignals.</summary>
        public bool ObservabilityEmitNewSignals => Observability?.EmitNewSignals ?? true;
        /// <summary>Helper accessor — Observability.EmitLegacyLogEntry.</summary>
        public bool ObservabilityEmitLegacyLogEntry => Observability?.EmitLegacyLogEntry ?? true;
        /// <summary>Helper accessor — Observability.MirrorSpecialized.</summary>
        public bool ObservabilityMirrorSpecialized => Observability?.MirrorSpecialized ?? true;
        /// <summary>Helper accessor — Observability.CatchFirstChanceCritical.</summary>
        public bool ObservabilityCatchFirstChanceCritical => Observability?.CatchFirstChanceCritical ?? true;
        /// <summary>Helper accessor — Observability.InstallNativeExceptionGuard.</summary>
        public bool ObservabilityInstallNativeExceptionGuard => Observability?.InstallNativeExceptionGuard ?? false;

        /// <summary>Helper accessor — Consent.Telemetry.</summary>
        public bool ConsentTelemetry => Consent?.Telemetry ?? false;
        /// <summary>Helper accessor — Consent.MlEvents.</summary>
        public bool ConsentMlEvents => Consent?.MlEvents ?? false;
        /// <summary>Helper accessor — Consent.CrashUpload.</summary>
        public bool ConsentCrashUpload => Consent?.CrashUpload ?? false;

        /// <summary>Helper accessor — CrashDumps.Full.</summary>
        public bool CrashDumpsFull => CrashDumps?.Full ?? false;

        /// <summary>
        /// Gets or creates the singleton instance of LogConfig
        /// Reloads config from file periodically (every 30 seconds) to pick up changes
        /// </summary>
        public static LogConfig Instance
        {
            get
            {
                // Double-checked reload: the outer check avoids taking the lock on most reads, and
                // the inner check stops several threads that arrive together from each reloading
                // the file.
                var now = DateTime.UtcNow;
                if (_instance == null || (now - _lastLoadTime) >= ConfigReloadInterval)
                {
                    lock (_lock)
                    {
                        if (_instance == null || (DateTime.UtcNow - _lastLoadTime) >= ConfigReloadInterval)
                        {
                            // Each reload builds a new object instead of changing the old one, so
                            // callers holding an earlier instance keep a stable snapshot.
                            _instance = Load();
                            // The time is recorded even when Load fell back to defaults, so a
                            // missing or broken file is not retried until the next interval.
                            _lastLoadTime = DateTime.UtcNow;
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Loads LogConfig from log_config.json in the session directory
        /// Falls back to defaults if file doesn't exist or can't be read
        /// </summary>
        private static LogConfig Load()
        {
            try
            {
                var baseDir = SessionManager.GetBaseDirectory();
                var configPath = Path.Combine(baseDir, "log_config.json");

                if (!File.Exists(configPath))
                    return new LogConfig();

                var json = File.ReadAllText(configPath);
                // Tolerates hand-edited files: names in any letter case, comments and trailing
                // commas are all accepted.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                };

                // A JSON "null" document deserializes to null and is replaced by defaults.
                return JsonSerializer.Deserialize<LogConfig>(json, options) ?? new LogConfig();
            }
            catch
            {
                // Any error reading config → use defaults
                return new LogConfig();
            }
        }

        /// <summary>
        /// Parses a log level string to LogLevel enum
        /// </summary>
        public static LogLevel ParseLogLevel(string? value)
        {
            // Null, blank and unrecognised strings all map to DEBUG, the most verbose level, so a
            // typo in the file turns on more output, not less.
            if (string.IsNullOrWhiteSpace(value))
                return LogLevel.DEBUG;

            // Matching is case-insensitive and ignores surrounding whitespace, so " warn " parses
            // as WARN.
            return value.Trim().ToUpperInvariant() switch
            {
                "DEBUG" => LogLevel.DEBUG,
                "INFO" => LogLevel.INFO,
                "WARN" => LogLevel.WARN,
                "ERROR" => LogLevel.ERROR,
                _ => LogLevel.DEBUG
            };
        }

        /// <summary>
        /// Gets the minimum log level for a specific component.
        /// Uses ComponentLogLevels when present, otherwise MinLogLevel.
        /// </summary>
        public LogLevel GetMinLogLevelForComponent(string? component)
        {
            LogLevel globalMin = ParseLogLevel(MinLogLevel);
            if (string.IsNullOrWhiteSpace(component) || ComponentLogLevels == null)
                return globalMin;
            // The component key lookup follows the dictionary's default comparer, so it is
            // case-sensitive even though the property names in the file are not.
            if (!ComponentLogLevels.TryGetValue(component, out var levelStr))
                return globalMin;
            // A component entry replaces the global minimum outright; it may be more or less
            // verbose than MinLogLevel.
            return ParseLogLevel(levelStr);
        }

        // Helper properties for specialized logging checks
        public bool IsBridgeConnectionLogEnabled => SpecializedLogs?.BridgeConnection ?? true;
        public bool IsClusterGraphTimeoutLogEnabled => SpecializedLogs?.ClusterGraphTimeout ?? true;
        public bool IsOptixDebugLogEnabled => SpecializedLogs?.OptixDebug ?? true;
        public bool IsAcousticsLogEnabled => SpecializedLogs?.Acoustics ?? true;
        public bool IsSmartPlotsLogEnabled => SpecializedLogs?.SmartPlots ?? true;
        /// <summary>
        /// The SmartPlots sub-logs need both their own flag and the parent SmartPlots flag, so
        /// turning off smartPlots silences all three.
        /// </summary>
        public bool IsSmartPlotsGeneralLogEnabled => (SpecializedLogs?.SmartPlotsGeneral ?? true) && IsSmartPlotsLogEnabled;
        public bool IsSmartPlotsGeoLogEnabled => (SpecializedLogs?.SmartPlotsGeo ?? true) && IsSmartPlotsLogEnabled;
        public bool IsSmartPlotsOptimizeLogEnabled => (SpecializedLogs?.SmartPlotsOptimize ?? true) && IsSmartPlotsLogEnabled;
        public bool IsUrbanTemperatureLogEnabled => SpecializedLogs?.UrbanTemperature ?? true;
        public bool IsViewStudyLogEnabled => SpecializedLogs?.ViewStudy ?? true;
        public bool IsSunStudyLogEnabled => SpecializedLogs?.SunStudy ?? true;
        public bool IsWindSimulationLogEnabled => SpecializedLogs?.WindSimulation ?? true;

        /// <summary>
        /// Specialized logging configuration for different subsystems
        /// </summary>
        public sealed class SpecializedLogsConfig
        {
            /// <summary>
            /// A section that is present but leaves out a key keeps that key's default of true.
            /// </summary>
            [JsonPropertyName("bridgeConnection")]
            public bool BridgeConnection { get; set; } = true;

            [JsonPropertyName("clusterGraphTimeout")]
            public bool ClusterGraphTimeout { get; set; } = true;

            [JsonPropertyName("optixDebug")]
            public bool OptixDebug { get; set; } = true;

            [JsonPropertyName("acoustics")]
            public bool Acoustics { get; set; } = true;

            [JsonPropertyName("smartPlots")]
            public bool SmartPlots { get; set; } = true;

            [JsonPropertyName("smartPlotsGeneral")]
            public bool SmartPlotsGeneral { get; set; } = true;

            [JsonPropertyName("smartPlotsGeo")]
            public bool SmartPlotsGeo { get; set; } = true;

            [JsonPropertyName("smartPlotsOptimize")]
            public bool SmartPlotsOptimize { get; set; } = true;

            [JsonPropertyName("urbanTemperature")]
            public bool UrbanTemperature { get; set; } = true;

            [JsonPropertyName("viewStudy")]
            public bool ViewStudy { get; set; } = true;

            [JsonPropertyName("sunStudy")]
            public bool SunStudy { get; set; } = true;

            [JsonPropertyName("windSimulation")]
            public bool WindSimulation { get; set; } = true;
        }

        /// <summary>
        /// Observability stack toggles.
        /// </summary>
        public sealed class ObservabilityConfig
        {
            /// <summary>Emit unified Activity/Counter/Gauge/Histogram signals.</summary>
            [JsonPropertyName("emitNewSignals")]
            public bool EmitNewSignals { get; set; } = true;

            /// <summary>Keep the legacy LogEntry output alive.</summary>
            [JsonPropertyName("emitLegacyLogEntry")]
            public bool EmitLegacyLogEntry { get; set; } = true;

            /// <summary>Keep specialized loggers writing alongside the unified stream.</summary>
            [JsonPropertyName("mirrorSpecialized")]
            public bool MirrorSpecialized { get; set; } = true;

            /// <summary>Watch first-chance exceptions of known critical types. Default on.</summary>
            [JsonPropertyName("catchFirstChanceCritical")]
            public bool CatchFirstChanceCritical { get; set; } = true;

            /// <summary>Install <c>NativeExceptionGuard</c> hooks. Opt-in only.</summary>
            [JsonPropertyName("installNativeExceptionGuard")]
            public bool InstallNativeExceptionGuard { get; set; } = false;
        }

        /// <summary>
        /// Crash-dump toggles
        /// </summary>
        public sealed class CrashDumpsConfig
        {
            /// <summary>Capture full-heap dumps instead of summary. Off by default.</summary>
            [JsonPropertyName("full")]
            public bool Full { get; set; } = false;
        }

        /// <summary>
        /// Telemetry consent. Default-off. Set via log_config.json.
        /// </summary>
        public sealed class ConsentConfig
        {
            /// <summary>Allow telemetry uploads.</summary>
            [JsonPropertyName("telemetry")]
            public bool Telemetry { get; set; } = false;

            /// <summary>Allow ML-pipeline event uploads.</summary>
            [JsonPropertyName("mlEvents")]
            public bool MlEvents { get; set; } = false;

            /// <summary>Allow uploaded crash dumps (off by default).</summary>
            [JsonPropertyName("crashUpload")]
            public bool CrashUpload { get; set; } = false;
        }
    }
}
