/*
 * Collects usage events in an in-memory concurrent queue and writes them to an Azure Storage table
 * named by TableName. TrackEvent builds a TelemetryEntry only when telemetry consent resolves
 * true. FlushTelemetryAsync drains up to DequeueCapPerFlush entries, groups them by partition key,
 * and submits them in transactions of at most TransactionBatchSize. Flushes are started by a
 * 30-second timer, by the queue reaching TransactionBatchSize, and by FlushAsync or FlushSync. The
 * table client is created from a connection string fetched through KeyVaultService, and each flush
 * retries that setup while the client is still null.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Azure.Data.Tables;
using Rhino;
using Normero.Core.Domain.Interfaces;

namespace Normero.Core.Infrastructure.Services
{
    public class TelemetryService : ITelemetryService
    {
        /// <summary>
        /// Created on first access to Instance, which also starts the background initialisation and
        /// the flush timer.
        /// </summary>
        private static TelemetryService? _instance;
        private readonly string _userId;
        private readonly ConcurrentQueue<TelemetryEntry> _telemetryQueue;
        /// <summary>
        /// Kept in a field so the timer is referenced for the lifetime of the service.
        /// </summary>
        private readonly Timer? _flushTimer;
        /// <summary>
        /// Stays null until initialisation succeeds; FlushTelemetryAsync treats null as "try to
        /// initialise again".
        /// </summary>
        private TableClient? _telemetryTableClient;
        /// <summary>
        /// Ensures the Backend.Unavailable event is queued at most once per instance, while the
        /// console line is written on every failed attempt.
        /// </summary>
        private bool _backendUnavailableLogged;
        /// <summary>
        /// Also the queue length that triggers an immediate flush. It matches the 100-action limit
        /// of an Azure Table transaction.
        /// </summary>
        private const int TransactionBatchSize = 100;
        /// <summary>
        /// Caps one flush at 500 entries: with 700 queued, 500 are sent now and 200 wait for the
        /// next flush.
        /// </summary>
        private const int DequeueCapPerFlush = 500;
        private const string TableName = "TelemetryLog";
        private const string UnknownFeature = "Unknown";

        public static TelemetryService Instance => _instance ??= new TelemetryService();

        private TelemetryService()
        {
            _userId = GetOrCreateUserId();
            _telemetryQueue = new ConcurrentQueue<TelemetryEntry>();
            // Initialisation runs without being awaited so construction does not wait on the
            // secret lookup; a faulted task only produces a console line.
            _ = InitializeAzureTableAsync().ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    RhinoApp.WriteLine($"[Telemetry] Init failed: {t.Exception?.InnerException?.Message}");
                }
            }, TaskContinuationOptions.ExecuteSynchronously);

            // First fires 30 seconds after construction and then every 30 seconds; the try/catch
            // stops an exception from escaping the async timer callback.
            _flushTimer = new Timer(async _ =>
            {
                try { await FlushTelemetryAsync(); }
                catch (Exception ex) { RhinoApp.WriteLine($"[Telemetry] Flush timer error: {ex.Message}"); }
            }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }

        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

        /// <summary>
        /// Any exception, or a session context that is not yet initialised, counts as no consent,
        /// so early events are dropped instead of queued.
        /// </summary>
        private static bool IsTelemetryConsented()
        {
            try
            {
                if (!Core.Observability.SessionContext.IsInitialized) return false;
                return Core.Observability.RuntimeConsentOverride.ResolveTelemetry(
                    Core.Observability.SessionContext.Current.Consent.Telemetry);
            }
            catch { return false; }
        }

        /// <summary>
        /// The id is read from the "telemetry_id" file under the application data folder and
        /// trimmed; if the file is missing, a new GUID is created and written. It is used as UserId
        /// only when no token user is available.
        /// </summary>
        private string GetOrCreateUserId()
        {
            var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Normero");
            var idFilePath = Path.Combine(appDataPath, "telemetry_id");

            if (File.Exists(idFilePath))
            {
                return File.ReadAllText(idFilePath).Trim();
            }

            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }

            var newId = Guid.NewGuid().ToString();
            File.WriteAllText(idFilePath, newId);
            return newId;
        }

        /// <summary>
        /// "anonymous" and empty input map to an empty string, so events without a signed-in user
        /// carry no hash.
        /// </summary>
        private static string HashEmail(string email)
        {
            if (string.IsNullOrEmpty(email) || email == "anonymous") return string.Empty;
            // FNV-1a hash — deterministic across process restarts (unlike GetHashCode which uses a random seed in .NET Core+)
            var bytes = Encoding.UTF8.GetBytes(email);
            // These are the standard 64-bit FNV-1a offset basis and prime; each byte is XORed in
            // and then multiplied, with overflow wrapping in unchecked ulong arithmetic.
            const ulong fnvOffsetBasis = 14695981039346656037;
            const ulong fnvPrime = 1099511628211;
            var hash = fnvOffsetBasis;
            foreach (var b in bytes)
            {
                hash ^= b;
                hash *= fnvPrime;
            }
            // "x16" always yields 16 lowercase hex digits, with leading zeros kept.
            return hash.ToString("x16");
        }

        /// <summary>
        /// null becomes "{}"; if serialisation throws, a fixed error object is stored so the event
        /// is still queued.
        /// </summary>
        private static string SerializeProperties(object? properties)
        {
            if (properties == null)
                return "{}";

            try
            {
                return JsonSerializer.Serialize(properties, JsonOptions);
            }
            catch
            {
                // Fallback to safe representation on serialization failure
                return "{\"error\":\"serialization\"}";
            }
        }

        private async Task InitializeAzureTableAsync()
        {
            try
            {
                // An empty or missing connection string returns quietly with the client still
                // null, so every later flush tries again.
                var connectionString = await KeyVaultService.Instance.GetSecretAsync("AuditTableConnectionString", null);
                if (string.IsNullOrEmpty(connectionString))
                    return;

                var tableServiceClient = new TableServiceClient(connectionString);
                _telemetryTableClient = tableServiceClient.GetTableClient(TableName);
                await _telemetryTableClient.CreateIfNotExistsAsync();
            }
            catch (Exception)
            {
                RhinoApp.WriteLine($"[Telemetry] Backend unavailable");
                // The event recorded here goes through TrackEvent into the queue, and it is
                // written only once a later initialisation succeeds.
                if (!_backendUnavailableLogged)
                {
                    _backendUnavailableLogged = true;
                    TrackEvent("Backend.Unavailable", new Dictionary<string, object?>
                    {
                        ["source"] = "Telemetry"
                    }, feature: "Plugin", operation: "Init");
                }
            }
        }

        /// <summary>
        /// Never throws to the caller: the consent check comes first, and any failure while
        /// building or queuing the entry is swallowed.
        /// </summary>
        public void TrackEvent(
            string eventName,
            object? properties = null,
            int tokensUsed = 0,
            string? feature = null,
            string? operation = null,
            string? result = null,
            int? durationMs = null,
            string? correlationId = null)
        {

            if (!IsTelemetryConsented()) return;

            try
            {
                // Prefers the user id from the current token and falls back to the persistent
                // local id.
                var tokenUser = TokenValidationService.Instance.GetCurrentUser();
                var realUserId = tokenUser?.UserId ?? _userId;
                // Hash email for privacy before telemetry — never send plain email to cloud storage
                var emailForHash = tokenUser?.Email ?? "anonymous";
                var emailHash = HashEmail(emailForHash);

                var now = DateTime.UtcNow;

                // PartitionKey=yyyy-MM-dd|Feature, RowKey=timestamp + uniqueness guid
                var effectiveFeature = string.IsNullOrWhiteSpace(feature) ? UnknownFeature : feature;
                // Millisecond timestamp plus a 32-digit GUID, so two events in the same
                // millisecond still get distinct row keys within a partition.
                var rowKey = $"{now:yyyy-MM-dd-HH-mm-ss-fff}_{Guid.NewGuid():N}";
                // The partition key groups rows by UTC day and feature, and an empty or whitespace
                // feature falls back to UnknownFeature.
                var sessionId = SessionManager.GetCurrentRhinoSessionId() ?? "no-session";

                var entry = new TelemetryEntry
                {
                    PartitionKey = $"{now:yyyy-MM-dd}|{effectiveFeature}",
                    RowKey = rowKey,
                    UserId = realUserId,
                    SessionId = sessionId,
                    EmailHash = emailHash,
                    EventName = eventName,
                    Properties = SerializeProperties(properties),
                    TokensUsed = tokensUsed,
                    Timestamp = now,
                    Version = typeof(TelemetryService).Assembly.GetName().Version?.ToString() ?? "0.0.1",
                    Feature = effectiveFeature,
                    Operation = operation ?? string.Empty,
                    Result = result ?? string.Empty,
                    DurationMs = durationMs,
                    CorrelationId = correlationId ?? string.Empty
                };

                _telemetryQueue.Enqueue(entry);

                // Flushes early without awaiting once 100 entries are waiting, in addition to the
                // timer.
                if (_telemetryQueue.Count >= TransactionBatchSize)
                {
                    _ = FlushTelemetryAsync();
                }
            }
            catch
            {
                /* Ignore */
            }
        }

        /// <summary>
        /// Flushes pending telemetry to the Azure table in per-partition transaction batches.
        /// </summary>
        private async Task FlushTelemetryAsync()
        {
            // Retrying initialisation here lets telemetry recover once the secret or the backend
            // becomes available.
            if (_telemetryTableClient == null)
            {
                await InitializeAzureTableAsync();
                if (_telemetryTableClient == null) return;
            }

            if (_telemetryQueue.IsEmpty) return;

            try
            {
                var entriesToProcess = new List<TelemetryEntry>();
                // Dequeueing stops at the cap or at an empty queue, whichever comes first.
                while (entriesToProcess.Count < DequeueCapPerFlush
                   && _telemetryQueue.TryDequeue(out var entry))
                    entriesToProcess.Add(entry);

                if (entriesToProcess.Count == 0)
                    return;

                // Grouping is needed because every action in one Azure Table transaction must
                // share a partition key.
                var entriesByPartition = entriesToProcess
                   .GroupBy(e => e.PartitionKey)
                   .ToList();

                foreach (var partitionGroup in entriesByPartition)
                {
                    var partitionEntries = partitionGroup.ToList();

                    // Splits each partition into transactions of at most 100: 250 entries in one
                    // partition become batches of 100, 100 and 50, starting at i = 0, 100 and 200.
                    for (var i = 0; i < partitionEntries.Count; i += TransactionBatchSize)
                    {
                        var batch = partitionEntries
                            .Skip(i)
                            .Take(TransactionBatchSize)
                            .ToList();

                        var actions = batch.Select(entry =>
                        {
                            var tableEntity = new TableEntity(entry.PartitionKey, entry.RowKey)
                            {
                                { "UserId", entry.UserId },
                                { "SessionId", entry.SessionId },
                                { "EmailHash", entry.EmailHash },
                                { "EventName", entry.EventName },
                                { "Properties", entry.Properties },
                                { "TokensUsed", entry.TokensUsed },
                                { "Timestamp", entry.Timestamp },
                                { "Version", entry.Version },
                                { "Feature", entry.Feature },
                                { "Operation", entry.Operation },
                                { "Result", entry.Result },
                                { "CorrelationId", entry.CorrelationId }
                            };
                            // DurationMs is written only when it has a value, so events without a
                            // duration have no such column.
                            if (entry.DurationMs.HasValue)
                                tableEntity["DurationMs"] = entry.DurationMs.Value;
                            return new TableTransactionAction(TableTransactionActionType.Add, tableEntity);
                        }).ToList();

                        // Each batch is submitted separately, so batches sent before a failure
                        // stay written.
                        await _telemetryTableClient.SubmitTransactionAsync(actions);
                    }
                }
            }
            catch (Exception)
            {
                // Entries dequeued for this flush are not put back on the queue when a submit
                // throws.
                RhinoApp.WriteLine($"[Telemetry] Flush failed");
            }
        }

        public async Task FlushAsync() => await FlushTelemetryAsync();

        /// <summary>
        /// Synchronous flush for shutdown: best-effort, short timeout so Rhino closing is not blocked.
        /// </summary>
        public void FlushSync()
        {
            try
            {
                // Runs the flush on the thread pool and waits at most 2 seconds; after the timeout
                // the method returns while the flush may still be running.
                Task.Run(() => FlushAsync()).Wait(TimeSpan.FromSeconds(2));
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[Telemetry] FlushSync failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// One queued event; FlushTelemetryAsync copies its properties into a TableEntity, using
    /// PartitionKey and RowKey as the entity keys.
    /// </summary>
    internal class TelemetryEntry
    {
        public string PartitionKey { get; set; } = string.Empty;
        public string RowKey { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string SessionId { get; set; } = string.Empty;
        public string EmailHash { get; set; } = string.Empty;
        public string EventName { get; set; } = string.Empty;
        public string Properties { get; set; } = string.Empty;
        public int TokensUsed { get; set; }
        public DateTime Timestamp { get; set; }
        public string Version { get; set; } = string.Empty;
        public string Feature { get; set; } = string.Empty;
        public string Operation { get; set; } = string.Empty;
        public string Result { get; set; } = string.Empty;
        /// <summary>
        /// Nullable so that a missing duration is left out of the table row rather than stored as
        /// zero.
        /// </summary>
        public int? DurationMs { get; set; }
        public string CorrelationId { get; set; } = string.Empty;
    }
}
