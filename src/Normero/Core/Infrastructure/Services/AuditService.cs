/*
 * Collects command audit records in memory and writes them in batches to an Azure table named
 * "CommandAuditLog". InitializeAsync runs once: it fetches a connection string through
 * KeyVaultService, creates the table, and, if that succeeded, starts a timer that flushes every 30
 * seconds. LogCommand drops entries unless telemetry consent resolves true, sanitizes the payload,
 * enqueues the entry, and starts a flush once 100 entries are waiting. A flush dequeues up to 100
 * entries, groups them by session-and-day partition, submits each group as table transactions, and
 * re-queues the dequeued batch on error. A storage request failure also marks the service offline
 * and schedules a reconnect one minute later, so _isOnline is shared by connect, flush and that
 * reconnect task.
 */
using Azure;
using Azure.Data.Tables;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Domain.Models;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using RhinoApp = Rhino.RhinoApp;

namespace Normero.Core.Infrastructure.Services
{
    /// <summary>
    /// Service for logging command executions to Azure Table Storage for audit purposes
    /// Uses row key pattern: {YYYYMMDDHHMMSSfff}_{Command}_{GUID}
    /// </summary>
    public sealed class AuditService : IAuditService
    {
        /// <summary>
        /// Lazy builds the single instance on first access to Instance, and its default mode runs
        /// the factory only once even under concurrent access.
        /// </summary>
        private static readonly Lazy<AuditService> _instance = new(() => new AuditService());
        
        private TableClient? _tableClient;
        /// <summary>
        /// A concurrent queue lets LogCommand enqueue from any thread while a flush on a timer or
        /// pool thread dequeues.
        /// </summary>
        private readonly ConcurrentQueue<AuditLogEntry> _logQueue;
        private Timer? _flushTimer;
        private readonly object _lock = new();
        /// <summary>
        /// While this is false, FlushLogsAsync returns at once and entries simply accumulate in the
        /// queue until ConnectAsync succeeds again.
        /// </summary>
        private bool _isOnline = true;
        private bool _isInitialized;
        
        // Batch settings
        private const int BatchSize = 100;
        /// <summary>
        /// Used both as the timer's first delay and as its repeat period.
        /// </summary>
        private const int FlushIntervalSeconds = 30;

        public static AuditService Instance => _instance.Value;

        private AuditService()
        {
            _logQueue = new ConcurrentQueue<AuditLogEntry>();
        }

        /// <summary>
        /// Initializes the audit service
        /// </summary>
        public async Task InitializeAsync()
        {
            if (_isInitialized) return;

            // The unlocked check is a fast path; the locked check-and-set lets exactly one caller
            // go on to connect, while concurrent callers return without waiting for the
            // connection.
            lock (_lock)
            {
                if (_isInitialized) return;
                _isInitialized = true;
            }

            await ConnectAsync();

            // Start flush timer
            if (_isOnline)
            {
                // The async callback is never awaited by the timer, so the catch inside keeps a
                // flush exception from going unhandled on the timer thread.
                _flushTimer = new Timer(async _ =>
                {
                    try
                    {
                        await FlushLogsAsync();
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine($"AuditService: Flush timer error: {ex.Message}");
                    }
                }, null, TimeSpan.FromSeconds(FlushIntervalSeconds), TimeSpan.FromSeconds(FlushIntervalSeconds));
            }
        }

        private async Task ConnectAsync()
        {
            try
            {
                // A null or empty string leaves the service offline with no table client, so no
                // timer is started and later InitializeAsync calls return early.
                var connectionString = await KeyVaultService.Instance.GetAuditConnectionStringAsync();
                
                if (string.IsNullOrEmpty(connectionString))
                {
                    _isOnline = false;
                    return;
                }

                _tableClient = new TableClient(connectionString, "CommandAuditLog");
                // Any exception from the key lookup, the client constructor or table creation
                // lands in the catch and leaves the service offline.
                await _tableClient.CreateIfNotExistsAsync();
                _isOnline = true;
            }
            catch (Exception)
            {
                // Don't crash - logging is non-critical
                _isOnline = false;
            }
        }

