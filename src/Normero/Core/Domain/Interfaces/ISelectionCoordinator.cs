namespace Normero.Core.Domain.Interfaces;

/// <summary>
/// Centralized coordinator for all selection logic.
/// Single-point task executor for selection-related operations.
///
/// Solves:
/// - Metadata clearing during boot (via queue + verification)
/// - Multiple IdleUpdates collisions (single execution loop)
/// - Stale selection state (can invalidate & rebuild)
/// - Race conditions (global selection lock)
///
/// Usage:
/// 1. Call Enable() when add-in is ready
/// 2. Call Disable() to pause
/// 3. Call RequestRefresh() for current idle selection
/// 4. Call RequestSceneRefresh() for full scene sync
/// </summary>
public interface ISelectionCoordinator
{
    /// <summary>
    /// Enable selection coordination (call when add-in boots, after all services ready).
    /// </summary>
    void Enable();

    /// <summary>
    /// Disable selection coordination (call on shutdown or to pause).
    /// </summary>
    void Disable();

    /// <summary>
    /// Request immediate single refresh (coordinator picks current selection).
    /// </summary>
    void RequestRefresh();

    /// <summary>
    /// Request full scene sync (all baked semantic objects).
    /// </summary>
    void RequestSceneRefresh();

    /// <summary>
    /// Queue an event for background processing.
    /// Safe to call from any context (IdleUpdate, Document change, etc).
    /// </summary>
    void QueueEvent(string command, object payload);

    /// <summary>
    /// Send WebView2 ExecuteScriptAsync immediately (bypass queue).
    /// Used for time-critical boot operations.
    /// </summary>
    void SendImmediate(string command, object payload);
}
