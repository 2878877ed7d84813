using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Data.Tables;
using Normero.Core.Domain.Models;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Bridge;
using Rhino;

namespace Normero.Core.Infrastructure.Services
{
    /// <summary>
    /// Service to track user sessions and activity in Azure Table Storage.
    ///
    /// Thread-safety note: a per-instance semaphore guards the two lifecycle
    /// methods against concurrent invocation. Callers may fire and forget,
    /// so without the gate two EndSessionAsync calls can race: each one captures
    /// the same _sessionStart, computes the same sessionMinutes, increments the
    /// aggregate counter by that amount, and we end up double-counting the
    /// session. The semaphore makes the read-modify-write atomic across calls.
    ///
    /// The timer-driven heartbeat is fire-and-forget and doesn't mutate any
    /// state we share with these methods (it just upserts LastSeen blind),
    /// so we don't need to gate it.
    /// </summary>
    public sealed class UserActivityService : IUserActivityService
    {
        /// <summary>
        /// One shared instance, so a single heartbeat timer and session start exist per process.
        /// </summary>
        private static readonly Lazy<UserActivityService> _instance =
            new Lazy<UserActivityService>(() => new UserActivityService());

        public static UserActivityService Instance => _instance.Value;

        /// <summary>
        /// Stays null when no connection string is found or setup fails, and every other method
        /// then returns without doing anything.
        /// </summary>
        private TableClient? _tableClient;
        private Timer? _heartbeatTimer;
        private DateTime? _sessionStart;
        private string? _currentUserId;
        private readonly object _initLock = new object();
        private bool _isInitialized;

        /// <summary>
        /// Allows one caller at a time, so the start and end of a session never run their
        /// read-modify-write steps at the same time.
        /// </summary>
        private readonly SemaphoreSlim _sessionLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Each user has exactly one row: the partition key is the user id and the row key is this
        /// constant.
        /// </summary>
        private const string TableName = "UserActivity";
        private const string RowKeyValue = "activity";

        private UserActivityService() { }

        public async Task InitializeAsync()
        {
            if (_isInitialized) return;
            lock (_initLock)
            {
                if (_isInitialized) return;
            }

            try
            {
                // A missing secret or any failure still marks the service as initialized, so it
                // does not try again and tracking stays off.
                var connectionString = await KeyVaultService.Instance.GetSecretAsync("AuditTableConnectionString");
                if (string.IsNullOrEmpty(connectionString))
                {
                    _isInitialized = true;
                    return;
                }

                _tableClient = new TableClient(connectionString, TableName);
                await _tableClient.CreateIfNotExistsAsync();
                _isInitialized = true;
            }
            catch (Exception)
            {
                // Activity tracking is non-critical
                _isInitialized = true;
            }
        }

        /// <summary>
        /// Returns at once when the table is unavailable or the user is null; no session start is
        /// recorded and no timer is created.
        /// </summary>
        public async Task StartSessionAsync(UserContext user)
        {
            if (_tableClient == null || user == null) return;

            // Guard against two sign-in events landing at the same time. Two
            // concurrent StartSessionAsync calls would otherwise each spawn a
            // heartbeat timer and collide on the entity ETag.
            await _sessionLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Set before the table write, so the session still counts as started even if that
                // write fails.
                _currentUserId = user.UserId;
                _sessionStart = DateTime.UtcNow;

                // Optimistic concurrency loop: read current ETag, update with retry
                try
                {
                    var now = DateTime.UtcNow;
                    TableEntity? entity;

                    try
                    {
                        // A 404 here means this is the user's first session and sends control to
                        // the create branch below.
                        var existing = await _tableClient.GetEntityAsync<TableEntity>(user.UserId, RowKeyValue);
                        entity = existing.Value;
                        const int MaxRetries = 3;
                        for (int attempt = 0; attempt < MaxRetries; attempt++)
                        {
                            try
                            {
                                // The count is recomputed from the entity fetched on each attempt,
                                // so a retry after a conflict adds one to the newest stored value,
                                // not to a stale one.
                                entity["SessionCount"] = (entity.GetInt32("SessionCount") ?? 0) + 1;
                                entity["LastSeen"] = now;
                                entity["DisplayName"] = user.Name;
                                entity["Email"] = user.Email;
                                entity["Version"] = GetPluginVersion();

                                // Replace with the entity's ETag fails with 412 if another writer
                                // changed the row after it was read.
                                await _tableClient.UpdateEntityAsync(entity, entity.ETag, TableUpdateMode.Replace);
                                break; // success
                            }
                            catch (RequestFailedException ex) when (ex.Status == 412) // PreconditionFailed (ETag mismatch)
                            {
                                // ETag 412 is a real signal of concurrent mutation. The
                                // retry loop will recover, but log so we can spot it if it
                                // becomes frequent.
                                Core.Observability.Runtime.Emit(Core.Observability.Signals.Log(
                                    Core.Observability.LogLevel.INFO,
                                    "useractivity",
                                    $"ETag 412 on StartSession attempt={attempt + 1}/{MaxRetries}",
                                    op: "StartSession"));

                                if (attempt == MaxRetries - 1)
                                    break; // Exhausted retries
                                // The delay is 100 × 3^attempt, so 100 ms after the first conflict
                                // and 300 ms after the second; the third conflict ends the loop.
                                await Task.Delay(100 * (int)Math.Pow(3, attempt)); // 100ms, 300ms backoff
                                var refreshed = await _tableClient.GetEntityAsync<TableEntity>(user.UserId, RowKeyValue);
                                entity = refreshed.Value;
                            }
                        }
                    }
                    catch (RequestFailedException ex) when (ex.Status == 404)
                    {
                        // Create new entity
                        entity = new TableEntity(user.UserId, RowKeyValue)
                        {
                            { "Email", user.Email },
                            { "DisplayName", user.Name },
                            { "FirstSeen", now },
                            { "LastSeen", now },
                            { "TotalSessionMinutes", 0L },
                            { "SessionCount", 1 },
                            { "Version", GetPluginVersion() }
                        };

                        // If another writer creates the row first, this add fails and the outer
                        // catch drops the error, so this session is not counted.
                        await _tableClient.AddEntityAsync(entity);
                    }
                }
                catch (Exception)
                {
                    // Non-critical tracking - never disrupt UI
                }

                // Heartbeat timer every 5 minutes
                _heartbeatTimer?.Dispose();
                // The timer is created even when the table writes failed, so LastSeen can still
                // move forward. The first tick comes 5 minutes after start.
                _heartbeatTimer = new Timer(async _ =>
                {
                    try { await HeartbeatAsync(); } catch (Exception) { }
                }, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
            }
            finally
            {
                _sessionLock.Release();
            }
        }