        /// <summary>
        /// Logs a command execution to the audit table with session tracking
        /// </summary>
        public void LogCommand(string userId, string command, object? payload, bool success, long durationMs, string? error = null, string? correlationId = null)
        {
            // Consent is checked before the entry is built, so nothing is queued or sanitized
            // without it.
            if (!IsTelemetryConsented())
                return;

            var entry = new AuditLogEntry
            {
                UserId = userId,
                SessionId = SessionManager.GetCurrentRhinoSessionId() ?? "no-session",
                Command = command,
                Payload = SanitizePayload(payload),
                Success = success,
                DurationMs = durationMs,
                Error = error,
                Timestamp = DateTime.UtcNow,
                CorrelationId = correlationId
            };

            _logQueue.Enqueue(entry);

            // Flush if queue is large
            if (_logQueue.Count >= BatchSize)
            {
                // The flush is started without awaiting, so LogCommand returns immediately.
                FlushLogsAsync();
            }
        }

        /// <summary>
        /// Logs a command execution (overload for backward compatibility)
        /// </summary>
        public void LogCommand(UserContext user, string command, object? payload, bool success, Stopwatch stopwatch, string? error = null, string? correlationId = null)
        {
            // Elapsed time is read when this overload runs, so the stopwatch may still be running.
            LogCommand(user.UserId, command, payload, success, stopwatch.ElapsedMilliseconds, error, correlationId);
        }

