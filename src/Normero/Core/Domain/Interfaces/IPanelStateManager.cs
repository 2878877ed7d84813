using System;

namespace Normero.Core.Domain.Interfaces;

/// <summary>
/// Centralized panel state manager for event-driven initialization patterns.
///
/// BackgroundMaps pattern: Event-driven state flags prevent premature message delivery.
///
/// Key Responsibilities:
/// - Track initialization completion (IsInitialized)
/// - Track WebView readiness (IsWebViewReady)
/// - Gate background message delivery until prerequisites met
/// - Provide diagnostic logging with timing precision
///
/// Why This Matters:
/// CEFBridger_Panel.OnCreateComplete() fires at T≈0ms, but the panel may not be truly initialized yet.
/// By checking both flags before sending messages, we prevent the "silent failure" case where
/// messages are sent to an uninitialized WebView2 context.
/// </summary>
public interface IPanelStateManager
{
    /// <summary>
    /// True after panel initialization event fires (CEFBridger_Panel.OnCreateComplete).
    /// Message delivery can BEGIN when this is true.
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// True after WebView2 rendering context is ready (beginOperation event received).
    ///
    /// Message delivery can COMPLETE when this is true.
    /// Before this, messages are buffered and temporarily queued.
    /// </summary>
    bool IsWebViewReady { get; }

    /// <summary>
    /// Number of queued updates waiting for WebView ready.
    /// Used for diagnostic logging.
    /// </summary>
    int QueuedUpdateCount { get; }

    /// <summary>
    /// Mark panel initialization as complete.
    /// Called from App.OnCreateComplete event handler.
    ///
    /// This is FAST (&lt; 1ms) - just sets a flag and logs.
    /// </summary>
    void MarkInitialized();

    /// <summary>
    /// Mark WebView2 as ready to receive messages.
    /// Called from App.WebView_OnPageReady event handler.
    ///
    /// This TRIGGERS FLUSH of queued updates.
    /// Safe to call multiple times (idempotent).
    /// </summary>
    void MarkWebViewReady();

    /// <summary>
    /// Queue an update for later delivery when WebView is ready.
    /// Used by IdleUpdateBackground when state prerequisites not met.
    ///
    /// Updates are flushed in FIFO order when WebViewReady fires.
    ///
    /// Returns:
    /// - true if queued successfully (will be delivered later)
    /// - false if queue full (update dropped, should retry on next tick)
    /// </summary>
    bool QueueUpdate(System.Action updateAction, string updateType = "unknown");

    /// <summary>
    /// Reset state flags for Revit session switching (not typical usage).
    ///
    /// Use this if:
    /// - Panel is being closed/reopened
    /// - Revit session ended and restarted
    /// - Need to verify state flags are working correctly
    /// </summary>
    void Reset();

    /// <summary>
    /// Raised when WebView2 finishes initializing and is ready to receive messages.
    /// Subscribe to this event to be notified of WebView readiness.
    /// </summary>
    event EventHandler WebViewReady;
}
