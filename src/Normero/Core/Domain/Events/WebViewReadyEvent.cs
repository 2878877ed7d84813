using System;

namespace Normero.Core.Domain.Events;

/// <summary>
/// Event fired when WebView2 rendering context is fully initialized and ready to receive messages.
/// </summary>
public class WebViewReadyEvent : EventArgs
{
    /// <summary>UTC timestamp when WebView2 became ready.</summary>
    public DateTime ReadyTime { get; }

    /// <summary>Duration from panel initialization to WebView readiness.</summary>
    public double InitializationDurationMs { get; }

    /// <summary>Number of queued updates flushed after ready.</summary>
    public int QueuedUpdatesFlushed { get; }

    /// <summary>
    /// All values are fixed at construction. QueuedUpdatesFlushed may be zero when nothing was
    /// queued.
    /// </summary>
    public WebViewReadyEvent(DateTime readyTime, double initializationDurationMs, int queuedUpdatesFlushed)
    {
        ReadyTime = readyTime;
        InitializationDurationMs = initializationDurationMs;
        QueuedUpdatesFlushed = queuedUpdatesFlushed;
    }
}