        /// <summary>
        /// Flushes queued log entries to Table Storage
        /// </summary>
        private async Task FlushLogsAsync()
        {
            if (!_isOnline || _tableClient == null || !_logQueue.Any())
                return;

            var batch = new List<AuditLogEntry>();
            
            // One call moves at most 100 entries; FlushAllAsync calls repeatedly to drain more.
            while (batch.Count < BatchSize && _logQueue.TryDequeue(out var entry))
            {
                batch.Add(entry);
            }

            if (batch.Count == 0)
                return;

            try
            {
                // Group by partition key for optimal batching
                var entities = batch.Select(e => new AuditLogTableEntity(e));
                // Table transactions need a single partition key and at most 100 operations;
                // grouping satisfies the first and the inner loop the second. Example: 60 entries
                // from session A and 40 from session B give two transactions of 60 and 40.
                var entityGroups = entities.GroupBy(e => e.PartitionKey);

                foreach (var group in entityGroups)
                {
                    var entitiesList = group.ToList();
                    
                    // Process in batches of 100
                    for (int i = 0; i < entitiesList.Count; i += BatchSize)
                    {
                        var batchEntities = entitiesList.Skip(i).Take(BatchSize).ToList();
                        var actions = batchEntities.Select(e => new TableTransactionAction(TableTransactionActionType.Add, e)).ToList();
                        await _tableClient.SubmitTransactionAsync(actions);
                    }
                }
            }
            catch (RequestFailedException)
            {
                // Re-queue failed entries
                RhinoApp.WriteLine($"AuditService: flush failed");
                // The whole dequeued batch goes back to the tail of the queue, behind any entries
                // logged meanwhile.
                foreach (var entry in batch)
                {
                    _logQueue.Enqueue(entry);
                }
                
                // Mark as offline
                _isOnline = false;
                
                // Try to reconnect asynchronously after a delay
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // After the delay, a successful ConnectAsync sets _isOnline back to true
                        // and the still-running timer resumes flushing.
                        await Task.Delay(TimeSpan.FromMinutes(1));
                        await ConnectAsync();
                    }
                    catch (Exception reconnectEx)
                    {
                        RhinoApp.WriteLine($"AuditService: Reconnect failed: {reconnectEx.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                // Other errors re-queue the batch but keep the service online, so the next timer
                // tick retries it.
                RhinoApp.WriteLine($"AuditService: Error flushing logs: {ex.Message}");
                // Re-queue failed entries
                foreach (var entry in batch)
                {
                    _logQueue.Enqueue(entry);
                }
            }
        }

        /// <summary>
        /// Sanitizes payload to remove sensitive data
        /// </summary>
        private string SanitizePayload(object? payload)
        {
            if (payload == null)
                return string.Empty;

            try
            {
                var json = JsonSerializer.Serialize(payload);
                
                // Remove sensitive fields from the serialized payload
                var sensitiveFields = new[] { "token", "password", "secret", "apikey", "apiKey", "authToken" };
                foreach (var field in sensitiveFields)
                {
                    // Matching is case-sensitive, which is why both apiKey spellings are listed,
                    // and only the first occurrence of each name is rewritten. The value between
                    // the colon and the next comma or closing brace is replaced; for example
                    // {"user":"a","token":"xyz"} becomes {"user":"a","token":"[REDACTED]"}.
                    if (json.Contains($"\"{field}\""))
                    {
                        var index = json.IndexOf($"\"{field}\"");
                        var endIndex = json.IndexOf(":", index) + 1;
                        var fieldEndIndex = json.IndexOfAny(new[] { ',', '}' }, endIndex);
                        // Skips the rewrite when no comma or brace follows the colon (IndexOfAny
                        // returns -1) or the value is empty.
                        if (fieldEndIndex > endIndex)
                        {
                            json = json.Substring(0, endIndex) + "\"[REDACTED]\"" + json.Substring(fieldEndIndex);
                        }
                    }
                }

                // Truncate if too long (Azure Table Storage has 32KB property limit)
                if (json.Length > 10000) // Keep some margin
                {
                    // Output is capped at 10000 characters plus the marker suffix.
                    json = json.Substring(0, 10000) + "... [TRUNCATED]";
                }

                return json;
            }
            catch
            {
                // Any serialization failure is recorded as a fixed marker instead of throwing into
                // LogCommand.
                return "[SERIALIZATION ERROR]";
            }
        }

        /// <summary>
        /// Checks if telemetry events are consented — uses runtime override if set.
        /// </summary>
        private static bool IsTelemetryConsented()
        {
            try
            {
                // An uninitialized session or any exception counts as no consent, so nothing is
                // logged.
                if (!Core.Observability.SessionContext.IsInitialized)
                    return false;
                // A runtime override, when set, wins over the session's stored telemetry consent.
                return Core.Observability.RuntimeConsentOverride.ResolveTelemetry(
                    Core.Observability.SessionContext.Current.Consent.Telemetry);
            }
            catch { return false; }
        }

        /// <summary>
        /// Forces immediate flush of all pending logs
        /// </summary>
        public async Task FlushAllAsync()
        {
            while (!_logQueue.IsEmpty)
            {
                var before = _logQueue.Count;
                await FlushLogsAsync();
                // Stops when a pass makes no progress, for example when offline or when a failed
                // flush re-queued everything, so the loop cannot spin forever.
                if (_logQueue.Count >= before)
                    break;
            }
        }

        public void Dispose()
        {
            _flushTimer?.Dispose();
            // The final flush is started but not awaited, so Dispose returns before it finishes.
            FlushAllAsync();
        }

        #region Table Entity Classes

        /// <summary>
        /// Audit log entry structure
        /// </summary>
        private class AuditLogEntry
        {
            public string UserId { get; set; } = string.Empty;
            public string SessionId { get; set; } = string.Empty;
            public string Command { get; set; } = string.Empty;
            public string Payload { get; set; } = string.Empty;
            public bool Success { get; set; }
            public long DurationMs { get; set; }
            public string? Error { get; set; }
            public DateTime Timestamp { get; set; }
            public string? CorrelationId { get; set; }
        }

        /// <summary>
        /// Table entity for command audit log
        /// </summary>
        private class AuditLogTableEntity : ITableEntity
        {
            public string PartitionKey { get; set; } = string.Empty;
            public string RowKey { get; set; } = string.Empty;
            public DateTimeOffset? Timestamp { get; set; } = null;
            public ETag ETag { get; set; }

            public string UserId { get; set; } = string.Empty;
            public string SessionId { get; set; } = string.Empty;
            public string Command { get; set; } = string.Empty;
            public string Payload { get; set; } = string.Empty;
            public bool Success { get; set; }
            public long DurationMs { get; set; }
            public string? Error { get; set; }
            public string? CorrelationId { get; set; }
            public DateTime LogTimestamp { get; set; }

            public AuditLogTableEntity()
            {
            }

            public AuditLogTableEntity(AuditLogEntry entry)
            {
                // Partition by session for faster session-based queries
                // Format: {SessionId}|{YYYYMMDD}
                PartitionKey = $"{entry.SessionId}|{entry.Timestamp:yyyyMMdd}";
                
                // Row key format: {YYYYMMDDHHMMSSfff}_{Command}_{GUID}
                RowKey = $"{entry.Timestamp:yyyyMMddHHmmssfff}_{entry.Command}_{Guid.NewGuid():N}";
                
                UserId = entry.UserId;
                SessionId = entry.SessionId;
                Command = entry.Command;
                Payload = entry.Payload;
                Success = entry.Success;
                DurationMs = entry.DurationMs;
                Error = entry.Error;
                CorrelationId = entry.CorrelationId;
                // LogTimestamp keeps the original log time in its own property alongside the
                // entity's Timestamp.
                LogTimestamp = entry.Timestamp;
                Timestamp = entry.Timestamp;
            }
        }

        #endregion
    }
}
