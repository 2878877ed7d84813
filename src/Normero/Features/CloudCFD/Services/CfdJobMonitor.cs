/*
 * Polls a remote compute service for one CFD job at a time and pushes its progress to the
 * frontend. StartMonitoring stores the job and starts a timer that fires at once and then every
 * ten seconds. Each tick fetches the task tree, copies statuses and timestamps into the shared
 * CfdJobState, classifies logs of newly failed sub-tasks, and sends the job over the bridge as
 * "cloudcfd-status". When every sub-task is terminal the job gets a final status, one more message
 * is sent and monitoring stops. Restarting or stopping replaces _activeJob, and ticks still
 * running for an older job discard their results.
 */
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Normero.Features.CloudCFD.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Normero.Features.CloudCFD.Services
{
    public sealed class CfdJobMonitor : IDisposable
    {
        private readonly IBridge _bridge;
        private readonly ComputeApiClient _client;
        private Timer? _timer;
        private CfdJobState? _activeJob;
        /// <summary>
        /// Set while a tick runs, so a tick that fires before the previous one completes returns at
        /// once instead of polling in parallel.
        /// </summary>
        private bool _isPolling;

        private const int PollIntervalMs = 10000;

        /// <summary>
        /// Compared with the service's status strings by exact, case-sensitive match.
        /// </summary>
        private static readonly string[] TerminalStatuses = { "finished", "failed", "cancelled", "error" };

        public CfdJobMonitor(IBridge bridge, ComputeApiClient client)
        {
            _bridge = bridge;
            _client = client;
        }

        public void StartMonitoring(CfdJobState job)
        {
            // Stopping first leaves at most one timer, and late ticks for the old job see it is no
            // longer active.
            StopMonitoring();
            _activeJob = job;
            _timer = new Timer(PollCallback, null, 0, PollIntervalMs);
        }

        public void StopMonitoring()
        {
            // Halting before disposing stops further ticks; a tick already awaiting the service
            // can still finish, hence the job rechecks in PollCallback.
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            _timer?.Dispose();
            _timer = null;
            _activeJob = null;
        }

        public CfdJobState? ActiveJob => _activeJob;

        public bool IsMonitoring => _timer != null && _activeJob != null;

        /// <summary>
        /// Timer callbacks cannot be awaited, so exceptions are caught here rather than left
        /// unobserved.
        /// </summary>
        private async void PollCallback(object? state)
        {
            // Read the field once so the whole tick works on one job even if _activeJob is swapped
            // meanwhile.
            var job = _activeJob;
            if (_isPolling || job == null) return;
            _isPolling = true;

            try
            {
                // Get task tree
                var (task, tree) = await _client.GetTaskTreeAsync(job.ProjectUid, job.TaskUid);
                // Monitoring was stopped or restarted during the request: drop the result rather
                // than update an untracked job.
                if (!ReferenceEquals(job, _activeJob)) return;

                // Update parent status
                job.Status = task.GetValueOrDefault("status")?.ToString() ?? "unknown";

                // Update each sub-task status from the tree
                foreach (var sub in job.SubTasks)
                {
                    // Matched by UID; a sub-task missing from the tree keeps its previous values.
                    var treeTask = tree.FirstOrDefault(t => ComputeApiClient.ExtractUid(t) == sub.Uid);
                    if (treeTask != null)
                    {
                        sub.Status = treeTask.GetValueOrDefault("status")?.ToString() ?? "unknown";
                        sub.Created = treeTask.GetValueOrDefault("created")?.ToString();
                        sub.Started = treeTask.GetValueOrDefault("started")?.ToString();
                        sub.Stopped = treeTask.GetValueOrDefault("stopped")?.ToString();
                    }
                }

                // For failed sub-tasks, try to get error logs
                foreach (var sub in job.SubTasks.Where(s => s.Status == "failed"))
                {
                    // Logs are fetched once per failed sub-task; Error is then set, even to the
                    // fallback text, so later ticks skip it.
                    if (sub.Error == null)
                    {
                        try
                        {
                            var logs = await _client.GetTaskLogsAsync(sub.Uid);
                            sub.Error = ClassifyError(logs);
                        }
                        catch (Exception ex)
                        {
                            PanelLogger.LogWarn($"CfdJobMonitor: Could not retrieve logs for task {sub.Uid}: {ex.Message}");
                            sub.Error = "Failed (could not retrieve logs)";
                        }
                    }
                }

                // Push to frontend
                await _bridge.SendMessageAsync("cloudcfd-status", new { success = true, data = job });

                // Check if all tasks are terminal
                bool allTerminal = job.SubTasks.All(s => TerminalStatuses.Contains(s.Status));
                // All() is true for an empty list, so the count check keeps a job with no
                // sub-tasks polling.
                if (allTerminal && job.SubTasks.Count > 0)
                {
                    // Example: sub-tasks ending "finished" and "cancelled" give "finished"; only a
                    // "failed" one gives "failed".
                    job.Status = job.SubTasks.Any(s => s.Status == "failed") ? "failed" : "finished";
                    await _bridge.SendMessageAsync("cloudcfd-status", new { success = true, data = job });
                    // Keeps a job started during the awaits from being stopped by the old job's
                    // completion.
                    if (ReferenceEquals(job, _activeJob)) StopMonitoring();
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn($"CfdJobMonitor: Polling error: {ex.Message}");
                try
                {
                    // Sends whatever job is active now, which is null if monitoring stopped
                    // meanwhile.
                    await _bridge.SendMessageAsync("cloudcfd-status", new { success = false, error = $"Polling error: {ex.Message}", data = _activeJob });
                }
                catch (Exception bridgeEx)
                {
                    PanelLogger.LogError($"CfdJobMonitor: Failed to send error status to bridge: {bridgeEx.Message}");
                }
            }
            finally
            {
                _isPolling = false;
            }
        }

        /// <summary>
        /// Lower-cases all lines and checks keyword groups in fixed order, first match wins: logs
        /// with both "timeout" and "diverge" report CONNECTION.
        /// </summary>
        private static string ClassifyError(List<string> logs)
        {
            var allText = string.Join("\n", logs).ToLowerInvariant();

            if (allText.Contains("self intersection") || allText.Contains("degenerate") || allText.Contains("zero area") || allText.Contains("negative volume"))
                return "GEOMETRY: Check mesh quality — self-intersections or degenerate faces detected";

            if (allText.Contains("connection refused") || allText.Contains("timeout") || allText.Contains("dns") || allText.Contains("unreachable"))
                return "CONNECTION: Server communication error — check network or server status";

            if (allText.Contains("diverge") || allText.Contains("floating point exception") || allText.Contains("matrix singular") || allText.Contains("sigfpe"))
                return "OPENFOAM: Solver diverged — try reducing time step or checking boundary conditions";

            if (allText.Contains("oom") || allText.Contains("out of memory") || allText.Contains("killed") || allText.Contains("segfault"))
                return "SERVER: Out of memory or crash — reduce mesh size or request more resources";

            // No keyword matched: show at most the first 200 characters of the last line.
            if (logs.Count > 0)
                return $"UNKNOWN: {logs.Last().Substring(0, Math.Min(200, logs.Last().Length))}";

            return "Failed (no logs available)";
        }

        public void Dispose()
        {
            StopMonitoring();
        }
    }
}
