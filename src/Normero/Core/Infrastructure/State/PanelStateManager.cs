using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using System;
using System.Collections.Generic;

namespace Normero.Core.Infrastructure.State
{
    /// <summary>
    /// Queued update to execute when WebView is ready
    /// </summary>
    public class QueuedUpdate
    {
        public Action? UpdateAction { get; set; }
        public string UpdateType { get; set; } = string.Empty;
        public DateTime QueuedAt { get; set; }
    }

    /// <summary>
    /// State manager for properties panel initialization and WebView synchronization
    /// Ensures updates are queued until WebView is fully ready
    /// </summary>
    public class PanelStateManager : IPanelStateManager
    {
        /// <summary>
        /// One lock guards the flags, timestamps and queue, so QueueUpdate's readiness check and
        /// enqueue happen together with the flush in MarkWebViewReady.
        /// </summary>
        private readonly object _lock = new object();
        private bool _isInitialized = false;
        private bool _isWebViewReady = false;
        private readonly List<QueuedUpdate> _updateQueue = new List<QueuedUpdate>();
        /// <summary>
        /// Once full, the oldest entry is evicted so the most recent updates survive.
        /// </summary>
        private const int MAX_QUEUE_SIZE = 100; // Prevent unbounded growth

        // Track initialization timing for diagnostics
        private DateTime? _initializationStartTime = null;
        private DateTime? _webViewReadyTime = null;

        /// <summary>
        /// Event fired when WebView is marked ready
        /// </summary>
        public event EventHandler? WebViewReady;

        /// <summary>
        /// Gets whether the panel has been initialized (OnLoaded called)
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                lock (_lock)
                {
                    return _isInitialized;
                }
            }
        }

        /// <summary>
        /// Gets whether the WebView is ready to receive updates
        /// </summary>
        public bool IsWebViewReady
        {
            get
            {
                lock (_lock)
                {
                    return _isWebViewReady;
                }
            }
        }

        /// <summary>
        /// Gets the number of queued updates waiting to be flushed
        /// </summary>
        public int QueuedUpdateCount
        {
            get
            {
                lock (_lock)
                {
                    return _updateQueue.Count;
                }
            }
        }

        /// <summary>
        /// Marks the panel as initialized
        /// </summary>
        public void MarkInitialized()
        {
            lock (_lock)
            {
                _isInitialized = true;
                // The initialization start time is overwritten on every call, so the logged
                // duration is measured from the latest MarkInitialized.
                _initializationStartTime = DateTime.Now;
                PanelLogger.LogInfo("PanelStateManager: Panel marked as initialized");
            }
        }

        /// <summary>
        /// Marks the WebView as ready and fires the WebViewReady event
        /// Should be called when "Bridge initialized" message is received from JavaScript
        /// </summary>
        public void MarkWebViewReady()
        {
            // Updates are copied out and run after the lock is released, so an update action can
            // call back into this manager without blocking on the lock.
            List<QueuedUpdate> updatesToFlush;
            lock (_lock)
            {
                // Check if already ready - prevent duplicate calls
                if (_isWebViewReady)
                {
                    PanelLogger.LogDebug("PanelStateManager: MarkWebViewReady called but WebView already marked as ready (ignoring duplicate call)");
                    // A second ready signal returns early, which keeps queued updates from running
                    // twice and the event from firing again.
                    return;
                }

                // The flag is set inside the same lock as the queue snapshot, so any QueueUpdate
                // after this point returns false and the caller runs its update directly instead
                // of adding it to a queue that will never be flushed again.
                _isWebViewReady = true;
                _webViewReadyTime = DateTime.Now;

                // Log initialization timing
                if (_initializationStartTime.HasValue)
                {
                    var initDuration = (_webViewReadyTime.Value - _initializationStartTime.Value).TotalMilliseconds;
                    PanelLogger.LogInfo($"PanelStateManager: WebView marked as ready (initialization took {initDuration:F0}ms)");
                }
                else
                {
                    PanelLogger.LogInfo("PanelStateManager: WebView marked as ready");
                }

                // Copy queued updates before clearing
                updatesToFlush = new List<QueuedUpdate>(_updateQueue);
                _updateQueue.Clear();
            }

            // Fire event after releasing lock to prevent deadlocks
            WebViewReady?.Invoke(this, EventArgs.Empty);
            PanelLogger.LogInfo($"PanelStateManager: WebViewReady event fired, flushing {updatesToFlush.Count} queued updates");

            // Flush queued updates
            if (updatesToFlush.Count > 0)
            {
                PanelLogger.LogInfo($"PanelStateManager: Flushing {updatesToFlush.Count} queued updates");
                // Updates run in queue order; one failing update is logged and the rest still run.
                foreach (var update in updatesToFlush)
                {
                    try
                    {
                        var queueAge = (DateTime.Now - update.QueuedAt).TotalMilliseconds;
                        PanelLogger.LogDebug($"PanelStateManager: Executing queued {update.UpdateType} update (queued {queueAge:F0}ms ago)");
                        update.UpdateAction?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogError($"PanelStateManager: Error executing queued {update.UpdateType} update: " + ex.Message);
                    }
                }
                PanelLogger.LogInfo($"PanelStateManager: Successfully flushed {updatesToFlush.Count} queued updates");
            }
        }

        /// <summary>
        /// Queues an update if WebView is not ready, otherwise returns false
        /// Returns true if update was queued, false if WebView is ready and update should execute immediately
        /// </summary>
        /// <param name="updateAction">Action to queue</param>
        /// <param name="updateType">Type of update for debugging (e.g., "view", "visual_style")</param>
        public bool QueueUpdate(Action updateAction, string updateType = "unknown")
        {
            // A null action is reported as "not queued", the same result as a ready WebView, so
            // callers cannot tell these cases apart by the return value.
            if (updateAction == null)
                return false;

            lock (_lock)
            {
                // Returning false here hands execution back to the caller; the caller must run the
                // action itself.
                if (_isWebViewReady)
                {
                    return false; // WebView is ready, update should execute immediately
                }

                // Limit queue size to prevent unbounded growth
                if (_updateQueue.Count >= MAX_QUEUE_SIZE)
                {
                    PanelLogger.LogWarn($"PanelStateManager: Update queue full ({MAX_QUEUE_SIZE} items), dropping oldest {updateType} update");
                    _updateQueue.RemoveAt(0);
                }

                _updateQueue.Add(new QueuedUpdate
                {
                    UpdateAction = updateAction,
                    UpdateType = updateType,
                    QueuedAt = DateTime.Now
                });

                PanelLogger.LogDebug($"PanelStateManager: Queued {updateType} update (queue size: {_updateQueue.Count})");
                return true;
            }
        }

        /// <summary>
        /// Resets the state manager (useful for debugging or recovery)
        /// WARNING: This will reset IsInitialized flag, which can break selection updates.
        /// Only call this when absolutely necessary (e.g., during plugin shutdown).
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                if (_isInitialized)
                {
                    PanelLogger.LogWarn("PanelStateManager: Reset() called while IsInitialized=true. This may break selection updates. Ensure this is intentional (e.g., plugin shutdown). Do NOT call Reset() during OAuth flows or temporary navigations.");
                }
                
                // After a reset the WebView has to be marked ready again before queued updates
                // flush; any updates queued so far are discarded without running.
                _isInitialized = false;
                _isWebViewReady = false;
                _updateQueue.Clear();
                _initializationStartTime = null;
                _webViewReadyTime = null;
                PanelLogger.LogInfo("PanelStateManager: State reset");
            }
        }
    }
}
