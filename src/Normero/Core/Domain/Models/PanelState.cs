using System;

namespace Normero.Core.Domain.Models;

/// <summary>
/// Panel state tracking initialization and WebView readiness.
///
/// BackgroundMaps pattern: Event-driven state flags prevent premature message delivery.
/// </summary>
public class PanelState
{
    /// <summary>
    /// True after panel initialization event fires.
    /// Before this, IdleUpdateBackground will retry initialization periodically.
    /// </summary>
    public bool IsInitialized { get; set; }

    /// <summary>
    /// True after WebViewReady event fires (WebView2 initialization complete).
    /// Before this, panel still initializing but essential setup can proceed.
    /// </summary>
    public bool IsWebViewReady { get; set; }

    /// <summary>
    /// Timestamp when PanelInitializedEvent fired.
    /// Used for initialization timeout detection.
    /// </summary>
    public DateTime? InitializationStartTime { get; set; }

    /// <summary>
    /// Timestamp when WebViewReady event fired.
    /// Used for timing diagnostics.
    /// </summary>
    public DateTime? WebViewReadyTime { get; set; }

    /// <summary>
    /// Number of queued updates waiting for WebView ready.
    /// Used for diagnostic logging.
    /// </summary>
    public int QueuedUpdateCount { get; set; }
}
