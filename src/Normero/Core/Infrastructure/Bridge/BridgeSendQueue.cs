/*
 * Collects outgoing bridge commands and sends them in a batch when a one-shot timer fires.
 * QueueEvent stores each payload under its command in a shared dictionary and arms the timer only
 * if no drain is pending. DrainQueue takes and clears that dictionary under the same lock, then
 * sends every entry on Rhino's UI thread. SendImmediate skips the queue and timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;

namespace Normero.Core.Infrastructure.Bridge
{
    /// <summary>
    /// BridgeSendQueue
    ///
    /// Accumulates bridge messages for a short delay and sends them all
    /// in a single InvokeOnUiThread call.
    ///</summary>
    public class BridgeSendQueue
    {
        private readonly IBridge _bridge;
        private System.Threading.Timer _drainTimer;
        /// <summary>
        /// Set when a timer is armed and reset by DrainQueue or Dispose, so later calls in the same
        /// 10 ms window join the existing timer instead of delaying the send.
        /// </summary>
        private bool _drainScheduled;
        private const int DRAIN_DELAY_MS = 10;

        private readonly object _lock = new object();
        private readonly Dictionary<string, object> _pendingEvents = new Dictionary<string, object>();

        public BridgeSendQueue(IBridge bridge)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        }

        /// <summary>
        /// Queue a bridge event to be sent after a short delay (10 ms).
        /// Deduplicates events with the same command name within the delay period.
        /// </summary>
        public void QueueEvent(string command, object payload)
        {
            lock (_lock)
            {
                // A later payload for the same command replaces the earlier one: queuing "x" with
                // payload 1 and then 2 within the window sends only 2.
                _pendingEvents[command] = payload;

                if (!_drainScheduled)
                {
                    _drainScheduled = true;
                    _drainTimer?.Dispose();
                    // The Infinite period makes the timer fire only once. Its callback runs on a
                    // thread-pool thread, which is why DrainQueue hands the sending to the UI
                    // thread.
                    _drainTimer = new System.Threading.Timer(_ => DrainQueue(), null, DRAIN_DELAY_MS, System.Threading.Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Send a bridge event immediately without queuing.
        /// Use for critical one-shot events that must not be delayed.
        /// </summary>
        public void SendImmediate(string command, object payload)
        {
            try
            {
                _bridge.SendMessageAsync(command, payload);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"BridgeSendQueue: SendImmediate failed for '{command}': {ex.Message}");
            }
        }

        private void DrainQueue()
        {
            Dictionary<string, object> snapshot;
            lock (_lock)
            {
                if (_pendingEvents.Count == 0)
                {
                    _drainScheduled = false;
                    return;
                }
                // The copy lets the lock be released before sending, so events queued during the
                // send start a new batch rather than changing this one.
                snapshot = new Dictionary<string, object>(_pendingEvents);
                _pendingEvents.Clear();
                _drainScheduled = false;
                _drainTimer?.Dispose();
                _drainTimer = null;
            }

            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                foreach (var kvp in snapshot)
                {
                    try { _bridge.SendMessageAsync(kvp.Key, kvp.Value); }
                    catch (Exception ex) { PanelLogger.LogError($"BridgeSendQueue: Error sending '{kvp.Key}': {ex.Message}"); }
                }
                if (snapshot.Count > 1)
                {
                    PanelLogger.LogDebug($"BridgeSendQueue: Drained {snapshot.Count} events in one batch: [{string.Join(", ", snapshot.Keys)}]");
                }
            });
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _drainTimer?.Dispose();
                _drainTimer = null;
                // Events still pending are dropped, not sent.
                _pendingEvents.Clear();
                _drainScheduled = false;
            }
        }
    }
}
