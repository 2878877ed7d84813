/*
 * Writes one wind run's records into a session folder. The constructor gets the folder from
 * SessionManager and fixes four file paths under it. WriteSettings replaces settings.json with
 * indented JSON, while LogEvent and LogPerf append one compact JSON object per line, and LogNative
 * appends timestamped text lines. WriteSummary goes through LogEvent, so the summary ends up in
 * events.jsonl. Each write catches and discards its own exceptions, so a logging failure does not
 * propagate to the simulation code that called it.
 */
using Normero.Core.Infrastructure.Services;
using System.IO;
using System.Text.Json;
using System;

namespace Normero.Features.Wind.Core
{
    /// <summary>
    /// Structured file-based logger for CFD wind simulation iterations and performance.
    /// Creates a per-session folder via SessionManager
    /// with events.jsonl, performance.jsonl, openlb.log and settings.json files.
    /// </summary>
    public sealed class WindSessionLogger : System.IDisposable
    {
        /// <summary>
        /// All four paths point into the one run directory and never change after construction; no
        /// file is created until its first write.
        /// </summary>
        private readonly string _runDir;
        private readonly string _eventsPath;
        private readonly string _perfPath;
        private readonly string _openlbPath;
        private readonly string _settingsPath;

        /// <summary>
        /// Gets the run directory path for this session.
        /// </summary>
        public string RunDir => _runDir;

        /// <summary>
        /// Shared by the three append paths, so a line from one thread is fully written and flushed
        /// before another thread opens a file; WriteSettings does not take it.
        /// </summary>
        private readonly object _lock = new object();

        public WindSessionLogger()
        {
            _runDir = SessionManager.CreateWindSessionFolder();
            _eventsPath = Path.Combine(_runDir, "events.jsonl");
            _perfPath = Path.Combine(_runDir, "performance.jsonl");
            _openlbPath = Path.Combine(_runDir, "openlb.log");
            _settingsPath = Path.Combine(_runDir, "settings.json");
        }

        /// <summary>
        /// Write settings to settings.json (one-time at session start).
        /// </summary>
        public void WriteSettings(WindSimulationConfig config, string runId, bool isGpu, int nx, int ny, int nz, float physDx, long totalCells, float memoryMB)
        {
            try
            {
                // An anonymous object, so the JSON keys are exactly the names written here; a null
                // EpwFilePath is written as an empty string, and a null config throws inside the
                // try and leaves no settings file.
                var settings = new
                {
                    runId,
                    timestampUtc = System.DateTime.UtcNow.ToString("o"),
                    mode = isGpu ? "GPU" : "CPU",
                    grid = new { nx, ny, nz, physDx, totalCells, memoryMB },
                    physics = new
                    {
                        windSpeedMps = config.WindSpeedMps,
                        windDirectionDeg = config.WindDirectionDeg,
                        windProfileZ0 = config.WindProfileZ0,
                        windProfileZRef = config.WindProfileZRef,
                        groundRoughness = config.GroundRoughness,
                        smagorinskyCs = config.SmagorinskyCs,
                        kinematicViscosity = config.KinematicViscosity,
                        warmupSteps = config.WarmupSteps,
                        averagingSteps = config.AveragingSteps,
                        maxTimesteps = config.MaxTimesteps,
                        stepsPerBatch = config.StepsPerBatch,
                        convergenceThreshold = config.ConvergenceThreshold,
                        convergenceCheckInterval = config.ConvergenceCheckInterval,
                        maxComfortScenarios = config.MaxComfortScenarios,
                        lawsonThresholdPct = config.LawsonThresholdPct,
                        nen8100Threshold = config.NEN8100Threshold,
                        useEpwForComfort = config.UseEpwForComfort,
                        epwFilePath = config.EpwFilePath ?? "",
                        multiBlockEnabled = config.MultiBlockEnabled,
                        blocksX = config.BlocksX,
                        blocksY = config.BlocksY,
                        blocksZ = config.BlocksZ,
                    },
                };
                // Indented output, unlike the single-line records in the .jsonl files.
                var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                // WriteAllText overwrites any earlier settings.json, so calling this twice keeps
                // only the last settings.
                File.WriteAllText(_settingsPath, json);
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Log a simulation event (phase transition, config, error, complete).
        /// </summary>
        public void LogEvent(string phase, string message, object data = null)
        {
            // data is declared as object, so System.Text.Json serializes it by its runtime type,
            // which lets WriteSummary's nested anonymous fields appear; a null data is written as
            // "data": null.
            WriteJsonl(_eventsPath, new
            {
                timestampUtc = System.DateTime.UtcNow.ToString("o"),
                phase,
                message,
                data,
            });
        }

        /// <summary>
        /// Log per-batch performance metrics (GLUPS, step time).
        /// </summary>
        public void LogPerf(int batchIndex, int totalSteps, int maxSteps, float glups, float stepMs, long elapsedMs, string simPhase)
        {
            // GLUPS is rounded to 6 decimals and step time to 2. iterPerSec is steps per second
            // from the per-step time: stepMs 4 gives 250.0, and a zero or negative stepMs writes 0
            // instead of dividing.
            WriteJsonl(_perfPath, new
            {
                timestampUtc = System.DateTime.UtcNow.ToString("o"),
                batchIndex,
                totalSteps,
                maxSteps,
                simPhase,
                glups = System.Math.Round(glups, 6),
                stepMs = System.Math.Round(stepMs, 2),
                elapsedMs,
                iterPerSec = stepMs > 0 ? System.Math.Round(1000.0 / stepMs * 1, 1) : 0,
            });
        }

        /// <summary>
        /// Log native solver output.
        /// </summary>
        public void LogNative(string source, string message)
        {
            lock (_lock)
            {
                try
                {
                    // FileShare.ReadWrite lets other readers open the log while it is being
                    // appended to.
                    using (var fs = new FileStream(_openlbPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var sw = new StreamWriter(fs))
                    {
                        sw.WriteLine($"[{System.DateTime.UtcNow:HH:mm:ss.fff}] [{source}] {message}");
                        sw.Flush();
                        // Flush(true) pushes the line through to disk before the lock is released,
                        // so a later crash does not lose it.
                        fs.Flush(true);
                    }
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Write final summary with convergence status, max velocity, and timing stats.
        /// </summary>
        public void WriteSummary(bool converged, bool cancelled, int finalTimestep,
                                 float maxVelocity, float meanPedVelocity,
                                 float avgGlups, long totalDurationMs,
                                 int? epwScenarioCount = null)
        {
            // Cancelled takes precedence over converged, so a run flagged as both is labelled "Run
            // cancelled"; only when neither is set is it "Max steps reached".
            LogEvent("summary", cancelled ? "Run cancelled" : converged ? "Converged" : "Max steps reached", new
            {
                converged,
                cancelled,
                finalTimestep,
                maxVelocity = System.Math.Round(maxVelocity, 3),
                meanPedVelocity = System.Math.Round(meanPedVelocity, 3),
                avgGlups = System.Math.Round(avgGlups, 6),
                totalDurationMs,
                epwScenarioCount,
            });
        }

        private void WriteJsonl(string path, object obj)
        {
            lock (_lock)
            {
                try
                {
                    // Serialized before the file is opened, so a serialization error skips the
                    // write and leaves the file unchanged.
                    var json = JsonSerializer.Serialize(obj);
                    using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var sw = new StreamWriter(fs))
                    {
                        sw.WriteLine(json);
                        sw.Flush();
                        fs.Flush(true);
                    }
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Empty because each write opens and closes its own stream, so the logger holds no handles
        /// between calls.
        /// </summary>
        public void Dispose() { }
    }
}
