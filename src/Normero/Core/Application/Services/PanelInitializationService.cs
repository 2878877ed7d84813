namespace Normero.Core.Application.Services;

using System;
using System.Threading.Tasks;
using Core.Domain.Interfaces;
using Core.Infrastructure.Services;

/// <summary>
/// PanelInitializationService - handles panel initialization and ViewReady event
/// </summary>
public class PanelInitializationService
{
    private readonly IBridge _bridge;
    private readonly IPanelStateManager _stateManager;

    /// <summary>
    /// Initializes a new instance of the PanelInitializationService class
    /// </summary>
    public PanelInitializationService(IBridge bridge, IPanelStateManager stateManager)
    {
        // Both dependencies are required; null throws at construction time.
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
    }

    /// <summary>
    /// Initialize panel and set up ViewReady event
    /// Call this when the panel first appears
    /// </summary>
    public async Task<bool> InitializeAsync()
    {
        try
        {
            // Marks the panel initialized and subscribes to WebViewReady before verifying the
            // connection. A false result therefore still leaves both done.
            PanelLogger.LogInfo("PanelInitializationService: Starting panel initialization");

            // Mark as initialized
            _stateManager.MarkInitialized();

            // Listen for WebView ready event
            _stateManager.WebViewReady += OnWebViewReady;

            // Verify the bridge connection
            if (await _bridge.VerifyConnectionAsync())
            {
                PanelLogger.LogInfo("PanelInitializationService: Panel initialization complete");
                return true;
            }
            else
            {
                // A false result means the bridge could not be verified; the panel state is still
                // marked initialized.
                PanelLogger.LogWarn("PanelInitializationService: Panel initialization completed but connection not verified");
                return false;
            }
        }
        catch (Exception ex)
        {
            PanelLogger.LogError($"PanelInitializationService: Error during initialization: {ex.Message}");
            // Logged and then rethrown, so the caller still has to handle the failure.
            throw;
        }
    }

    /// <summary>
    /// Only logs. Each InitializeAsync call adds another subscription.
    /// </summary>
    private void OnWebViewReady(object? sender, EventArgs e)
    {
        PanelLogger.LogInfo("PanelInitializationService: WebView ready event received");
    }
}