        /// <summary>
        /// Merge upsert changes only LastSeen, so counters written by the start and end of a
        /// session are left untouched.
        /// </summary>
        private async Task HeartbeatAsync()
        {
            if (_tableClient == null || _currentUserId == null) return;

            try
            {
                var heartbeatEntity = new TableEntity(_currentUserId, RowKeyValue)
                {
                    { "LastSeen", DateTime.UtcNow }
                };

                await _tableClient.UpsertEntityAsync(heartbeatEntity, TableUpdateMode.Merge);
            }
            catch (Exception)
            {
                // Non-critical tracking - never disrupt UI
            }
        }

        /// <summary>
        /// Safe to call with no active session: it stops the timer and clears the state. A second
        /// call finds no session start and adds no minutes.
        /// </summary>
        public async Task EndSessionAsync()
        {
            await _sessionLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The timer is stopped before the totals are written, so no heartbeat starts after
                // the session has ended.
                _heartbeatTimer?.Dispose();
                _heartbeatTimer = null;

                if (_tableClient == null || _currentUserId == null || !_sessionStart.HasValue)
                {
                    _currentUserId = null;
                    _sessionStart = null;
                    return;
                }

                try
                {
                    var sessionDuration = DateTime.UtcNow - _sessionStart.Value;
                    // The cast truncates toward zero; for example, 4 minutes 59 seconds adds 4,
                    // and a session under one minute adds 0.
                    long sessionMinutes = (long)sessionDuration.TotalMinutes;
                    var now = DateTime.UtcNow;

                    // Optimistic concurrency loop: read current ETag, update with retry
                    try
                    {
                        var existing = await _tableClient.GetEntityAsync<TableEntity>(_currentUserId, RowKeyValue);
                        var entity = existing.Value;
                        const int MaxRetries = 3;
                        for (int attempt = 0; attempt < MaxRetries; attempt++)
                        {
                            try
                            {
                                // Rebuilt from the entity fetched on each attempt, so the minutes
                                // are added once to the newest stored total.
                                entity["TotalSessionMinutes"] = (entity.GetInt64("TotalSessionMinutes") ?? 0) + sessionMinutes;
                                entity["LastSeen"] = now;

                                await _tableClient.UpdateEntityAsync(entity, entity.ETag, TableUpdateMode.Replace);
                                break; // success
                            }
                            catch (RequestFailedException ex) when (ex.Status == 412) // PreconditionFailed (ETag mismatch)
                            {
                                Core.Observability.Runtime.Emit(Core.Observability.Signals.Log(
                                    Core.Observability.LogLevel.INFO,
                                    "useractivity",
                                    $"ETag 412 on EndSession attempt={attempt + 1}/{MaxRetries}",
                                    op: "EndSession"));

                                if (attempt == MaxRetries - 1)
                                    break; // Exhausted retries
                                // Same backoff as at session start: 100 ms, then 300 ms, with no
                                // wait after the last attempt.
                                await Task.Delay(100 * (int)Math.Pow(3, attempt)); // 100ms, 300ms backoff
                                var refreshed = await _tableClient.GetEntityAsync<TableEntity>(_currentUserId, RowKeyValue);
                                entity = refreshed.Value;
                            }
                        }
                    }
                    catch (RequestFailedException ex) when (ex.Status == 404)
                    {
                        // Entity doesn't exist, create it
                        var endEntity = new TableEntity(_currentUserId, RowKeyValue)
                        {
                            { "LastSeen", now },
                            { "FirstSeen", _sessionStart.Value },
                            { "TotalSessionMinutes", sessionMinutes },
                            { "SessionCount", 1 },
                            { "Version", GetPluginVersion() }
                        };

                        await _tableClient.AddEntityAsync(endEntity);
                    }
                }
                catch (Exception)
                {
                    // Non-critical tracking - never disrupt UI
                }

                // Cleared even when the write failed, so a later call cannot add the same minutes
                // again.
                _currentUserId = null;
                _sessionStart = null;
            }
            finally
            {
                _sessionLock.Release();
            }
        }

        /// <summary>
        /// Returns "unknown" when the assembly has no version or when reading it throws.
        /// </summary>
        private static string GetPluginVersion()
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }
    }
}
