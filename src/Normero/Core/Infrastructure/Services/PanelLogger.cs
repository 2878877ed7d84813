using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Normero.Core.Infrastructure.Services
{
    /// <summary>
    /// Sistema de logging para el panel web con rutas organizadas por sesión de Rhino.
    /// Estructura: %AppData%/Normero/logs/sessions/{rhino-pid}_{timestamp}/
    /// Permite ver logs de panel(es) y bridge en un único archivo por Rhino
    /// </summary>
    public static class PanelLogger
    {
        // ============================================
        // RUTAS HEREDADAS (fallback si no hay sesión)
        // ============================================
        private static readonly string LegacyBaseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Normero");
        private static readonly string LegacyLogFilePath = Path.Combine(LegacyBaseDir, "webpanel_debug.log");
        private static readonly string LegacyTimeoutLogFilePath = Path.Combine(LegacyBaseDir, "clustergraph_timeout_debug.log");
        private static readonly string LegacyBridgeLogFilePath = Path.Combine(LegacyBaseDir, "bridge_connection.log");
        private static readonly string DiagnosticsLogFilePath = Path.Combine(LegacyBaseDir, "diagnostics.log");
        
        /// <summary>
        /// Determina si se debe usar el sistema de sesiones o las rutas heredadas
        /// </summary>
        private static bool UseSessionPaths => !string.IsNullOrEmpty(SessionManager.GetCurrentRhinoSessionPath());
        
        /// <summary>
        /// Obtiene la ruta del log principal del panel
        /// Siempre resuelve fresco la implementación actual de sesión; si no hay sesión, retorna fallback heredado.
        /// </summary>
        private static string GetMainLogPath()
        {
            // A null from GetLogPath selects the legacy file. The path is resolved on every write,
            // so lines follow the session once one exists.
            return SessionManager.GetLogPath("main.jsonl") ?? LegacyLogFilePath;
        }
        
        /// <summary>
        /// Obtiene la ruta del log de timeouts del cluster graph
        /// </summary>
        private static string GetTimeoutLogPath()
        {
            return SessionManager.GetLogPath("clustergraph_timeout.jsonl") ?? LegacyTimeoutLogFilePath;
        }
        
        /// <summary>
        /// Obtiene la ruta del log de conexiones del bridge
        /// </summary>
        private static string GetBridgeLogPath()
        {
            return SessionManager.GetLogPath("bridge_connection.jsonl") ?? LegacyBridgeLogFilePath;
        }
        
        /// <summary>
        /// Obtiene la ruta del log de acústica
        /// </summary>
        private static string GetAcousticsLogPath()
        {
            return SessionManager.GetLogPath("acoustics.jsonl") ?? Path.Combine(LegacyBaseDir, "acoustics_debug.log");
        }

        /// <summary>
        /// Obtiene la carpeta de Smart Plots para esta sesión.
        /// Estructura: %AppData%/Normero/logs/sessions/{session}/smart-plots/
        /// </summary>
        private static string GetSmartPlotsFolderPath()
        {
            var sessionPath = SessionManager.GetCurrentRhinoSessionPath();
            if (string.IsNullOrEmpty(sessionPath))
            {
                // Fallback si no hay sesión
                return Path.Combine(LegacyBaseDir, "smart-plots");
            }
            // Smart Plots uses a folder rather than a single file, because each optimization run
            // writes its own files in it.
            return Path.Combine(sessionPath, "smart-plots");
        }

        /// <summary>
        /// Obtiene la ruta del log de estudio climático termico urbano
        /// </summary>
        private static string GetUrbanTemperatureLogPath()
        {
            return SessionManager.GetLogPath("climate_temperature.jsonl") ?? Path.Combine(LegacyBaseDir, "climate_temperature_debug.log");
        }

        /// <summary>
        /// Obtiene la ruta del log de estudio de visuales
        /// </summary>
        private static string GetViewStudyLogPath()
        {
            return SessionManager.GetLogPath("view_study.jsonl") ?? Path.Combine(LegacyBaseDir, "view_study_debug.log");
        }

        /// <summary>
        /// Obtiene la ruta del log del estudio de asoleo
        /// </summary>
        private static string GetSunStudyLogPath()
        {
            return SessionManager.GetLogPath("sun_study.jsonl") ?? Path.Combine(LegacyBaseDir, "sun_study_debug.log");
        }

        /// <summary>
        /// Obtiene la ruta del log del estudio de viento urbano CFD
        /// </summary>
        private static string GetWindSimulationLogPath()
        {
            return SessionManager.GetLogPath("wind_simulation.jsonl") ?? Path.Combine(LegacyBaseDir, "wind_simulation_debug.log");
        }

        // Configuración global
        // Habilita/deshabilita la salida a archivo; el nivel mínimo se resuelve
        // por componente en LogConfig.GetMinLogLevelForComponent().
        private static bool _enableFileOutput = true;

        /// <summary>
        /// Buffering mejora throughput y reduce contención en UI.
        /// </summary>
        private static bool _useBuffering = true;

        private static readonly object _configLock = new object();
        
        // Buffer para logs (batch writing para mejor rendimiento)
        private static readonly List<string> _logBuffer = new List<string>();
        private static readonly object _bufferLock = new object();
        private static readonly Timer _flushTimer;

        // Flush cadence derived from LogConfig.Instance.FlushIntervalMs;
        // clamped at >=100ms, 500ms when the config cannot be read.
        static PanelLogger()
        {
            int flushIntervalMs = 500;
            try
            {
                // Rejects intervals below 100 ms so the timer cannot fire constantly. For example,
                // a configured 50 ms becomes 100 ms, while 2000 ms is used as given.
                flushIntervalMs = Math.Max(100, LogConfig.Instance.FlushIntervalMs);
            }
            catch
            {
                // LogConfig singleton may not be initialized during very early boot;
                // fall through to the 500ms default.
            }

            // The timer is kept in a static field, so it stays rooted and keeps firing for the
            // life of the process. Its callback runs on a thread-pool thread, and the same period
            // is used for the first tick and every later one.
            _flushTimer = new Timer(FlushBuffer, null, flushIntervalMs, flushIntervalMs);
        }

        // Cleanup: eliminar carpetas de sesiones que superen RetentionDays (configurable)
        private static DateTime _lastCleanupTime = DateTime.MinValue;
        private static readonly object _cleanupLock = new object();
        private const int CLEANUP_INTERVAL_HOURS = 1;
        
        /// <summary>
        /// Establece el nivel mínimo de log
        /// </summary>
        public static void SetMinLogLevel(LogLevel level)
        {
            // Este toggle queda como no-op operativo por compatibilidad.
            // El nivel real se decide por componente vía LogConfig.
        }
        
        /// <summary>
        /// Habilita/deshabilita la salida a archivo
        /// </summary>
        public static void SetFileOutput(bool enabled)
        {
            lock (_configLock)
            {
                _enableFileOutput = enabled;
            }
        }
        
        /// <summary>
        /// Habilita/deshabilita buffering
        /// </summary>
        public static void SetBuffering(bool enabled)
        {
            lock (_configLock)
            {
                _useBuffering = enabled;
                if (!enabled)
                {
                    // The buffer is drained while the config lock is held, so queued lines are
                    // written before any caller sees buffering as off.
                    FlushBuffer(null); // Flush inmediato
                }
            }
        }
        
        /// <summary>
        /// Log principal del sistema - todos los logs de panel y bridge va aquí
        /// </summary>
        public static void Log(LogLevel level, string message, string component = null)
        {
            // Only the flag read is under the lock. A toggle that lands after this check does not
            // stop an entry that is already in progress.
            lock (_configLock)
            {
                // Early exit if file logging is disabled (fast path for disabled logging)
                if (!_enableFileOutput) return;
            }

            // 1. Check if log should be written based on Global Config
            // This allows components like "JsonEditor" to have their own log level (e.g. INFO)
            // even if the global level is WARN.
            // If component is null, uses global level.

            var config = LogConfig.Instance;
            LogLevel effectiveMinLevel = config.GetMinLogLevelForComponent(component);

            // This relies on LogLevel values being ordered by ascending severity.
            if (level < effectiveMinLevel)
            {
                return;
            }

            // Emit a structured Signal into the framework observability bus,
            // independent of whether the legacy text-formatted file emission runs.
            // Without an explicit component, the component is derived from the
            // message tag; unmatched messages are tagged 'panel'.
            string signalComponent = component ?? DeriveComponentFromMessage(message);
            // The signal is emitted after the file-output and level checks but before the legacy
            // gate, so turning off ObservabilityEmitLegacyLogEntry stops the file line and keeps
            // the signal.
            EmitSignal(level, signalComponent, message, op: null, phase: null, durationMs: null);

            // The legacy file write is gated by
            // LogConfig.ObservabilityEmitLegacyLogEntry.
            bool emitLegacy = config.ObservabilityEmitLegacyLogEntry;

            if (!emitLegacy)
            {
                return;
            }

            // 2. Format entry
            string logLine;
            // The format is chosen per call: JSONL when a session path exists and plain text
            // otherwise. The main file can switch format mid-run if the session appears later.
            if (UseSessionPaths)
            {
                var entry = LogEntrySerializer.Create(level, message, component: component);
                logLine = LogEntrySerializer.ToJsonLine(entry);
            }
            else
            {
                // Fallback to legacy format
                logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}";
            }
            
            // 3. Optimize WARN/ERROR: Write immediately to main file
            if (level >= LogLevel.WARN)
            {
                // WARN and above skip the buffer. A warning can therefore appear in the file
                // before INFO/DEBUG lines that were logged earlier but are still buffered.
                WriteToMainFile(logLine);
                return;
            }
            
            // 4. Buffer for INFO/DEBUG (batch writing for performance)
            // Solo si el nivel permite el log (ya verificado arriba)
            if (_useBuffering)
            {
                // A configured size below 10 is raised to 10. For example, BufferSize 3 still
                // flushes only at the tenth queued line.
                int bufferSize = Math.Max(10, config.BufferSize);
                lock (_bufferLock)
                {
                    _logBuffer.Add(logLine);
                    if (_logBuffer.Count >= bufferSize)
                    {
                        // This flush runs while _bufferLock is already held. Monitor locks are
                        // re-entrant, so the nested lock in FlushBuffer succeeds on the same
                        // thread, and the file write then happens with the lock still held.
                        FlushBuffer(null);
                    }
                }
            }
            else
            {
                WriteToMainFile(logLine);
            }
        }

        /// <summary>
        /// Log estructurado con contexto completo (Phase 2)
        /// </summary>
        public static void LogWithContext(LogLevel level, string message, Normero.Core.Observability.LegacyLogContext context)
        {
            if (context == null)
            {
                // This branch only runs when context is null, so it forwards a null component and
                // the global level applies.
                Log(level, message, context?.Component);
                return;
            }

            // Check if log should be written based on per-component config
            lock (_configLock)
            {
                // Early exit if file logging is disabled
                if (!_enableFileOutput) return;
            }

            var config = LogConfig.Instance;
            LogLevel effectiveMinLevel = config.GetMinLogLevelForComponent(context.Component);

            if (level < effectiveMinLevel)
            {
                return;
            }

            // Framework signal carrier: typed Signal flows alongside the legacy file
            // write. Operation, phase and durationMs flow from LogContext so a single
            // source feeds both projections consistently.
            EmitSignal(level, context.Component ?? DeriveComponentFromMessage(message), message,
                       context.Operation, context.Phase, context.DurationMs);

            if (!config.ObservabilityEmitLegacyLogEntry)
            {
                return;
            }

            // Escribir en main.jsonl con contexto
            var entry = LogEntrySerializer.Create(level, message, context.Component, context);
            string logLine = LogEntrySerializer.ToJsonLine(entry);
            
            // Optimización: WARN/ERROR van directamente
            if (level >= LogLevel.WARN)
            {
                WriteToMainFile(logLine);
                return;
            }
            
            // DEBUG/INFO: buffered
            if (_useBuffering)
            {
                lock (_bufferLock)
                {
                    _logBuffer.Add(logLine);
                    // The threshold here is the raw BufferSize with no lower bound, so this path
                    // and Log may flush at different counts.
                    if (_logBuffer.Count >= LogConfig.Instance.BufferSize)
                    {
                        FlushBuffer(null);
                    }
                }
            }
            else
            {
                WriteToMainFile(logLine);
            }
        }
        
        /// <summary>
        /// Log simple para compatibilidad con código existente (log genérico, sin etiquetas)
        /// </summary>
        public static void LogToFile(string message)
        {
            Log(LogLevel.INFO, message);
        }
        
        /// <summary>
        /// Conveniente métodos para diferentes niveles
        /// </summary>
        public static void LogDebug(string message, string component = null) => Log(LogLevel.DEBUG, message, component);
        public static void LogInfo(string message, string component = null) => Log(LogLevel.INFO, message, component);
        public static void LogWarn(string message, string component = null) => Log(LogLevel.WARN, message, component);
        public static void LogError(string message, string component = null) => Log(LogLevel.ERROR, message, component);
        
        /// <summary>
        /// Helper para medir y registrar la duración de una operación (DEBUG level)
        /// </summary>
        public static IDisposable BeginOperation(string operationName, string component = null)
        {
            // The returned scope must be disposed to log completion; its timing starts when this
            // call is made.
            return new LogOperationScope(operationName, component);
        }
        
        /// <summary>
        /// Fuerza escritura inmediata del buffer (útil al cerrar la aplicación)
        /// </summary>
        public static void Flush()
        {
            // Flush drains only the main buffer. The specialized sinks write each line directly
            // and have nothing queued.
            FlushBuffer(null);
        }

        /// <summary>
        /// Derives a closed-namespace component value from a legacy text-formatted
        /// message. Recognises a leading [Tag] or a "Tag:" prefix and maps known
        /// panel orchestrator tags ([WebPanel], [PanelStateManager], …) onto
        /// component values.
        /// Returns 'panel' for unmatched messages so registry violations stay
        /// observable at audit time.
        /// </summary>
        private static string DeriveComponentFromMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return "panel";

            string tag;
            if (message[0] == '[')
            {
                int tagEnd = message.IndexOf(']');
                // For "[WebPanel] ready", tagEnd is 9 and the tag is "WebPanel". If there is no
                // ']' (IndexOf returns -1), or if the text starts with "[]", the whole message
                // becomes the tag and usually ends up as "panel".
                tag = tagEnd > 1 ? message.Substring(1, tagEnd - 1) : message;
            }
            else
            {
                int colon = message.IndexOf(':');
                // For "Foo: bar", colon is 3 and the tag is "Foo". A leading colon, or a colon
                // beyond 64 characters, means ordinary prose with a colon is not taken as a tag.
                if (colon <= 0 || colon > 64) return "panel";
                tag = message.Substring(0, colon);
            }

            // The exact matches run before the prefix rules, so "OptiXLifecycleManager" maps to
            // gpu.optix.lifecycle rather than gpu.optix. Matching is case-sensitive except for the
            // Cfd prefix.
            switch (tag)
            {
                case "WebPanel":              return "panel.webpanel";
                case "PanelStateManager":     return "panel.state";
                case "ServiceCoordinator":    return "panel.services";
                case "VisualizationService":  return "panel.visualization";
                case "DocumentStateService":  return "panel.document_state";
                case "SceneWatcherService":   return "panel.scene_watcher";
                case "SelectionEventCoordinator":
                case "SelectionKeySyncService":
                    return "panel.selection";
                case "CommandRouter":           return "router.command";
                case "RhinoBridge":
                case "MironoHostObject":
                case "HostObject":              return "bridge.host";
                case "AuthenticationHandler": return "auth.handler";
                case "RateLimitHandler":      return "auth.rate_limit";
                case "LocationService":
                case "LocationHandler":
                    return "panel.location";
                case "DownloadFolderHandler": return "panel.downloads";
                case "ReportHandler":         return "panel.reports";
                case "OptiXLifecycleManager": return "gpu.optix.lifecycle";
                case "ObjectFilterHandler":   return "panel.object_filter";
                case "GeometryGroupHandler":  return "panel.geometry_group";
                case "PropertyResolver":      return "semantic.property_resolver";
                case "EPWStationDatabase":
                case "EPWCacheManager":
                    return "climate.epw";
                case "AcousticsHandler":      return "acoustics.handler";
            }

            // The prefix checks come before the suffix checks, so "WindHandler" becomes
            // "wind.simulation", not "handler.WindHandler".
            if (tag.StartsWith("ViewStudy", StringComparison.Ordinal)) return "view_study";
            if (tag.StartsWith("SunStudy", StringComparison.Ordinal))  return "sun_study";
            if (tag.StartsWith("Wind", StringComparison.Ordinal))      return "wind.simulation";
            if (tag.StartsWith("OptiX", StringComparison.Ordinal))     return "gpu.optix";
            if (tag.StartsWith("Cfd", StringComparison.OrdinalIgnoreCase)) return "cfd";

            // The suffix rules keep the original tag text. For example, "ExportHandler" becomes
            // "handler.ExportHandler".
            if (tag.EndsWith("Handler", StringComparison.Ordinal))
                return "handler." + tag;
            if (tag.EndsWith("Service", StringComparison.Ordinal))
                return "service." + tag;

            return "panel";
        }

        /// <summary>
        /// §6.9.2 — Emit a structured Signal into the framework observability runtime.
        /// No-op when the runtime emission is disabled.
        /// </summary>
        private static void EmitSignal(
            LogLevel level,
            string component,
            string message,
            string op,
            string phase,
            double? durationMs)
        {
            try
            {
                if (!Normero.Core.Observability.Runtime.EmitEnabled)
                {
                    return;
                }
                Normero.Core.Observability.Runtime.Emit(
                    Normero.Core.Observability.Signals.Log(
                        level,
                        component,
                        message,
                        op,
                        phase,
                        durationMs,
                        null));
            }
            catch
            {
                // Observability failures must NEVER break the legacy log pipeline.
            }
        }

        /// <summary>
        /// Emit a structured Signal for specialized-sink call sites flowing
        /// through the legacy LogToXxxLog family. Uses DEBUG level, passes
        /// op/phase through and leaves durationMs null.
        /// </summary>
        private static void EmitSpecialized(string component, string message, string op, string phase)
        {
            // component is the closed-namespace value owned by the caller
            // (e.g. "bridge.connection", "acoustics").
            EmitSignal(LogLevel.DEBUG, component, message, op, phase, durationMs: null);
        }

        /// <summary>
        /// Escribe directamente en el archivo de log principal (para WARN/ERROR)
        /// </summary>
        private static void WriteToMainFile(string logLine)
        {
            try
            {
                // Cleanup is triggered from the write paths themselves, so old sessions are pruned
                // only while something is being logged.
                CleanupOldSessionFoldersIfNeeded();
                
                string logFilePath = GetMainLogPath();
                var directory = Path.GetDirectoryName(logFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                // FileShare.ReadWrite lets other open handles read or append to the same file at
                // the same time. Flush(true) pushes the line through to disk before the handle
                // closes.
                using (var fileStream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(fileStream))
                {
                    writer.WriteLine(logLine);
                    writer.Flush();
                    // The line is on disk when this method returns, so WARN/ERROR entries survive
                    // an immediate crash.
                    fileStream.Flush(true);
                }
            }
            catch
            {
                // Silenciar errores de log para no interrumpir el flujo principal
            }
        }
        
        /// <summary>
        /// Vacía el buffer y escribe en el archivo de log principal (para INFO/DEBUG)
        /// </summary>
        private static void FlushBuffer(object state)
        {
            List<string> toWrite;
            
            lock (_bufferLock)
            {
                if (_logBuffer.Count == 0) return;
                
                // Takes a copy and clears the buffer under the lock, then writes outside it. Other
                // threads can keep adding lines while the file I/O runs, and each line is written
                // by exactly one flush.
                toWrite = new List<string>(_logBuffer);
                _logBuffer.Clear();
            }
            
            try
            {
                CleanupOldSessionFoldersIfNeeded();
                
                string logFilePath = GetMainLogPath();
                var directory = Path.GetDirectoryName(logFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                using (var fileStream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(fileStream))
                {
                    foreach (var line in toWrite)
                    {
                        writer.WriteLine(line);
                    }
                    writer.Flush();
                    fileStream.Flush(true);
                }
            }
            catch
            {
                // Silenciar errores de log para no interrumpir el flujo principal
            }
        }
        
        /// <summary>
        /// Log específico para timeouts del ClusterGraphManager.
        /// Ahora es condicional: solo escribe si IsClusterGraphTimeoutLogEnabled es true.
        /// </summary>
        public static void LogToTimeoutDebugLog(string message, string operation = null, string phase = null)
        {
            // The signal is emitted before the enable check, so observability receives
            // cluster-graph entries even when the file is turned off.
            EmitSpecialized("cluster_graph.timeout", message, operation, phase);
            if (!LogConfig.Instance.IsClusterGraphTimeoutLogEnabled) return;
            
            try
            {
                // Trigger cleanup en caso de que el usuario no haya abierto main.jsonl recientemente
                CleanupOldSessionFoldersIfNeeded();
                
                string logFilePath = GetTimeoutLogPath();
                var directory = Path.GetDirectoryName(logFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                string logLine;
                if (UseSessionPaths)
                {
                    // Crear entrada JSONL específica
                    var entry = LogEntrySerializer.CreateSpecialized(message, operation, phase);
                    logLine = LogEntrySerializer.ToJsonLine(entry);
                }
                else
                {
                    // The thread id is included only in the plain-text fallback. The JSONL form
                    // gets its fields from LogEntrySerializer.CreateSpecialized.
                    int threadId = Thread.CurrentThread.ManagedThreadId;
                    logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [ThreadId:{threadId}] [Operation:{operation}] [Phase:{phase}] {message}";
                }
                
                using (var fileStream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(fileStream))
                {
                    writer.WriteLine(logLine);
                    writer.Flush();
                    fileStream.Flush(true);
                }
            }
            catch
            {
                // Silenciar errores de log
            }
        }
        
        /// <summary>
        /// Log específico para conexiones con el rhino bridge.
        /// Ahora es condicional: solo escribe si IsBridgeConnectionLogEnabled es true.
        /// </summary>
        public static void LogToBridgeConnectionLog(string message, string operation = null, string phase = null)
        {
            EmitSpecialized("bridge.connection", message, operation, phase);
            if (!LogConfig.Instance.IsBridgeConnectionLogEnabled) return;

            try
            {
                CleanupOldSessionFoldersIfNeeded();
                
                string logFilePath = GetBridgeLogPath();
                var directory = Path.GetDirectoryName(logFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                string logLine;
                if (UseSessionPaths)
                {
                    // Crear entrada JSONL específica
                    var entry = LogEntrySerializer.CreateSpecialized(message, operation, phase);
                    logLine = LogEntrySerializer.ToJsonLine(entry);
                }
                else
                {
                    int threadId = Thread.CurrentThread.ManagedThreadId;
                    logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [ThreadId:{threadId}] [Operation:{operation}] [Phase:{phase}] {message}";
                }
                
                using (var fileStream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(fileStream))
                {
                    writer.WriteLine(logLine);
                    writer.Flush();
                    fileStream.Flush(true);
                }
            }
            catch
            {
                // Silenciar errores de log
            }
        }

        /// <summary>
        /// Log específico para módulo de acústica
        /// Escribe en acoustics.jsonl si la sesión está activa
        /// </summary>
        public static void LogToAcousticsLog(string message, string operation = null, string phase = null)
        {
            EmitSpecialized("acoustics", message, operation, phase);
            if (!LogConfig.Instance.IsAcousticsLogEnabled) return;

            try
            {
                string logFilePath = GetAcousticsLogPath();
                var directory = Path.GetDirectoryName(logFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                string logLine;
                if (UseSessionPaths)
                {
                    // Crear entrada JSONL específica
                    var entry = LogEntrySerializer.CreateSpecialized(message, operation, phase);
                    logLine = LogEntrySerializer.ToJsonLine(entry);
                }
                else
                {
                    int threadId = Thread.CurrentThread.ManagedThreadId;
                    logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [ThreadId:{threadId}] [Operation:{operation}] [Phase:{phase}] {message}";
                }
                
                using (var fileStream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(fileStream))
                {
                    writer.WriteLine(logLine);
                    writer.Flush();
                    fileStream.Flush(true);
                }
            }
            catch { }
        }

        // ============================================
        // SMART PLOTS LOGGING (por archivo batch)
        // ============================================

        /// <summary>
        /// Log al archivo general de Smart Plots (si IsSmartPlotsGeneralLogEnabled es true)
        /// Escribe en general.jsonl
        /// </summary>
        public static void LogSmartPlotsGeneral(string message, string operation = null, string phase = null)
        {
            EmitSpecialized("smart_plots.general", message, operation, phase);
            if (!LogConfig.Instance.IsSmartPlotsGeneralLogEnabled) return;
            WriteToSmartPlotsFile("general.jsonl", message, operation, phase);
        }

        /// <summary>
        /// Log al archivo de geometría de Smart Plots
        /// Escribe en geo.jsonl
        /// </summary>
        public static void LogSmartPlotsGeo(string message, string operation = null, string phase = null)
        {
            EmitSpecialized("smart_plots.geo", message, operation, phase);
            if (!LogConfig.Instance.IsSmartPlotsGeoLogEnabled) return;
            WriteToSmartPlotsFile("geo.jsonl", message, operation, phase);
        }

        // Counter thread-safe para archivos de optimización
        private static int _smartPlotsOptimizeCount = 0;

        /// <summary>
        /// Marca el inicio de una nueva optimización y retorna el número de archivo RAÍZ.
        /// Incrementa el contador para la siguiente optimización.
        /// </summary>
        public static int BeginSmartPlotsOptimization()
        {
            // Interlocked keeps the numbers unique across threads. The first call returns 1,
            // giving optimize-001.jsonl. Numbers past 999 widen, for example optimize-1000.jsonl.
            return Interlocked.Increment(ref _smartPlotsOptimizeCount);
        }

        /// <summary>
        /// Log a archivo específico de optimización
        /// Escribe en optimize-XXX.jsonl donde XXX es el número de ejecución
        /// </summary>
        public static void LogSmartPlotsOptimize(int runNumber, string message, string operation = null, string phase = null)
        {
            // Unlike the general and geo sinks, the optimize files emit no signal; they only write
            // when the flag is on.
            if (!LogConfig.Instance.IsSmartPlotsOptimizeLogEnabled) return;
            // D3 pads to three digits. For example, run 7 writes optimize-007.jsonl.
            WriteToSmartPlotsFile($"optimize-{runNumber:D3}.jsonl", message, operation, phase);
        }

        /// <summary>
        /// Log de estadísticas de optimización (fase 2)
        /// Escribe en optimize-XXX-stats.jsonl
        /// </summary>
        public static void LogSmartPlotsOptimizeStats(int runNumber, string message, string operation = null, string phase = null)
        {
            if (!LogConfig.Instance.IsSmartPlotsOptimizeLogEnabled) return;
            WriteToSmartPlotsFile($"optimize-{runNumber:D3}-stats.jsonl", message, operation, phase);
        }

        /// <summary>
        /// DEPRECATED: Usar LogSmartPlotsGeneral o LogSmartPlotsOptimize según corresponda
        /// </summary>
        public static void LogToSmartPlotsLog(string message, string operation = null, string phase = null)
        {
            // Redirigir a general.jsonl para compatibilidad
            LogSmartPlotsGeneral(message, operation, phase);
        }

        /// <summary>
        /// Método interno para escribir en archivos de Smart Plots
        /// Crea la carpeta si no existe, mantiene logs estáticos hasta que el usuario los borre manualmente
        /// </summary>
        private static void WriteToSmartPlotsFile(string filename, string message, string operation, string phase)
        {
            try
            {
                // Without a session, smart-plot files go to a smart-plots folder under
                // LegacyBaseDir instead of the session folder.
                string smartPlotsFolder = GetSmartPlotsFolderPath();
                
                // Crear carpeta si no existe
                if (!Directory.Exists(smartPlotsFolder))
                {
                    Directory.CreateDirectory(smartPlotsFolder);
                }

                // Path completo del archivo
                string logFilePath = Path.Combine(smartPlotsFolder, filename);

                string logLine;
                if (UseSessionPaths)
                {
                    var entry = LogEntrySerializer.CreateSpecialized(message, operation, phase);
                    logLine = LogEntrySerializer.ToJsonLine(entry);
                }
                else
                {
                    // Fallback a formato de texto
                    int threadId = Thread.CurrentThread.ManagedThreadId;
                    logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [ThreadId:{threadId}] [Operation:{operation}] [Phase:{phase}] {message}";
                }

                using (var fileStream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(fileStream))
                {
                    writer.WriteLine(logLine);
                    writer.Flush();
                    fileStream.Flush(true);
                }
            }
            catch
            {
                // Silenciar errores de log
            }
        }
        
        /// <summary>
        /// Log específico para estudio climático termico urbano.
        /// Ahora es condicional: solo escribe si IsUrbanTemperatureLogEnabled es true.
        /// Escribe en sesión actual (climate_temperature.jsonl).
        /// </summary>
        public static void LogToUrbanTemperatureLog(string message, string operation = null, string phase = null)
        {
            EmitSpecialized("climate.urban_temperature", message, operation, phase);
            if (!LogConfig.Instance.IsUrbanTemperatureLogEnabled) return;
            
            try
            {
                string logFilePath = GetUrbanTemperatureLogPath();
                var directory = Path.GetDirectoryName(logFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                string logLine;
                if (UseSessionPaths)
                {
                    // Crear entrada JSONL específica
                    var entry = LogEntrySerializer.CreateSpecialized(message, operation, phase);
                    logLine = LogEntrySerializer.ToJsonLine(entry);
                }
                else
                {
                    int threadId = Thread.CurrentThread.ManagedThreadId;
                    logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [ThreadId:{threadId}] [Operation:{operation}] [Phase:{phase}] {message}";
                }
                
                using (var fileStream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(fileStream))
                {
                    writer.WriteLine(logLine);
                    writer.Flush();
                    fileStream.Flush(true);
                }
            }
            catch
            {
                // Silenciar errores de log
            }
        }

        /// <summary>
        /// Log específico para estudio de visuales.
        /// Ahora es condicional: solo escribe si IsViewStudyLogEnabled es true.
        /// Escribe en sesión actual (view_study.jsonl)
        /// </summary>
        public static void LogToViewStudyLog(string message, string operation = null, string phase = null)
        {
            EmitSpecialized("view_study", message, operation, phase);
            if (!LogConfig.Instance.IsViewStudyLogEnabled) return;
            
            try
            {
                string logFilePath = GetViewStudyLogPath();
                var directory = Path.GetDirectoryName(logFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                string logLine;
                if (UseSessionPaths)
                {
                    // Crear entrada JSONL específica
                    var entry = LogEntrySerializer.CreateSpecialized(message, operation, phase);
                    logLine = LogEntrySerializer.ToJsonLine(entry);
                }
                else
                {
                    int threadId = Thread.CurrentThread.ManagedThreadId;
                    logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [ThreadId:{threadId}] [Operation:{operation}] [Phase:{phase}] {message}";
                }
                
                using (var fileStream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(fileStream))
                {
                    writer.WriteLine(logLine);
                    writer.Flush();
                    fileStream.Flush(true);
                }
            }
            catch
            {
                // Silenciar errores de log para no afectar el análisis
            }
        }

        /// <summary>
        /// Log específico para estudio de asoleo
        /// Ahora es condicional: solo escribe si IsSunStudyLogEnabled es true.
        /// </summary>
        public static void LogToSunStudyLog(string message, string operation = null, string phase = null)
        {
            EmitSpecialized("sun_study", message, operation, phase);
            if (!LogConfig.Instance.IsSunStudyLogEnabled) return;
            
            try
            {
                string logFilePath = GetSunStudyLogPath();
                var directory = Path.GetDirectoryName(logFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                string logLine;
                if (UseSessionPaths)
                {
                    // Crear entrada JSONL específica
                    var entry = LogEntrySerializer.CreateSpecialized(message, operation, phase);
                    logLine = LogEntrySerializer.ToJsonLine(entry);
                }
                else
                {
                    int threadId = Thread.CurrentThread.ManagedThreadId;
                    logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [ThreadId:{threadId}] [Operation:{operation}] [Phase:{phase}] {message}";
                }
                
                using (var fileStream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(fileStream))
                {
                    writer.WriteLine(logLine);
                    writer.Flush();
                    fileStream.Flush(true);
                }
            }
            catch
            {
                // Silenciar errores de log para no afectar el análisis
            }
        }

        /// <summary>
        /// Log específico para estudio de viento urbano CFD GPU-first.
        /// Escribe en sesión actual (wind_simulation.jsonl).
        /// </summary>
        public static void LogToWindSimulationLog(string message, string operation = null, string phase = null)
        {
            EmitSpecialized("wind.simulation", message, operation, phase);
            if (!LogConfig.Instance.IsWindSimulationLogEnabled) return;
            
            try
            {
                string logFilePath = GetWindSimulationLogPath();
                var directory = Path.GetDirectoryName(logFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                string logLine;
                if (UseSessionPaths)
                {
                    // Crear entrada JSONL específica
                    var entry = LogEntrySerializer.CreateSpecialized(message, operation, phase);
                    logLine = LogEntrySerializer.ToJsonLine(entry);
                }
                else
                {
                    int threadId = Thread.CurrentThread.ManagedThreadId;
                    logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [ThreadId:{threadId}] [Operation:{operation}] [Phase:{phase}] {message}";
                }
                
                using (var fileStream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(fileStream))
                {
                    writer.WriteLine(logLine);
                    writer.Flush();
                    fileStream.Flush(true);
                }
            }
            catch
            {
                // Silenciar errores de log para no afectar el análisis
            }
        }


        /// <summary>
        /// Log unificado de diagnóstico (GPU, Investigación, Errores Críticos).
        /// Se escribe tanto en diagnostics.log (sesión) como en diagnostics.log (legacy).
        /// </summary>
        public static void LogToDiagnosticsLog(string category, string message)
        {
            // 0. Framework observability — signal emitted alongside the file projection.
            EmitSignal(LogLevel.INFO, "diag." + category, message, op: null, phase: null, durationMs: null);

            try
            {
                // "no-session" marks lines written while no Rhino session is active, so those
                // entries can still be told apart in the shared legacy file.
                string sessionId = SessionManager.GetCurrentRhinoSessionId() ?? "no-session";
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string fullLine = $"[{timestamp}] [{sessionId}] [{category}] {message}";

                // 1. Escribir en carpeta de sesión
                string sessionPath = SessionManager.GetCurrentRhinoSessionPath();
                if (!string.IsNullOrEmpty(sessionPath))
                {
                    // The session write has its own try block, so a failure there does not prevent
                    // the legacy copy below.
                    try
                    {
                        if (!Directory.Exists(sessionPath)) Directory.CreateDirectory(sessionPath);
                        string sessionLogPath = Path.Combine(sessionPath, "diagnostics.log");
                        using (var fileStream = new FileStream(sessionLogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        using (var writer = new StreamWriter(fileStream))
                        {
                            writer.WriteLine(fullLine);
                            writer.Flush();
                            fileStream.Flush(true);
                        }
                    }
                    catch { }
                }

                // 2. Escribir en legacy (AppData)
                try 
                {
                    // The legacy diagnostics file is written on every call, whether or not a
                    // session exists.
                    if (!Directory.Exists(LegacyBaseDir)) Directory.CreateDirectory(LegacyBaseDir);
                    
                    using (var fileStream = new FileStream(DiagnosticsLogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var writer = new StreamWriter(fileStream))
                    {
                        writer.WriteLine(fullLine);
                        writer.Flush();
                        fileStream.Flush(true);
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Borra solo los archivos de log de la sesión actual.
        /// Útil para el botón de "Limpiar" en la UI.
        /// </summary>
        public static void ClearCurrentSession()
        {
            try
            {
                string sessionPath = SessionManager.GetCurrentRhinoSessionPath();
                // Without an active session folder nothing is deleted. The legacy files are left
                // alone here.
                if (string.IsNullOrEmpty(sessionPath) || !Directory.Exists(sessionPath)) return;

                // Lista de archivos que queremos resetear en esta sesión
                string[] filesToDelete = { 
                    "main.jsonl", 
                    "bridge_connection.jsonl", 
                    "clustergraph_timeout.jsonl",
                    "optix_debug.jsonl",
                    "acoustics.jsonl",
                    "climate_temperature.jsonl",
                    "view_study.jsonl",
                    "sun_study.jsonl"
                };

                // Borrar carpeta de Smart Plots completa
                string smartPlotsFolder = Path.Combine(sessionPath, "smart-plots");
                if (Directory.Exists(smartPlotsFolder))
                {
                    // The whole smart-plots folder, including every optimize-NNN file, is removed
                    // before the individual session files.
                    try { Directory.Delete(smartPlotsFolder, recursive: true); } catch { }
                }
                
                foreach (var file in filesToDelete)
                {
                    string path = Path.Combine(sessionPath, file);
                    if (File.Exists(path))
                    {
                        File.Delete(path); // Si está en uso, fallará silenciosamente
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// DEPRECATED: Use ClearCurrentSession or individual log clears instead.
        /// </summary>
        public static void ClearAllDebugLogs()
        {
            try
            {
                // With a session, this behaves the same as ClearCurrentSession. Otherwise it
                // deletes a fixed list of legacy file names from LegacyBaseDir.
                if (UseSessionPaths)
                {
                    ClearCurrentSession();
                }
                else
                {
                    // Fallback legacy
                    if (!Directory.Exists(LegacyBaseDir)) return;
                    string[] logFilesToClear = { 
                        "webpanel_debug.log", "bridge_connection.log", "clustergraph_timeout_debug.log",
                        "debug.log", "optix_debug.log"
                    };
                    foreach (var fileName in logFilesToClear)
                    {
                        string filePath = Path.Combine(LegacyBaseDir, fileName);
                        if (File.Exists(filePath)) File.Delete(filePath);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Limpia carpetas de sesiones más antiguas que el tiempo configurado (RetentionDays, por defecto 3 días).
        /// Ejecuta cada hora máximo para no afectar performance.
        /// </summary>
        private static void CleanupOldSessionFoldersIfNeeded()
        {
            lock (_cleanupLock)
            {
                var now = DateTime.UtcNow;
                // Because _lastCleanupTime starts at DateTime.MinValue, the first call always
                // runs. After that, cleanup runs at most once per CLEANUP_INTERVAL_HOURS across
                // all threads.
                if ((now - _lastCleanupTime).TotalHours < CLEANUP_INTERVAL_HOURS)
                    return;
                    
                // The timestamp is set before the cleanup work, so a cleanup that throws is not
                // retried until the interval passes. The lock guards only the timestamp, and
                // folder deletion runs outside it.
                _lastCleanupTime = now;
            }
            
            try
            {
                var sessionsDir = SessionManager.GetSessionsDirectory();
                if (!Directory.Exists(sessionsDir)) return;
                
                // Retention is at least one day. For example, RetentionDays 0 or -5 behaves as 1,
                // with the cutoff at now minus 24 hours.
                int retentionDays = Math.Max(1, LogConfig.Instance.RetentionDays);
                var cutoffTime = DateTime.UtcNow.AddDays(-retentionDays);
                
                // No borrar la carpeta de sesión actual
                string currentSessionPath = SessionManager.GetCurrentRhinoSessionPath();
                
                foreach (var sessionFolder in Directory.GetDirectories(sessionsDir))
                {
                    // No borrar carpeta de sesión actual
                    if (string.Equals(sessionFolder, currentSessionPath, StringComparison.OrdinalIgnoreCase))
                        continue;
                    
                    try
                    {
                        var folderInfo = new DirectoryInfo(sessionFolder);
                        // Age is measured from the folder's creation time, so a folder that is
                        // still being written to is deleted once it was created before the cutoff.
                        if (folderInfo.CreationTimeUtc < cutoffTime)
                        {
                            // Each folder is deleted in its own try block, so one locked folder
                            // does not stop the others from being removed.
                            Directory.Delete(sessionFolder, recursive: true);
                        }
                    }
                    catch
                    {
                        // Ignorar errores de carpetas individuales
                    }
                }
            }
            catch
            {
                // Ignorar errores generales de cleanup
            }
        }

        /// <summary>
        /// Registra el inicio de una operación y, al liberarse, su finalización con la duración (DEBUG level)
        /// </summary>
        private sealed class LogOperationScope : IDisposable
        {
            private readonly string _operationName;
            private readonly string _component;
            private bool _disposed;
            /// <summary>
            /// The field initializer runs before the constructor body, so the start tick is taken
            /// before the "started" line is logged.
            /// </summary>
            private readonly long _startTicks = Environment.TickCount64;

            public LogOperationScope(string operationName, string component)
            {
                _operationName = operationName;
                _component = component;
                // The start line is a plain DEBUG entry with no operation context; only the
                // completion entry carries Operation and DurationMs.
                PanelLogger.LogDebug(operationName + " started", component);
            }

            public void Dispose()
            {
                // Disposing more than once logs "completed" only the first time.
                if (_disposed) return;
                _disposed = true;

                // TickCount64 is monotonic, so the duration is not affected by wall-clock changes.
                // It is in whole milliseconds.
                long elapsedMs = Environment.TickCount64 - _startTicks;
                var context = new Normero.Core.Observability.LegacyLogContext
                {
                    Component = _component,
                    Operation = _operationName,
                    DurationMs = elapsedMs
                };
                // The completion line goes through LogWithContext, so the duration is carried in
                // both the JSONL entry and the signal.
                PanelLogger.LogWithContext(LogLevel.DEBUG, _operationName + " completed", context);
            }
        }
    }
}
