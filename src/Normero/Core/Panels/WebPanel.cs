/*
 * Hosts the plugin's web UI inside a dockable Rhino panel and connects the UI's string-named
 * commands to feature handlers. The constructor builds a per-panel state manager, service
 * coordinator and command router, and attaches to one RhinoBridge shared by every panel instance.
 * It then starts a background task that constructs the handlers, registers their commands on the
 * router and hands the router to the bridge. Each Shown event restarts a short timer; once it
 * fires and the background task has finished, OnPanelShown runs on the UI thread and either adopts
 * the bridge's existing WebView or initializes a new one. The single WebView moves between panels
 * through static ownership fields guarded by s_sharedLock, and services are switched off on UnLoad
 * and back on when the WebView is adopted, when WebViewReady fires, or by a delayed fallback
 * check.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.Json;
using Eto.Forms;
using Rhino.UI;
using Normero.Core.Infrastructure.Bridge;
using Normero.Core.Infrastructure.Routing;
using Normero.Core.Infrastructure.Services;
using Normero.Core.Infrastructure.State;
using Normero.Core.Infrastructure;
using Normero.Core.Distribution;
using Normero.Features.Area.Handlers;
using Normero.Features.Systems.Services;
using Normero.Features.Location.Handlers;
using Normero.Features.Semantic.Handlers;
using Normero.Features.Semantic.Services;
using Normero.Features.SunStudy.Handlers;
using Normero.Features.Acoustics.Handlers;
using Normero.Features.Wind.Handlers;
using Normero.Features.Climate.Handlers;
using Normero.Features.Systems.Handlers;
using Normero.Features.Viewport.Handlers;
using Normero.Features.Reports.Handlers;
using Normero.Features.Evolution.Handlers;
using Normero.Core.Domain.Interfaces;
using Normero.Features.Authentication.Handlers;
using Normero.Features.RateLimit.Handlers;
using Normero.Features.Semantic;
using Normero.Core.Application.Services;
using Normero.Core.Domain.Services;
using System.Threading.Tasks;
using Normero.Features.CloudCFD.Handlers;
using Normero.Features.CloudCFD.Models;

namespace Normero.Core.Panels
{
    /// <summary>
    /// Dockable panel that hosts the Normero React UI.
    /// Initializes WebView with command router and handlers.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    [Guid("B5A7E12F-4C3D-48A9-9E1B-2F6D8A4C9B3E")]
    public class WebPanel : Panel
    {
        /// <summary>
        /// Singleton instance of the WebPanel.
        /// </summary>
        public static WebPanel Instance
        {
            // Reassigned by every constructor, so it points at the most recently created panel.
            // That is not necessarily the panel currently displaying the shared WebView;
            // s_ownerOfSharedWebView tracks that instead. The private setter keeps assignment
            // inside this class.
            get;
            private set;
        } = null;

        /// <summary>
        /// Either a new RhinoBridge (first panel) or the instance already published in
        /// s_sharedBridge (every later panel), so all panels talk to the same bridge. It is
        /// assigned under s_sharedLock in the constructor and read without a lock afterwards.
        /// </summary>
        private IBridge _bridge;
        /// <summary>
        /// Created fresh by every constructor, but only the panel whose background init claims
        /// s_handlersRegistered fills it through RegisterHandlers and passes it to the bridge
        /// through SetTypedRouter. A router built by a later panel while that flag is already true
        /// stays empty and is never handed to the bridge.
        /// </summary>
        private ICommandRouter _router;
        /// <summary>
        /// May stay null when its constructor throws, because that failure is only logged; every
        /// use goes through ?., so a missing coordinator means services are simply never enabled or
        /// disabled.
        /// </summary>
        private IServiceCoordinator _serviceCoordinator;
        /// <summary>
        /// A construction failure of this field is rethrown, so whenever the Shown handler was
        /// subscribed this field is non-null and later code dereferences it directly.
        /// </summary>
        private IPanelStateManager _stateManager;
        private PanelInitializationService _initializationService;
        
        // Handlers stored as fields to prevent garbage collection
        private AreaHandler _areaHandler;
        /// <summary>
        /// Each handler field below stays null when its constructor throws in
        /// InitHandlersBackground, and RegisterHandlers tests the field before registering that
        /// handler's commands. Only the panel instance that claims s_handlersRegistered ever fills
        /// them; later instances leave every one of them null.
        /// </summary>
        private LocationHandler _locationHandler;
        private OptiXSceneAnalysisHandler _optiXHandler;
        private OptiXDiagnosticsHandler _optiXDiagnosticsHandler;
        private SemanticKeyManagementHandler _semanticKeyHandler;
        private SceneObjectsHandler _sceneObjectsHandler;
        private ClusteringHandler _clusteringHandler;
        private ClusterGraphHandler _clusterGraphHandler;
        private ClusterAreaHandler _clusterAreaHandler;
        private ObjectFilterHandler _objectFilterHandler;
        private GeometryGroupHandler _geometryGroupHandler;
        private SunStudyHandler _sunStudyHandler;
        private Features.Acoustics.Handlers.AcousticsHandler _acousticsHandler;
        private Features.ViewAnalysis.Handlers.ViewStudyHandler _viewStudyHandler;
        private WindSimulationHandler _windHandler;
        private Features.Climate.Handlers.UrbanTemperatureHandler _urbanTemperatureHandler;
        private SystemsHandler _systemsHandler;
        private Normero.Features.Systems.Handlers.GenerateBlocksHandler _generateBlocksHandler;
        private EPWDownloadHandler _epwDownloadHandler;
        private ReportHandler _reportHandler;
        private ViewportHandler _viewportHandler;
        private HeatmapInspectHandler _heatmapInspectHandler;
        private BlockInspectHandler _blockInspectHandler;
        private SetPlotColorModeHandler _setPlotColorModeHandler;
        private SemanticMaskHandler _semanticMaskHandler;
        private CannyEdgeHandler _cannyEdgeHandler;
        private LineartHandler _lineartHandler;
        private DepthPassHandler _depthPassHandler;
        private HeatmapCaptureHandler _heatmapCaptureHandler;
        private EvolutionHandler _evolutionHandler;
        private AuthenticationHandler _authenticationHandler;
        private RateLimitHandler _rateLimitHandler;
        private Normero.Features.CloudCFD.Handlers.CloudCfdHandler _cloudCfdHandler;

        // Shared RhinoBridge across all WebPanel instances.
        // Rhino creates a new WebPanel per document (each has its own Eto container),
        // but there can only be ONE WebView.Content. Sharing a single bridge means
        // subsequent panel instances skip WebView creation and adopt the existing one.
        private static RhinoBridge s_sharedBridge;
        // Tracks which panel instance currently owns Eto.Content of the shared WebView.
        // Needed to clean up when a new instance takes ownership.
        private static WebPanel s_ownerOfSharedWebView;
        // Prevents multiple threads from calling Initialize() simultaneously
        private static bool s_initializationStarted = false;
        /// <summary>
        /// Guards s_sharedBridge, s_ownerOfSharedWebView and s_initializationStarted; every write
        /// to those three fields happens while holding it. It is also held around each assignment
        /// of the shared WebView to a panel's Content, so two panels never swap ownership at the
        /// same moment.
        /// </summary>
        private static readonly object s_sharedLock = new object();
        // Prevents multiple panels from simultaneously registering their handlers.
        // Only the first panel instance owns the global router namespace.
        private static volatile bool s_handlersRegistered = false;
        /// <summary>
        /// Taken only for the test-and-set of s_handlersRegistered, both when background init
        /// claims the flag and when OnPanelShown resets it after finding the bridge's WebView dead.
        /// The flag is also volatile so reads outside the lock see the latest value.
        /// </summary>
        private static readonly object s_handlersLock = new object();

        /// <summary>
        /// Per-panel flag that picks which branch OnPanelShown takes when the bridge already holds
        /// a WebView: false leads to the adopt path, true to the URL recheck path. It is set only
        /// after this panel has put the WebView into its Content.
        /// </summary>
        private bool _isWebViewInitialized = false;
        /// <summary>
        /// A one-shot timer created with a period of Timeout.Infinite and replaced on each Shown
        /// event; UnLoad disposes it so a callback that has not started yet does not fire after the
        /// panel leaves the dock.
        /// </summary>
        private System.Threading.Timer _shownDebounceTimer;  // Debounces OnPanelShown calls
        /// <summary>
        /// Set and cleared only inside _initLock. OnPanelShown clears it in its finally block, and
        /// UnLoad clears it too, so the first Shown after a reload is never skipped because of a
        /// stale true value.
        /// </summary>
        private volatile bool _isInitializing = false;  // Guard against multiple simultaneous initialization calls
        /// <summary>
        /// Read by the background handler init and at several points in OnPanelShown to abandon
        /// work, including just before the WebView is assigned to Content; volatile so those reads
        /// on other threads see the latest write from any thread.
        /// </summary>
        private volatile bool _isDisposed = false;  // Tracks if panel has been disposed
        /// <summary>
        /// Delay before the debounced Shown callback fires. Shown events at 0, 100 and 200 ms each
        /// restart the timer, so OnPanelShown runs once, 150 ms after the last event, at about 350
        /// ms.
        /// </summary>
        private const int SHOWN_DEBOUNCE_MS = 150;

        /// <summary>
        /// Read from UIServerManager on every access rather than cached, so a server that moved to
        /// another port since the WebView was created produces a mismatch in the URL checks of
        /// OnPanelShown.
        /// </summary>
        private string ExpectedUrl => UIServerManager.Instance.AppUrl;  // Dynamic URL
        /// <summary>
        /// Per-panel lock covering _shownDebounceTimer and _isInitializing, so the Shown handler,
        /// the UnLoad handler and OnPanelShown never interleave their reads and writes of those two
        /// fields.
        /// </summary>
        private readonly object _initLock = new object();

        // Background handler init — tracked so debounced OnPanelShown can await it
        private Task _handlersInitTask = Task.CompletedTask;

        /// <summary>
        /// Must return quickly: it sets a placeholder label, builds the per-panel infrastructure in
        /// a fixed order, starts handler registration on the thread pool and subscribes to Shown
        /// and UnLoad. A failure in the state manager, bridge or router step is rethrown into the
        /// outer catch, which replaces the placeholder with an error label; because that happens
        /// before the Shown subscription, the WebView is never loaded for that panel.
        /// </summary>
        public WebPanel()
        {
            try
            {
                // Check if another WebPanel instance exists - this would cause issues
                lock (s_sharedLock)
                {
                    // Only logs: a second instance is allowed, and the shared bridge assignment
                    // further down makes it reuse the same bridge and WebView rather than creating
                    // another.
                    if (Instance != null && Instance != this)
                    {
                        PanelLogger.LogWarn("WebPanel: WARNING - Creating new WebPanel while previous instance exists. Will reuse shared bridge.", "WebPanel");
                    }
                }

                // Called once per constructed panel, before Instance is reassigned and before any
                // infrastructure exists; a throw here lands in the outer catch and the panel shows
                // only the error label.
                SessionManager.CreatePanelSession();

                PanelLogger.LogInfo("WebPanel: Constructor called", "WebPanel");
                // Assigned before the rest of the setup, so Instance already refers to this panel
                // even if a later step throws and the panel ends up showing only the error label.
                Instance = this;

                // Both values only shape the placeholder text; the WebView's address is resolved
                // again in OnPanelShown through ExpectedUrl and the server port.
                var url = UIServerManager.Instance.AppUrl;
                var isRemoteMode = UIServerManager.Instance.IsRemoteMode;

                // Early UI: lightweight Content so the dock chrome paints immediately.
                // The debounced OnPanelShown callback replaces this with the WebView.
                Content = new Label
                {
                    Text = isRemoteMode
                        ? $" Normero — loading from cloud ({url}) ..."
                        : $" Normero — connecting to dev server ({url}) ...\n\n Make sure 'npm run dev' is running in the ui/ folder."
                };

                // === 1. Create critical infrastructure FIRST (synchronous, fast) ===
                // These must exist before the panel is shown and before handlers init.
                try
                {
                    // MarkInitialized is called immediately so the state manager reports
                    // initialized before any handler or coordinator receives it; OnPanelShown
                    // repeats the call only where IsInitialized reports false.
                    _stateManager = new PanelStateManager();
                    _stateManager.MarkInitialized();
                    PanelLogger.LogInfo("WebPanel: StateManager created and marked as initialized", null);
                }
                catch (Exception stateEx)
                {
                    PanelLogger.LogError($"WebPanel: ERROR creating PanelStateManager: {stateEx.Message}", null);
                    // Rethrown because the bridge, the coordinators and the handlers all take this
                    // object; the outer catch then shows the error label instead of continuing
                    // with a null state manager.
                    throw;
                }

                try
                {
                    // Failure is only a warning here: the field stays null and every later
                    // EnableAll or DisableAll call is skipped through the null-conditional
                    // operator.
                    _serviceCoordinator = new ServiceCoordinator();
                }
                catch (Exception scEx)
                {
                    PanelLogger.LogWarn($"WebPanel: ERROR creating ServiceCoordinator: {scEx.Message}", null);
                }

                try
                {
                    lock (s_sharedLock)
                    {
                        // The first panel creates the bridge and publishes it. The null check and
                        // the assignment share s_sharedLock, so two panels constructed
                        // concurrently cannot both create a bridge and end up with two WebView
                        // hosts.
                        if (s_sharedBridge == null)
                        {
                            _bridge = new RhinoBridge();
                            s_sharedBridge = (RhinoBridge)_bridge;
                        }
                        else
                        {
                            // Later panels take the existing bridge; whether its WebView is reused
                            // or rebuilt is decided in OnPanelShown, not here.
                            _bridge = s_sharedBridge;
                            PanelLogger.LogInfo("WebPanel: Using shared RhinoBridge (single WebView across panel instances)", null);
                        }
                    }
                }
                catch (Exception bridgeEx)
                {
                    PanelLogger.LogError($"WebPanel: ERROR creating RhinoBridge: {bridgeEx.Message}", null);
                    // Rethrown because without a bridge neither the WebView nor any handler can
                    // work.
                    throw;
                }

                try
                {
                    // A new router per panel; the _router field explains why only one of these
                    // routers is ever populated and handed to the bridge.
                    _router = new CommandRouter();
                }
                catch (Exception routerEx)
                {
                    PanelLogger.LogError($"WebPanel: ERROR creating CommandRouter: {routerEx.Message}", null);
                    throw;
                }

                try
                {
                    // Called from every constructor with the shared bridge and this panel's state
                    // manager; a failure is logged and the panel continues without this
                    // coordinator.
                    SelectionEventCoordinator.Initialize(_bridge, _stateManager);
                    ServiceLocator.SelectionCoordinator = SelectionEventCoordinator.Instance;
                    PanelLogger.LogInfo("WebPanel: SelectionEventCoordinator initialized", null);
                }
                catch (Exception coordEx)
                {
                    PanelLogger.LogWarn($"WebPanel: ERROR initializing SelectionEventCoordinator: {coordEx.Message}", null);
                }

                try
                {
                    // Like the selection coordinator, this service and SceneWatcherService below
                    // are initialized on every construction, and a failure in either is logged
                    // without stopping the constructor.
                    SelectionKeySyncService.Instance.Init(_bridge, _stateManager);
                    PanelLogger.LogInfo("WebPanel: SelectionKeySyncService initialized", null);
                }
                catch (Exception syncEx)
                {
                    PanelLogger.LogWarn($"WebPanel: ERROR initializing SelectionKeySyncService: {syncEx.Message}", null);
                }

                try
                {
                    SceneWatcherService.Initialize(_bridge);
                    PanelLogger.LogInfo("WebPanel: SceneWatcherService initialized", null);
                }
                catch (Exception watcherEx)
                {
                    PanelLogger.LogWarn($"WebPanel: ERROR initializing SceneWatcherService: {watcherEx.Message}", null);
                }

                // PanelInitializationService requires IBridge + IPanelStateManager (all local, no static deps)
                try
                {
                    _initializationService = new PanelInitializationService(_bridge, _stateManager);
                }
                catch (Exception initSvcEx)
                {
                    PanelLogger.LogWarn($"WebPanel: ERROR creating PanelInitializationService: {initSvcEx.Message}", null);
                }

                // Subscribed before any WebView can be created, so a WebViewReady raised later by
                // this state manager reaches OnWebViewReadyEnableServices;
                // SetupWebViewReadyFallback covers the case where the event is missed.
                _stateManager.WebViewReady += OnWebViewReadyEnableServices;

                // === Set state manager on bridge ===
                try
                {
                    // Pattern match on both concrete types because SetStateManager exists on
                    // RhinoBridge and takes PanelStateManager. With the shared bridge, every
                    // constructor calls it, each passing its own state manager.
                    if (_bridge is RhinoBridge rhinoBridge && _stateManager is PanelStateManager psm)
                    {
                        rhinoBridge.SetStateManager(psm);
                    }
                }
                catch (Exception bridgeStateEx)
                {
                    PanelLogger.LogError($"WebPanel: ERROR setting state manager on bridge: {bridgeStateEx.Message}", null);
                }

                // === 2. Fire-and-forget handler instantiation and registration on a background thread ===
                var bridgeForInit = _bridge;
                // Locals are captured by the lambda instead of the fields, so the background task
                // works with exactly the bridge and state manager built above.
                var stateForInit = _stateManager;
                // Task.Run moves handler construction onto the thread pool so the constructor
                // returns without waiting. The task is kept in _handlersInitTask so the debounced
                // Shown callback can hold back WebView assignment until routes are registered.
                _handlersInitTask = Task.Run(() => InitHandlersBackground(bridgeForInit, stateForInit));
                PanelLogger.LogInfo("WebPanel: Constructor completed — handler init running in background", null);

                // === Subscribe to Shown event to reinitialize WebView when panel docks ===
                Shown += OnPanelShownDebounced;
                // Disable services on UnLoad from dock. The static singletons (coordinator,
                // selection sync, scene watcher, and the shared bridge router) stay alive
                // so the panel can be reshown.
                UnLoad += (s, e) =>
                {
                    // Runs on UnLoad only and touches neither Content, the bridge nor the static
                    // ownership fields, so a later Shown finds the WebView still attached to the
                    // bridge and can adopt it again.
                    try
                    {
                        PanelLogger.LogInfo("WebPanel: UnLoad event - disabling services (panel may be reshown)", null);

                        lock (_initLock)
                        {
                            // Disposing the timer under _initLock and clearing _isInitializing
                            // means a reshow schedules a fresh timer and is not mistaken for an
                            // initialization still in progress.
                            _shownDebounceTimer?.Dispose();
                            _shownDebounceTimer = null;
                            _isInitializing = false;
                        }

                        // Flushed at each stage so the UnLoad messages are written out promptly,
                        // including on the error paths below.
                        PanelLogger.Flush();

                        try
                        {
                            // Turns off every service through the coordinator and hides
                            // OpeningEdgeConduit; the adopt paths, OnWebViewReadyEnableServices
                            // and the fallback turn both back on together.
                            _serviceCoordinator?.DisableAll();
                            Features.Systems.Visualization.OpeningEdgeConduit.SetEnabled(false);
                        }
                        catch (Exception svcEx)
                        {
                            PanelLogger.LogError($"WebPanel: Error disabling services: {svcEx.Message}", null);
                        }

                        PanelLogger.LogInfo("WebPanel: Services disabled, panel remains ready for reshow", null);
                        PanelLogger.Flush();
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogError($"WebPanel: Error during UnLoad cleanup: {ex.Message}", null);
                        PanelLogger.Flush();
                    }
                };

                PanelLogger.LogInfo("WebPanel: Constructor completed", null);
            }
            catch (Exception ex)
            {
                // Catches the rethrows above plus anything unexpected. Since the placeholder label
                // was already set, the error label replaces it, and depending on where the throw
                // happened Shown and UnLoad may be left unsubscribed.
                PanelLogger.LogError($"WebPanel: ERROR in constructor: {ex.Message}", null);
                if (ex.StackTrace != null)
                {
                    PanelLogger.LogError($"WebPanel: Stack trace: {ex.StackTrace}", null);
                }
                
                // Show error in UI
                Content = new Label 
                { 
                    Text = $"Error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Constructs all handler instances on a background thread so the panel
        /// constructor can return immediately, then registers their commands on the
        /// router and hands the router to the bridge.
        /// </summary>
        private void InitHandlersBackground(IBridge bridge, IPanelStateManager state)
        {
            // Only the FIRST WebPanel instance registers the singleton
            // handlers — every concrete handler accepts a single Type per command and
            // CommandRouter slots are global. Subsequent panel instances (Rhino may
            // create multiple per document) skip handler init entirely and reuse the
            // router already populated by panel #1.
            lock (s_handlersLock)
            {
                // The first caller flips the flag inside the lock; every other panel returns here
                // and relies on the router and bridge wiring done by that first caller. The flag
                // is reset only by OnPanelShown when it finds the shared WebView dead, which lets
                // the next constructed panel run this again.
                if (s_handlersRegistered)
                {
                    PanelLogger.LogInfo("WebPanel[bg]: Handlers already registered by a previous instance — skipping", null);
                    return;
                }
                // Claimed before any handler is built, so a second panel whose background task
                // starts meanwhile returns above even while this one is still constructing
                // handlers.
                s_handlersRegistered = true;
            }

            // Panel may be disposed between constructor and background task executing.
            // Without this guard, handler constructors capture a stale bridge/state reference
            // that subscribes events to a dead panel.
            if (_isDisposed)
            {
                PanelLogger.LogInfo("WebPanel[bg]: Panel disposed before handler init — skipping", null);
                return;
            }

            try { _initializationService = new PanelInitializationService(bridge, state); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: PanelInitializationService: {ex.Message}", null); }

            // Each handler gets its own try, so one failing constructor leaves only its own field
            // null; RegisterHandlers then skips that handler's commands while every other group
            // registers normally.
            try { _authenticationHandler = new AuthenticationHandler(bridge, state); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: AuthenticationHandler: {ex.Message}", null); }

            try { _rateLimitHandler = new RateLimitHandler(bridge); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: RateLimitHandler: {ex.Message}", null); }

            try { _areaHandler = new AreaHandler(bridge, state); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: AreaHandler: {ex.Message}", null); }

            try { _locationHandler = new LocationHandler(bridge, state); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: LocationHandler: {ex.Message}", null); }

            try { _optiXHandler = new OptiXSceneAnalysisHandler(bridge, state); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: OptiXSceneAnalysisHandler: {ex.Message}", null); }

            try { _optiXDiagnosticsHandler = new OptiXDiagnosticsHandler(bridge, state); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: OptiXDiagnosticsHandler: {ex.Message}", null); }

            try { _semanticKeyHandler = new SemanticKeyManagementHandler(bridge, state); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: SemanticKeyManagementHandler: {ex.Message}", null); }

            try { _sceneObjectsHandler = new SceneObjectsHandler(bridge, state); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: SceneObjectsHandler: {ex.Message}", null); }

            try { _objectFilterHandler = new ObjectFilterHandler(bridge); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: ObjectFilterHandler: {ex.Message}", null); }

            try { _geometryGroupHandler = new GeometryGroupHandler(bridge); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: GeometryGroupHandler: {ex.Message}", null); }

            try { _clusteringHandler = new ClusteringHandler(bridge, state); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: ClusteringHandler: {ex.Message}", null); }

            // Takes the handler's static Instance instead of constructing one, so the same object
            // is used regardless of which panel runs this.
            try { _clusterGraphHandler = ClusterGraphHandler.Instance; }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: ClusterGraphHandler: {ex.Message}", null); }

            // ClusterAreaHandler's commands are registered only inside the
            // SemanticKeyManagementHandler branch of RegisterHandlers, so they are dropped when
            // that handler failed even if this one succeeded.
            try { _clusterAreaHandler = new ClusterAreaHandler(); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: ClusterAreaHandler: {ex.Message}", null); }

            try { _sunStudyHandler = new SunStudyHandler(bridge, state); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: SunStudyHandler: {ex.Message}", null); }

            try { _acousticsHandler = new AcousticsHandler(bridge, state); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: AcousticsHandler: {ex.Message}", null); }

            try { _viewStudyHandler = new Features.ViewAnalysis.Handlers.ViewStudyHandler(bridge, state); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: ViewStudyHandler: {ex.Message}", null); }

            try { _windHandler = new WindSimulationHandler(bridge, state); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: WindSimulationHandler: {ex.Message}", null); }

            try { _urbanTemperatureHandler = new Features.Climate.Handlers.UrbanTemperatureHandler(null); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: UrbanTemperatureHandler: {ex.Message}", null); }

            try { _epwDownloadHandler = new EPWDownloadHandler(bridge, state); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: EPWDownloadHandler: {ex.Message}", null); }

            try
            {
                // The handler is assigned before the orchestrator is initialized, so a throw from
                // SystemsOrchestrator.Initialize still leaves the handler set and its commands
                // registered. The orchestrator receives an array with a single system.
                _systemsHandler = new SystemsHandler();
                SystemsOrchestrator.Instance.Initialize(new Features.Systems.Core.ISystem[] { new Features.Systems.Implementations.SmartPlotsSystem() });
            }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: SystemsHandler: {ex.Message}", null); }

            try { _generateBlocksHandler = new Normero.Features.Systems.Handlers.GenerateBlocksHandler(); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: GenerateBlocksHandler: {ex.Message}", null); }

            try { _reportHandler = new ReportHandler(bridge); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: ReportHandler: {ex.Message}", null); }

            try { _viewportHandler = new ViewportHandler(bridge); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: ViewportHandler: {ex.Message}", null); }

            try
            {
                // The inspect conduit collects providers: the acoustic noise map is added only
                // when its conduit Instance already exists, and each AsInspectable result only
                // when it is non-null. A provider that is null at this moment is not added later
                // by this code.
                _heatmapInspectHandler = new HeatmapInspectHandler(bridge);
                if (Features.Acoustics.Visualization.NoiseMapConduit.Instance != null)
                {
                    Features.Viewport.Visualization.HeatmapInspectConduit.RegisterProvider(
                        Features.Acoustics.Visualization.NoiseMapConduit.Instance);
                }
                // Sun Study
                var windInspectable = Features.SunStudy.Visualization.SunStudyHighlightConduit.AsInspectable();
                if (windInspectable != null)
                    Features.Viewport.Visualization.HeatmapInspectConduit.RegisterProvider(windInspectable);
                // View Study
                var viewInspectable = Features.ViewAnalysis.Visualization.ViewStudyHighlightConduit.AsInspectable();
                if (viewInspectable != null)
                    Features.Viewport.Visualization.HeatmapInspectConduit.RegisterProvider(viewInspectable);
            }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: HeatmapInspectHandler: {ex.Message}", null); }

            try { _blockInspectHandler = new BlockInspectHandler(); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: BlockInspectHandler: {ex.Message}", null); }

            try { _setPlotColorModeHandler = new SetPlotColorModeHandler(); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: SetPlotColorModeHandler: {ex.Message}", null); }

            try { _semanticMaskHandler = new SemanticMaskHandler(bridge); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: SemanticMaskHandler: {ex.Message}", null); }

            try
            {
                // These three share one try: if LineartHandler throws, CannyEdgeHandler is already
                // assigned and kept, while LineartHandler and DepthPassHandler stay null and their
                // commands are skipped.
                _cannyEdgeHandler = new CannyEdgeHandler(bridge);
                _lineartHandler = new LineartHandler(bridge);
                _depthPassHandler = new DepthPassHandler(bridge);
            }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: control image handlers: {ex.Message}", null); }

            try { _heatmapCaptureHandler = new HeatmapCaptureHandler(bridge); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: HeatmapCaptureHandler: {ex.Message}", null); }

            try { _evolutionHandler = new EvolutionHandler(); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: EvolutionHandler: {ex.Message}", null); }

            try { _cloudCfdHandler = new CloudCfdHandler(bridge, state); }
            catch (Exception ex) { PanelLogger.LogWarn($"WebPanel[bg]: CloudCfdHandler: {ex.Message}", null); }

            // Register all handler commands on the router
            try { RegisterHandlers(); }
            catch (Exception ex) { PanelLogger.LogError($"WebPanel[bg]: RegisterHandlers: {ex.Message}", null); }

            // Set router on bridge
            try
            {
                // Handed to the bridge only after RegisterHandlers has returned or thrown; routes
                // added before a throw remain on the router and are handed over with it.
                if (bridge is RhinoBridge rb && _router != null)
                {
                    rb.SetTypedRouter(_router);
                    PanelLogger.LogInfo("WebPanel[bg]: Command router configured", null);
                }
            }
            catch (Exception ex) { PanelLogger.LogError($"WebPanel[bg]: SetTypedRouter: {ex.Message}", null); }

            // Returning here completes _handlersInitTask, which releases any debounced Shown
            // callback waiting on it in OnPanelShownDebounced.
            PanelLogger.LogInfo("WebPanel[bg]: Handler init complete", null);
        }

        /// <summary>
        /// Runs on the background thread from InitHandlersBackground. Handler-backed groups
        /// register only when their field is non-null, while updateConsent, the download folder,
        /// version, package info, auto-update and urban commands register unconditionally because
        /// they use lambdas, static methods or this class's own methods. Each string is the command
        /// name passed to the router together with its handler delegate.
        /// </summary>
        private void RegisterHandlers()
        {
            // Register authentication command (first, as it may be called early)
            if (_authenticationHandler != null)
            {
                // Each Register call pairs a request type, a response type, a command name and a
                // handler method whose signature takes that request and returns a task of that
                // response.
                _router.Register<ValidateTokenRequest, ValidateTokenResponse>("validateToken", _authenticationHandler.HandleValidateTokenAsync);
                _router.Register<LogoutRequest, LogoutResponse>("logout", _authenticationHandler.HandleLogoutAsync);
                _router.Register<GetAuthStatusRequest, GetAuthStatusResponse>("getAuthStatus", _authenticationHandler.HandleGetAuthStatusAsync);
                _router.Register<GetAccessTokenRequest, GetAccessTokenResponse>("getAccessToken", _authenticationHandler.HandleGetAccessTokenAsync);
                _router.Register<GetApiKeyRequest, GetApiKeyResponse>("getApiKey", _authenticationHandler.HandleGetApiKeyAsync);
                _router.Register<GetAuthInitStatusRequest, GetAuthInitStatusResponse>("getAuthInitStatus", _authenticationHandler.HandleGetAuthInitStatusAsync);
                _router.Register<GetAuthConfigRequest, GetAuthConfigResponse>("getAuthConfig", _authenticationHandler.HandleGetAuthConfigAsync);
                PanelLogger.LogInfo("WebPanel: AuthenticationHandler commands registered (validateToken, logout, getAuthStatus, getAccessToken, getApiKey, getAuthInitStatus, getAuthConfig)", null);
            }

            // Register rate limit handler commands
            if (_rateLimitHandler != null)
            {
                _router.Register<RateLimitHandler.CheckRateLimitRequest, RateLimitHandler.CheckRateLimitResponse>("checkRateLimit", _rateLimitHandler.HandleCheckRateLimitAsync);
                _router.Register<RateLimitHandler.RecordTokenUsageRequest, RateLimitHandler.RecordTokenUsageResponse>("recordTokenUsage", _rateLimitHandler.HandleRecordTokenUsageAsync);
                _router.Register<RateLimitHandler.GetUserLimitsRequest, RateLimitHandler.GetUserLimitsResponse>("getUserLimits", _rateLimitHandler.HandleGetUserLimitsAsync);
                PanelLogger.LogInfo("WebPanel: RateLimitHandler commands registered (checkRateLimit, recordTokenUsage, getUserLimits)", null);

                // Invalidate rate limit cache command
                // Drops the cache only — the next downstream API call will
                // re-fetch user limits naturally.
                _router.RegisterDirect("invalidateRateLimitCache", async _ =>
                {
                    // RegisterDirect takes an untyped delegate; this one ignores its payload,
                    // clears RateLimitService's cache synchronously and always answers with an
                    // object whose ok is true.
                    RateLimitService.Instance.InvalidateCache();
                    return await System.Threading.Tasks.Task.FromResult(new { ok = true } as object);
                });
            }

            // Consent update.
            // Payload shape: { telemetry?: bool, mlEvents?: bool, crashUpload?: bool }
            // Each present field is forwarded to the corresponding RuntimeConsentOverride
            // field; absent fields are left untouched.
            _router.RegisterDirect("updateConsent", (object? payload) =>
            {
                try
                {
                    // A JsonElement payload is used through its raw text; any other payload is
                    // serialized first, and a null payload becomes an empty object. An empty
                    // object carries no properties, so nothing changes, yet the log signal is
                    // still emitted and ok true returned.
                    var raw = payload is JsonElement element
                        ? element.GetRawText()
                        : JsonSerializer.Serialize(payload ?? new { });

                    using var doc = JsonDocument.Parse(raw);
                    var root = doc.RootElement;

                    // Setters run in order and are not rolled back. For the payload {"telemetry":
                    // false, "mlEvents": "yes"}, telemetry is set to false, then GetBoolean throws
                    // on the string, so the response is ok false while telemetry keeps its new
                    // value. A root that is not a JSON object makes TryGetProperty throw and also
                    // ends in ok false.
                    if (root.TryGetProperty("telemetry", out var t))
                        Core.Observability.RuntimeConsentOverride.SetTelemetry(t.GetBoolean());
                    if (root.TryGetProperty("mlEvents", out var m))
                        Core.Observability.RuntimeConsentOverride.SetMlEvents(m.GetBoolean());
                    if (root.TryGetProperty("crashUpload", out var c))
                        Core.Observability.RuntimeConsentOverride.SetCrashUpload(c.GetBoolean());

                    // Emitted only after every present field parsed, because any GetBoolean
                    // failure jumps straight to the catch.
                    Core.Observability.Runtime.Emit(Core.Observability.Signals.Log(
                        Core.Observability.LogLevel.INFO, "consent",
                        "Consent updated mid-session via bridge", "updateConsent"));

                    return Task.FromResult<object>(new { ok = true });
                }
                catch (Exception ex)
                {
                    // Errors are returned in the response rather than thrown, so the UI receives
                    // ok false together with the exception message.
                    return Task.FromResult<object>(new { ok = false, error = ex.Message });
                }
            });
            
            // Register area handler commands
            if (_areaHandler != null)
            {
                // Ten area commands, registered only when AreaHandler was constructed; unlike the
                // location group below, a null AreaHandler logs nothing.
                _router.Register<AreaHandler.ToggleFloorHighlightRequest, AreaHandler.ToggleFloorHighlightResponse>(
                    "togglefloorhighlight", _areaHandler.HandleToggleFloorHighlightAsync);
                _router.Register<AreaHandler.UpdateFloorHighlightConfigRequest, AreaHandler.UpdateFloorHighlightConfigResponse>(
                    "updatefloorhighlightconfig", _areaHandler.HandleUpdateFloorHighlightConfigAsync);
                _router.Register<AreaHandler.RequestAreaUpdateRequest, AreaHandler.RequestAreaUpdateResponse>(
                    "requestareaupdate", _areaHandler.HandleRequestAreaUpdateAsync);
                _router.Register<AreaHandler.RequestSemanticUpdateRequest, AreaHandler.RequestSemanticUpdateResponse>(
                    "requestsemanticupdate", _areaHandler.HandleRequestSemanticUpdateAsync);
                _router.Register<AreaHandler.ToggleAreaOverlayRequest, AreaHandler.ToggleAreaOverlayResponse>(
                    "toggleareaoverlay", _areaHandler.HandleToggleAreaOverlayAsync);
                _router.Register<AreaHandler.GetAreaOverlayStatusRequest, AreaHandler.GetAreaOverlayStatusResponse>(
                    "getareaoverlaystatus", _areaHandler.HandleGetAreaOverlayStatusAsync);
                _router.Register<AreaHandler.SetAreaOverlayUnitRequest, AreaHandler.SetAreaOverlayUnitResponse>(
                    "setareaoverlayunit", _areaHandler.HandleSetAreaOverlayUnitAsync);
                _router.Register<AreaHandler.GetConduitAppearanceRequest, AreaHandler.GetConduitAppearanceResponse>(
                    "getconduitappearance", _areaHandler.HandleGetConduitAppearanceAsync);
                _router.Register<AreaHandler.SetConduitAppearanceRequest, AreaHandler.SetConduitAppearanceResponse>(
                    "setconduitappearance", _areaHandler.HandleSetConduitAppearanceAsync);
                _router.Register<AreaHandler.SetAreaSelectionCapRequest, AreaHandler.SetAreaSelectionCapResponse>(
                    "setareaselectioncap", _areaHandler.HandleSetAreaSelectionCapAsync);
            }
            
            // Register location handler commands
            if (_locationHandler != null)
            {
                // Location is one of the groups with an else branch, so a missing LocationHandler
                // shows up as a warning in the panel log.
                _router.Register<LocationHandler.GetLocationRequest, LocationHandler.GetLocationResponse>(
                    "getlocation", _locationHandler.HandleGetLocationAsync);
                _router.Register<LocationHandler.SetLocationRequest, LocationHandler.SetLocationResponse>(
                    "setlocation", _locationHandler.HandleSetLocationAsync);
                _router.Register<LocationHandler.SyncLocationFromRhinoRequest, LocationHandler.SyncLocationFromRhinoResponse>(
                    "synclocationfromrhino", _locationHandler.HandleSyncLocationFromRhinoAsync);
                PanelLogger.LogInfo("WebPanel: LocationHandler commands registered", null);
            }
            else
            {
                PanelLogger.LogWarn("WebPanel: LocationHandler is null, skipping command registration.", null);
            }

            // DownloadFolderHandler's methods are static, so these four commands are registered
            // whichever instance handlers exist.
            _router.Register<Features.Location.Handlers.DownloadFolderHandler.GetDownloadFolderRequest, Features.Location.Handlers.DownloadFolderHandler.GetDownloadFolderResponse>(
                    "getdownloadfolder", Features.Location.Handlers.DownloadFolderHandler.HandleGetDownloadFolderAsync);
                _router.Register<Features.Location.Handlers.DownloadFolderHandler.ChooseDownloadFolderRequest, Features.Location.Handlers.DownloadFolderHandler.ChooseDownloadFolderResponse>(
                    "choosedownloadfolder", Features.Location.Handlers.DownloadFolderHandler.HandleChooseDownloadFolderAsync);
                _router.Register<Features.Location.Handlers.DownloadFolderHandler.SaveImageFileRequest, Features.Location.Handlers.DownloadFolderHandler.SaveImageFileResponse>(
                    "saveimagefile", Features.Location.Handlers.DownloadFolderHandler.HandleSaveImageFileAsync);
                _router.Register<Features.Location.Handlers.DownloadFolderHandler.GetDefaultDownloadPathRequest, Features.Location.Handlers.DownloadFolderHandler.GetDefaultDownloadPathResponse>(
                    "getdefaultdownloadpath", Features.Location.Handlers.DownloadFolderHandler.HandleGetDefaultDownloadPathAsync);
                PanelLogger.LogInfo("WebPanel: DownloadFolderHandler commands registered (getdownloadfolder, choosedownloadfolder, saveimagefile, getdefaultdownloadpath)", null);

            // Register version command BEFORE conditional check
            // This command doesn't depend on SemanticKeyManagementHandler and should always be available
            _router.Register<EmptyRequest, GetVersionResponse>("getVersion", HandleGetVersionAsync);
            PanelLogger.LogInfo("WebPanel: getVersion command registered", null);

            // Register Yak package info command - does network call in handler, not in UI
            _router.Register<EmptyRequest, YakPackageInfoResponse>("getYakPackageInfo", HandleGetYakPackageInfoAsync);
            PanelLogger.LogInfo("WebPanel: getYakPackageInfo command registered", null);

            // === Auto-update + close-document prompt commands ===
            _router.Register<GetUpdateStatusRequest, GetUpdateStatusResponse>("getUpdateStatus",
                req => Core.Distribution.AutoUpdateService.GetUpdateStatusAsync());

            // Version and Days are read with ?., so a null request forwards nulls to
            // AutoUpdateService.Snooze; its synchronous result is wrapped with Task.FromResult to
            // fit the asynchronous handler signature.
            _router.Register<SnoozeUpdateRequest, SnoozeUpdateResponse>("snoozeUpdate",
                req => Task.FromResult(Core.Distribution.AutoUpdateService.Snooze(req?.Version, req?.Days)));

            // Reads RhinoDoc.ActiveDoc at call time. For a saved document whose path ends in
            // site.3dm, Name is site.3dm and Untitled is false; for an unsaved document, Name is
            // Untitled and Untitled is true; with no active document, Modified is false, Untitled
            // is true and Name is empty.
            _router.Register<GetDocStatusRequest, GetDocStatusResponse>("getDocStatus", req =>
            {
                var doc = Rhino.RhinoDoc.ActiveDoc;
                return Task.FromResult(new GetDocStatusResponse
                {
                    Modified = doc?.Modified ?? false,
                    Untitled = string.IsNullOrEmpty(doc?.Path),
                    Name = !string.IsNullOrEmpty(doc?.Path)
                        ? System.IO.Path.GetFileName(doc.Path)
                        : (doc != null ? "Untitled" : string.Empty)
                });
            });

            // The active document's path is read at call time and passed on, so ScheduleAndExit
            // gets null for an unsaved or missing document; version and save behavior come from
            // the request and are null when the request itself is null.
            _router.Register<InstallUpdateRequest, InstallUpdateResponse>("installUpdate", req =>
            {
                var path = Rhino.RhinoDoc.ActiveDoc?.Path;
                return Task.FromResult(
                    Core.Distribution.UpdateInstaller.ScheduleAndExit(
                        req?.Version, path, req?.SaveBehavior));
            });

            PanelLogger.LogInfo("WebPanel: auto-update commands registered (getUpdateStatus, snoozeUpdate, getDocStatus, installUpdate)", null);

            // Register OptiX handler command
            if (_optiXHandler != null)
            {
                // checkoptix takes EmptyRequest, the shared argument-less request type also used
                // by other commands such as getVersion and detect_blocks.
                _router.Register<RunOptiXAnalysisRequest, RunOptiXAnalysisResponse>("runoptixanalysis", _optiXHandler.HandleRunOptiXAnalysisAsync);
                _router.Register<EmptyRequest, CheckOptiXResponse>("checkoptix", _optiXHandler.HandleCheckOptiXAsync);
                PanelLogger.LogInfo("WebPanel: OptiXSceneAnalysisHandler commands registered (runoptixanalysis, checkoptix)", null);
            }
            else
            {
                PanelLogger.LogWarn("WebPanel: OptiXSceneAnalysisHandler is null, skipping command registration.", null);
            }
            
            // Register OptiX diagnostics command (read-only introspection)
            if (_optiXDiagnosticsHandler != null)
            {
                _router.Register<EmptyRequest, OptiXDiagnosticsResponse>("optixdiagnostics", _optiXDiagnosticsHandler.HandleOptiXDiagnosticsAsync);
                PanelLogger.LogInfo("WebPanel: OptiXDiagnosticsHandler command registered (optixdiagnostics)", null);
            }
            else
            {
                PanelLogger.LogWarn("WebPanel: OptiXDiagnosticsHandler is null, skipping command registration.", null);
            }
            
            // Register semantic key management handler commands
            if (_semanticKeyHandler != null)
            {
                // Every command in this branch depends on the semantic key handler; the nested
                // cluster registrations sit inside it too, so they also depend on it.
                _router.Register<GetAllKeysRequest, GetAllKeysResponse>("getallkeys", _semanticKeyHandler.HandleGetAllKeysAsync);
                _router.Register<SetKeysRequest, SetKeysResponse>("setkeys", _semanticKeyHandler.HandleSetKeysAsync);
                _router.Register<InitializeCoreKeysRequest, InitializeCoreKeysResponse>("initializecorekeys", _semanticKeyHandler.HandleInitializeCoreKeysAsync);
                _router.Register<BulkInitializeRequest, BulkInitializeResponse>("bulkinitialize", _semanticKeyHandler.HandleBulkInitializeAsync);
                _router.Register<GetSchemaRequest, GetSchemaResponse>("getschema", _semanticKeyHandler.HandleGetSchemaAsync);
                _router.Register<GetStatisticsRequest, GetStatisticsResponse>("getstatistics", _semanticKeyHandler.HandleGetStatisticsAsync);
                _router.Register<GetPresetRegistryRequest, GetPresetRegistryResponse>("getpresetregistry", _semanticKeyHandler.HandleGetPresetRegistryAsync);
                _router.Register<ApplyPresetRequest, ApplyPresetResponse>("applypreset", _semanticKeyHandler.HandleApplyPresetAsync);
                _router.Register<GetPresetDataRequest, GetPresetDataResponse>("getpresetdata", _semanticKeyHandler.HandleGetPresetDataAsync);
                _router.Register<UpdatePresetParamsRequest, UpdatePresetParamsResponse>("updatepresetparams", _semanticKeyHandler.HandleUpdatePresetParamsAsync);
                _router.Register<GetPlotEdgeCountRequest, GetPlotEdgeCountResponse>("getplotedgecount", _semanticKeyHandler.HandleGetPlotEdgeCountAsync);
                _router.Register<GetCurveLengthRequest, GetCurveLengthResponse>("getcurvelength", _semanticKeyHandler.HandleGetCurveLengthAsync);
                _router.Register<RemovePresetRequest, RemovePresetResponse>("removepreset", _semanticKeyHandler.HandleRemovePresetAsync);
                _router.Register<SelectObjectsByPresetRequest, SelectObjectsByPresetResponse>("selectobjectsbypreset", _semanticKeyHandler.HandleSelectObjectsByPresetAsync);
                // Cluster handlers (from ClusterAreaHandler)
                if (_clusterAreaHandler != null)
                {
                    // Registered only when both ClusterAreaHandler and
                    // SemanticKeyManagementHandler exist.
                    _router.Register<ComputeClusterRequest, ComputeClusterResponse>("computecluster", _clusterAreaHandler.HandleComputeClusterAsync);
                    _router.Register<GetClusterDataRequest, GetClusterDataResponse>("getclusterdata", _clusterAreaHandler.HandleGetClusterDataAsync);
                    _router.Register<GetRoadMetricsRequest, GetRoadMetricsResponse>("getroadmetrics", _clusterAreaHandler.HandleGetRoadMetricsAsync);
                    PanelLogger.LogInfo("WebPanel: ClusterAreaHandler commands registered (computecluster, getclusterdata, getroadmetrics)", null);
                }
                // semantickeys declares object as its response type, so the router accepts
                // whatever result shape the handler returns.
                _router.Register<SemanticKeysRequest, object>("semantickeys", _semanticKeyHandler.HandleSemanticKeysAsync);
                _router.Register<GetSemanticPresetsRequest, GetSemanticPresetsResponse>("getsemanticpresets", _semanticKeyHandler.HandleGetSemanticPresetsAsync);
                _router.Register<SaveSemanticPresetsRequest, SaveSemanticPresetsResponse>("savesemanticpresets", _semanticKeyHandler.HandleSaveSemanticPresetsAsync);
                _router.Register<SaveSemanticDataRequest, SaveSemanticDataResponse>("savesemanticdata", _semanticKeyHandler.HandleSaveSemanticDataAsync);
                _router.Register<AppendCoreKeysRequest, AppendCoreKeysResponse>("appendcorekeys", _semanticKeyHandler.HandleAppendCoreKeysAsync);
                PanelLogger.LogInfo("WebPanel: SemanticKeyManagementHandler commands registered (including preset registry and compound semantickeys)", null);
            }
            else
            {
                PanelLogger.LogWarn("WebPanel: SemanticKeyManagementHandler is null, skipping command registration.", null);
            }

            // Register scene objects handler commands
            if (_sceneObjectsHandler != null)
            {
                // Four selection commands; a null handler logs a warning and skips all four.
                _router.Register<SceneObjectsHandler.GetAllSceneObjectsRequest, SceneObjectsHandler.GetAllSceneObjectsResponse>("getallsceneobjects", _sceneObjectsHandler.HandleGetAllSceneObjectsAsync);
                _router.Register<SceneObjectsHandler.SelectObjectsRequest, SceneObjectsHandler.SelectObjectsResponse>("selectobjects", _sceneObjectsHandler.HandleSelectObjectsAsync);
                _router.Register<SceneObjectsHandler.SetRhinoSelectionRequest, SceneObjectsHandler.SetRhinoSelectionResponse>("setrhinoselection", _sceneObjectsHandler.HandleSetRhinoSelectionAsync);
                _router.Register<SceneObjectsHandler.GetSelectionRequest, SceneObjectsHandler.GetSelectionResponse>("getselection", _sceneObjectsHandler.HandleGetSelectionAsync);
                PanelLogger.LogInfo("WebPanel: SceneObjectsHandler commands registered (getallsceneobjects, selectobjects, setrhinoselection, getselection)", null);
            }
            else
            {
                PanelLogger.LogWarn("WebPanel: SceneObjectsHandler is null, skipping command registration.", null);
            }

            // Register attribute-based object filter handler (getobjectsbyattribute)
            if (_objectFilterHandler != null)
            {
                _router.Register<ObjectFilterHandler.GetObjectsByAttributeRequest, ObjectFilterHandler.GetObjectsByAttributeResponse>(
                    "getobjectsbyattribute", _objectFilterHandler.HandleGetObjectsByAttributeAsync);
                PanelLogger.LogInfo("WebPanel: ObjectFilterHandler command registered (getobjectsbyattribute)", null);
            }
            else
            {
                PanelLogger.LogWarn("WebPanel: ObjectFilterHandler is null, skipping getobjectsbyattribute registration.", null);
            }

            // Register geometry group handler commands
            if (_geometryGroupHandler != null)
            {
                _router.Register<GeometryGroupHandler.GetGeometryGroupsRequest, GeometryGroupHandler.GetGeometryGroupsResponse>("getgeometrygroups", _geometryGroupHandler.HandleGetGeometryGroupsAsync);
                _router.Register<GeometryGroupHandler.SetGeometryGroupsRequest, GeometryGroupHandler.SetGeometryGroupsResponse>("setgeometrygroups", _geometryGroupHandler.HandleSetGeometryGroupsAsync);
                PanelLogger.LogInfo("WebPanel: GeometryGroupHandler commands registered (getgeometrygroups, setgeometrygroups)", null);
            }
            else
            {
                PanelLogger.LogWarn("WebPanel: GeometryGroupHandler is null, skipping group commands registration.", null);
            }

            // Register clustering handler commands
            if (_clusteringHandler != null)
            {
                _router.Register<ClusteringHandler.RunClusteringRequest, ClusteringHandler.RunClusteringResponse>("runclustering", _clusteringHandler.HandleRunClusteringAsync);
                _router.Register<ClusteringHandler.GetClusteringConfigRequest, ClusteringHandler.GetClusteringConfigResponse>("getclusteringconfig", _clusteringHandler.HandleGetClusteringConfigAsync);
                _router.Register<ClusteringHandler.SetClusteringConfigRequest, ClusteringHandler.SetClusteringConfigResponse>("setclusteringconfig", _clusteringHandler.HandleSetClusteringConfigAsync);
                PanelLogger.LogInfo("WebPanel: ClusteringHandler commands registered", null);
            }
            else
            {
                PanelLogger.LogWarn("WebPanel: ClusteringHandler is null, skipping command registration.", null);
            }

            // Register cluster graph handler commands
            if (_clusterGraphHandler != null)
            {
                _router.Register<ClusterGraphHandler.ClusterGraphRequest, ClusterGraphHandler.ClusterGraphResponse>(
                    "clustergraph", _clusterGraphHandler.HandleClusterGraphAsync);
                PanelLogger.LogInfo("WebPanel: ClusterGraphHandler commands registered (stub implementation)", null);
            }
            else
            {
                PanelLogger.LogWarn("WebPanel: ClusterGraphHandler not initialized, skipping cluster/graph command registration", null);
            }

            // Register SunStudy handler commands
            if (_sunStudyHandler != null)
            {
                // SunStudy has no else branch, so a null SunStudyHandler drops all of its commands
                // without a warning.
                _router.Register<SetSunStudyConfigRequest, SetSunStudyConfigResponse>(
                    "setsunstudyconfig", _sunStudyHandler.HandleSetSunStudyConfigAsync);
                _router.Register<RunSunlightStudyRequest, RunSunlightStudyResponse>(
                    "runsunlightstudy", _sunStudyHandler.HandleRunSunlightStudyAsync);
                _router.Register<EnableAutoSunlightAnalysisRequest, EnableAutoSunlightAnalysisResponse>(
                    "enableautosunlightanalysis", _sunStudyHandler.HandleEnableAutoSunlightAnalysisAsync);
                _router.Register<DisableAutoSunlightAnalysisRequest, DisableAutoSunlightAnalysisResponse>(
                    "disableautosunlightanalysis", _sunStudyHandler.HandleDisableAutoSunlightAnalysisAsync);
                _router.Register<EnableLiveSunStudyRequest, EnableLiveSunStudyResponse>(
                    "enablelivesunstudy", _sunStudyHandler.HandleEnableLiveSunStudyAsync);
                _router.Register<DisableLiveSunStudyRequest, DisableLiveSunStudyResponse>(
                    "disablelivesunstudy", _sunStudyHandler.HandleDisableLiveSunStudyAsync);
                _router.Register<UpdateLiveSunStudyRequest, UpdateLiveSunStudyResponse>(
                    "updatelivesunstudy", _sunStudyHandler.HandleUpdateLiveSunStudyAsync);
                _router.Register<UpdateSunStudyClampRequest, UpdateSunStudyClampResponse>(
                    "updatesunstudyclamp", _sunStudyHandler.HandleUpdateSunStudyClampAsync);
                _router.Register<FocusSunStudySurfaceRequest, FocusSunStudySurfaceResponse>(
                    "focussunstudy", _sunStudyHandler.HandleFocusSunStudySurfaceAsync);
                _router.Register<ClearSunStudyVisualizationRequest, ClearSunStudyVisualizationResponse>(
                    "clearsunstudy", _sunStudyHandler.HandleClearSunStudyVisualizationAsync);
                _router.Register<GetSunStudyStateRequest, GetSunStudyStateResponse>(
                    "getsunstudystate", _sunStudyHandler.HandleGetSunStudyStateAsync);
                _router.Register<CaptureSnapshotRequest, CaptureSnapshotResponse>(
                    "capturesnapshot", _sunStudyHandler.HandleCaptureSnapshotAsync);
                _router.Register<ShowSnapshotRequest, ShowSnapshotResponse>(
                    "showsnapshot", _sunStudyHandler.HandleShowSnapshotAsync);
                _router.Register<ComputeDiffRequest, ComputeDiffResponse>(
                    "computediff", _sunStudyHandler.HandleComputeDiffAsync);
                _router.Register<ResetSnapshotsRequest, ResetSnapshotsResponse>(
                    "resetsnapshots", _sunStudyHandler.HandleResetSnapshotsAsync);
                _router.Register<GetSnapshotStateRequest, SnapshotStateResponse>(
                    "getsnapshotstate", _sunStudyHandler.HandleGetSnapshotStateAsync);
                // Sun HUD and sun path overlays.
                _router.Register<EnableSunHudRequest, EnableSunHudResponse>(
                    "enablesunhud", _sunStudyHandler.HandleEnableSunHudAsync);
                _router.Register<SetSunHudTimeRequest, SetSunHudTimeResponse>(
                    "setsunhudtime", _sunStudyHandler.HandleSetSunHudTimeAsync);
                _router.Register<EnableSunPathRequest, EnableSunPathResponse>(
                    "enablesunpath", _sunStudyHandler.HandleEnableSunPathAsync);
                _router.Register<SetSunPathDateRequest, SetSunPathDateResponse>(
                    "setsunpathdate", _sunStudyHandler.HandleSetSunPathDateAsync);
                _router.Register<GetEn17037ComplianceRequest, GetEn17037ComplianceResponse>(
                    "geten17037compliance", _sunStudyHandler.HandleGetEn17037ComplianceAsync);
                _router.Register<ExportComplianceCsvRequest, ExportComplianceCsvResponse>(
                    "exportcompliancecsv", _sunStudyHandler.HandleExportComplianceCsvAsync);
                _router.Register<GetPersistedSunStudyRequest, GetPersistedSunStudyResponse>(
                    "getpersistedsunstudy", _sunStudyHandler.HandleGetPersistedSunStudyAsync);
                _router.Register<ClearPersistedSunStudyRequest, ClearPersistedSunStudyResponse>(
                    "clearpersistedsunstudy", _sunStudyHandler.HandleClearPersistedSunStudyAsync);
                PanelLogger.LogInfo("WebPanel: SunStudyHandler commands registered", null);
            }

            // Register Acoustics handler commands
            if (_acousticsHandler != null)
            {
                // run_acoustics wraps the handler with suppressVisualization false, so the map is drawn.
                // run_acoustics_episode takes the same request type but goes to the episode handler.
                _router.Register<RunAcousticsRequest, RunAcousticsResponse>(
                    "run_acoustics", (req) => _acousticsHandler.HandleRunAcousticsAsync(req, suppressVisualization: false));
                _router.Register<RunAcousticsRequest, RunAcousticsResponse>(
                    "run_acoustics_episode", _acousticsHandler.HandleRunEpisodeAsync);
                _router.Register<GetAcousticSourcesRequest, GetAcousticSourcesResponse>(
                    "get_acoustic_sources", _acousticsHandler.HandleGetAcousticSourcesAsync);
                _router.Register<ClearAcousticsRequest, ClearAcousticsResponse>(
                    "clear_acoustics", _acousticsHandler.HandleClearAcousticsAsync);
                PanelLogger.LogInfo("WebPanel: AcousticsHandler commands registered (run_acoustics, run_acoustics_episode, get_acoustic_sources, clear_acoustics)", null);
            }

            // Register View Study handler commands
            if (_viewStudyHandler != null)
            {
                // View study request and response types come from ViewAnalysis.Contracts, except
                // the persisted-state pair, which is declared under ViewAnalysis.Handlers.
                _router.Register<Features.ViewAnalysis.Contracts.RunViewStudyRequest, Features.ViewAnalysis.Contracts.RunViewStudyResponse>(
                    "runviewstudy", _viewStudyHandler.HandleRunViewStudyAsync);
                _router.Register<Features.ViewAnalysis.Contracts.EnableLiveViewStudyRequest, Features.ViewAnalysis.Contracts.EnableLiveViewStudyResponse>(
                    "enableliveviewstudy", _viewStudyHandler.HandleEnableLiveViewStudyAsync);
                _router.Register<Features.ViewAnalysis.Contracts.DisableLiveViewStudyRequest, Features.ViewAnalysis.Contracts.DisableLiveViewStudyResponse>(
                    "disableliveviewstudy", _viewStudyHandler.HandleDisableLiveViewStudyAsync);
                _router.Register<Features.ViewAnalysis.Contracts.UpdateLiveViewStudyRequest, Features.ViewAnalysis.Contracts.UpdateLiveViewStudyResponse>(
                    "updateliveviewstudy", _viewStudyHandler.HandleUpdateLiveViewStudyAsync);
                _router.Register<Features.ViewAnalysis.Contracts.GetViewStudyStateRequest, Features.ViewAnalysis.Contracts.GetViewStudyStateResponse>(
                    "getviewstudystate", _viewStudyHandler.HandleGetViewStudyStateAsync);
                _router.Register<Features.ViewAnalysis.Contracts.UpdateViewStudyClampRequest, Features.ViewAnalysis.Contracts.UpdateViewStudyClampResponse>(
                    "updateviewstudyclamp", _viewStudyHandler.HandleUpdateViewStudyClampAsync);
                _router.Register<Features.ViewAnalysis.Contracts.ViewCaptureSnapshotRequest, Features.ViewAnalysis.Contracts.ViewCaptureSnapshotResponse>(
                    "viewcapturesnapshot", _viewStudyHandler.HandleViewCaptureSnapshotAsync);
                _router.Register<Features.ViewAnalysis.Contracts.ViewShowSnapshotRequest, Features.ViewAnalysis.Contracts.ViewShowSnapshotResponse>(
                    "viewshowsnapshot", _viewStudyHandler.HandleViewShowSnapshotAsync);
                _router.Register<Features.ViewAnalysis.Contracts.ViewComputeDiffRequest, Features.ViewAnalysis.Contracts.ViewComputeDiffResponse>(
                    "viewcomputediff", _viewStudyHandler.HandleViewComputeDiffAsync);
                _router.Register<Features.ViewAnalysis.Contracts.ViewResetSnapshotsRequest, Features.ViewAnalysis.Contracts.ViewResetSnapshotsResponse>(
                    "viewresetsnapshots", _viewStudyHandler.HandleViewResetSnapshotsAsync);
                _router.Register<Features.ViewAnalysis.Contracts.ViewGetSnapshotStateRequest, Features.ViewAnalysis.Contracts.ViewSnapshotStateResponse>(
                    "viewgetsnapshotstate", _viewStudyHandler.HandleViewGetSnapshotStateAsync);
                _router.Register<Features.ViewAnalysis.Handlers.GetPersistedViewStudyRequest, Features.ViewAnalysis.Handlers.GetPersistedViewStudyResponse>(
                    "getpersistedviewstudy", _viewStudyHandler.HandleGetPersistedViewStudyAsync);
                _router.Register<Features.ViewAnalysis.Handlers.ClearPersistedViewStudyRequest, Features.ViewAnalysis.Handlers.ClearPersistedViewStudyResponse>(
                    "clearpersistedviewstudy", _viewStudyHandler.HandleClearPersistedViewStudyAsync);
                PanelLogger.LogInfo("WebPanel: ViewStudyHandler commands registered (runviewstudy, enableliveviewstudy, disableliveviewstudy, updateliveviewstudy, getviewstudystate, updateviewstudyclamp, viewcapturesnapshot, viewshowsnapshot, viewcomputediff, viewresetsnapshots, viewgetsnapshotstate, getpersistedviewstudy, clearpersistedviewstudy)", null);
            }
            else
            {
                PanelLogger.LogWarn("WebPanel: ViewStudyHandler is null, skipping view study command registration.", null);
            }

            // Register Wind handler commands
            if (_windHandler != null)
            {
                // A null WindSimulationHandler logs a warning and skips every wind command in this
                // branch.
                _router.Register<WindSimulationHandler.SetWindConfigRequest, WindSimulationHandler.SetWindConfigResponse>(
                    "setwindconfig", _windHandler.HandleSetWindConfigAsync);
                _router.Register<WindSimulationHandler.EstimateWindMemoryRequest, WindSimulationHandler.EstimateWindMemoryResponse>(
                    "estimatewindmemory", _windHandler.HandleEstimateWindMemoryAsync);
                _router.Register<WindSimulationHandler.SetupWindGeometryRequest, WindSimulationHandler.SetupWindGeometryResponse>(
                    "setupwindgeometry", _windHandler.HandleSetupWindGeometryAsync);
                _router.Register<WindSimulationHandler.RunWindSimulationRequest, WindSimulationHandler.RunWindSimulationResponse>(
                    "runwindsimulation", _windHandler.HandleRunWindSimulationAsync);
                _router.Register<WindSimulationHandler.GetWindResultsRequest, WindSimulationHandler.GetWindResultsResponse>(
                    "getwindresults", _windHandler.HandleGetWindResultsAsync);
                _router.Register<WindSimulationHandler.GetWindComfortRequest, WindSimulationHandler.GetWindComfortResponse>(
                    "getwindcomfort", _windHandler.HandleGetWindComfortAsync);
                _router.Register<WindSimulationHandler.GetWindStreamlineRequest, WindSimulationHandler.GetWindStreamlineResponse>(
                    "getwindstreamline", _windHandler.HandleGetWindStreamlineAsync);
                _router.Register<WindSimulationHandler.ShowWindVisualizationRequest, WindSimulationHandler.ShowWindVisualizationResponse>(
                    "showwindvisualization", _windHandler.HandleShowWindVisualizationAsync);
                _router.Register<WindSimulationHandler.HideWindVisualizationRequest, WindSimulationHandler.HideWindVisualizationResponse>(
                    "hidewindvisualization", _windHandler.HandleHideWindVisualizationAsync);
                _router.Register<WindSimulationHandler.EnableWindModeRequest, WindSimulationHandler.EnableWindModeResponse>(
                    "enablewindmode", _windHandler.HandleEnableWindModeAsync);
                _router.Register<WindSimulationHandler.EnableLiveWindRequest, WindSimulationHandler.EnableLiveWindResponse>(
                    "enablelivewind", _windHandler.HandleEnableLiveWindAsync);
                _router.Register<WindSimulationHandler.DisableLiveWindRequest, WindSimulationHandler.DisableLiveWindResponse>(
                    "disablelivewind", _windHandler.HandleDisableLiveWindAsync);
                _router.Register<WindSimulationHandler.StopWindSimulationRequest, WindSimulationHandler.StopWindSimulationResponse>(
                    "stopwindsimulation", _windHandler.HandleStopWindSimulationAsync);
                _router.Register<WindSimulationHandler.ResetWindSimulationRequest, WindSimulationHandler.ResetWindSimulationResponse>(
                    "resetwindsimulation", _windHandler.HandleResetWindSimulationAsync);
                _router.Register<WindSimulationHandler.GetEpwWindRoseRequest, WindSimulationHandler.GetEpwWindRoseResponse>(
                    "getepwwindrose", _windHandler.HandleGetEpwWindRoseAsync);
                _router.Register<WindSimulationHandler.ToggleWindDomainBoundaryRequest, WindSimulationHandler.ToggleWindDomainBoundaryResponse>(
                    "togglewinddomainboundary", _windHandler.HandleToggleWindDomainBoundaryAsync);
                _router.Register<WindSimulationHandler.GetWindLiveStateRequest, WindSimulationHandler.GetWindLiveStateResponse>(
                    "getwindlivestate", _windHandler.HandleGetWindLiveStateAsync);
                PanelLogger.LogInfo("WebPanel: WindSimulationHandler commands registered", null);
            }
            else
            {
                PanelLogger.LogWarn("WebPanel: WindSimulationHandler is null, skipping wind command registration.", null);
            }

            // Register UrbanTemperatureHandler command
            if (_urbanTemperatureHandler != null)
            {
                _router.Register<Normero.Features.Climate.Contracts.RunUrbanTemperatureRequest, Normero.Features.Climate.Contracts.RunUrbanTemperatureResponse>(
                    "runurbantemperature", _urbanTemperatureHandler.HandleRunUrbanTemperatureAsync);

                _router.Register<Normero.Features.Climate.Contracts.GetUrbanTemperatureStateRequest, Normero.Features.Climate.Contracts.GetUrbanTemperatureStateResponse>(
                    "geturbantemperaturestate", _urbanTemperatureHandler.HandleGetUrbanTemperatureStateAsync);

                _router.Register<Normero.Features.Climate.Contracts.SetUrbanTemperatureVizModeRequest, Normero.Features.Climate.Contracts.SetUrbanTemperatureVizModeResponse>(
                    "seturbantemperaturevizmode", _urbanTemperatureHandler.HandleSetUrbanTemperatureVizModeAsync);

                _router.Register<Normero.Features.Climate.Contracts.EnableLiveUrbanTemperatureRequest, Normero.Features.Climate.Contracts.EnableLiveUrbanTemperatureResponse>(
                    "enableliveurbantemperature", _urbanTemperatureHandler.HandleEnableLiveUrbanTemperatureAsync);

                _router.Register<Normero.Features.Climate.Contracts.DisableLiveUrbanTemperatureRequest, Normero.Features.Climate.Contracts.DisableLiveUrbanTemperatureResponse>(
                    "disableliveurbantemperature", _urbanTemperatureHandler.HandleDisableLiveUrbanTemperatureAsync);

                _router.Register<Normero.Features.Climate.Contracts.UpdateLiveUrbanTemperatureRequest, Normero.Features.Climate.Contracts.UpdateLiveUrbanTemperatureResponse>(
                    "updateliveurbantemperature", _urbanTemperatureHandler.HandleUpdateLiveUrbanTemperatureAsync);

                PanelLogger.LogInfo("WebPanel: UrbanTemperatureHandler commands registered (runurbantemperature, geturbantemperaturestate, seturbantemperaturevizmode, enableliveurbantemperature, disableliveurbantemperature, updateliveurbantemperature)", null);
            }
            else
            {
                PanelLogger.LogWarn("WebPanel: UrbanTemperatureHandler is null, skipping urban temperature command registration.", null);
            }

            // Register EPW Download handler commands
            if (_epwDownloadHandler != null)
            {
                _router.Register<DownloadEPWRequest, DownloadEPWResponse>(
                    "downloadepw", _epwDownloadHandler.HandleDownloadEPWAsync);

                _router.Register<GetEPWInfoRequest, GetEPWInfoResponse>(
                    "getepwinfo", _epwDownloadHandler.HandleGetEPWInfoAsync);

                _router.Register<GetEPWVizRequest, GetEPWVizResponse>(
                    "getepwviz", _epwDownloadHandler.HandleGetEPWVizAsync);

                _router.Register<GetEPWCachedPathRequest, GetEPWCachedPathResponse>(
                    "getepwcachedpath", _epwDownloadHandler.HandleGetEPWCachedPathAsync);

                PanelLogger.LogInfo("WebPanel: EPWDownloadHandler commands registered (downloadepw, getepwinfo, getepwviz, getepwcachedpath)", null);
            }
            else
            {
                PanelLogger.LogWarn("WebPanel: EPWDownloadHandler is null, skipping EPW download command registration.", null);
            }
            
            // Register systems handler commands
            if (_systemsHandler != null)
            {
                // system_update and system_refresh both take UpdateSystemRequest and return
                // SystemsBaseResponse but call different handler methods, so the command name
                // alone selects the behavior.
                _router.Register<UpdateSystemRequest, SystemsBaseResponse>(
                    "system_update", _systemsHandler.HandleUpdateSystemRequestAsync);
                
                _router.Register<ListSystemsRequest, ListSystemsResponse>(
                    "system_list", _systemsHandler.HandleListSystemsRequestAsync);
                
                _router.Register<UpdateSystemRequest, SystemsBaseResponse>(
                    "system_refresh", _systemsHandler.HandleRefreshSystemRequestAsync);
                
                _router.Register<BakePlotsRequest, BakePlotsResponse>(
                    "bakeplots", _systemsHandler.HandleBakePlotsAsync);
                
                _router.Register<ClearPlotPreviewRequest, ClearPlotPreviewResponse>(
                    "clearplotpreview", _systemsHandler.HandleClearPlotPreviewAsync);

                _router.Register<BakeRoadsRequest, BakeRoadsResponse>(
                    "bakeroads", _systemsHandler.HandleBakeRoadsAsync);

                _router.Register<BakeBlocksRequest, BakeBlocksResponse>(
                    "bakeblocks", _systemsHandler.HandleBakeBlocksAsync);

                _router.Register<GetPlotMetricsRequest, GetPlotMetricsResponse>(
                    "getplotmetrics", _systemsHandler.HandleGetPlotMetricsAsync);
                
                _router.Register<ComputePlotMetricsRequest, ComputePlotMetricsResponse>(
                    "computeplotmetrics", _systemsHandler.HandleComputePlotMetricsAsync);
                
                _router.Register<CreatePlotsFromGeoRequest, CreatePlotsFromGeoResponse>(
                    "createplotsfromgeo", _systemsHandler.HandleCreatePlotsFromGeoAsync);

                _router.Register<AutoClusterBuildingsRequest, AutoClusterBuildingsResponse>(
                    "autoclusterbuildings", _systemsHandler.HandleAutoClusterBuildingsAsync);

                // Conduit: line-type preferences (oneWayLineType / bidirectionalLineType)
                _router.Register<SystemsHandler.GetConduitLineTypesRequest, SystemsHandler.GetConduitLineTypesResponse>(
                    "getconduitlinetypes", _systemsHandler.HandleGetConduitLineTypesAsync);
                _router.Register<SystemsHandler.SetConduitLineTypesRequest, SystemsHandler.SetConduitLineTypesResponse>(
                    "setconduitlinetypes", _systemsHandler.HandleSetConduitLineTypesAsync);

                PanelLogger.LogInfo("WebPanel: SystemsHandler commands registered (system_update, system_list, system_refresh, bakeplots, bakeroads, clearplotpreview, bakeblocks, getplotmetrics, computeplotmetrics, createplotsfromgeo, autoclusterbuildings, getconduitlinetypes, setconduitlinetypes)", null);
            }
            else
            {
                PanelLogger.LogWarn("WebPanel: SystemsHandler is null, skipping systems command registration.", null);
            }

            // Register GenerateBlocksHandler
            if (_generateBlocksHandler != null)
            {
                _router.Register<GenerateBlocksRequest, GenerateBlocksResponse>(
                    "generateblocks", _generateBlocksHandler.HandleGenerateBlocksAsync);

                _router.Register<SuggestAllocationRequest, SuggestAllocationResponse>(
                    "suggestallocation", _generateBlocksHandler.HandleSuggestAllocationAsync);

                PanelLogger.LogInfo("WebPanel: GenerateBlocksHandler command registered (generateblocks, suggestallocation)", null);
            }
            else
            {
                PanelLogger.LogWarn("WebPanel: GenerateBlocksHandler is null, skipping generateblocks command registration.", null);
            }

            // Register UrbanHandler commands
            _router.Register<Features.Urban.Handlers.UrbanHandler.ToggleUrbanVizRequest, Features.Urban.Handlers.UrbanHandler.UrbanVizResponse>(
                "toggle_urban_viz", Features.Urban.Handlers.UrbanHandler.HandleToggleUrbanVizAsync);
            // UrbanHandler's methods are static, so these four commands are registered
            // unconditionally; detect_blocks takes EmptyRequest and returns the list of Guids
            // produced by the handler.
            _router.Register<Features.Urban.Handlers.UrbanHandler.GetUrbanMetricsRequest, Features.Urban.Services.UrbanMetrics>(
                "get_urban_metrics", Features.Urban.Handlers.UrbanHandler.HandleGetUrbanMetricsAsync);
            _router.Register<Features.Urban.Handlers.UrbanHandler.PlotDivisionPreviewRequest, Features.Urban.Handlers.UrbanHandler.UrbanVizResponse>(
                "plot_division_preview", Features.Urban.Handlers.UrbanHandler.HandlePlotDivisionPreviewAsync);
            _router.Register<EmptyRequest, List<Guid>>(
                "detect_blocks", Features.Urban.Handlers.UrbanHandler.HandleDetectBlocksAsync);
            PanelLogger.LogInfo("WebPanel: UrbanHandler commands registered (toggle_urban_viz, get_urban_metrics, plot_division_preview, detect_blocks)", null);
            
            // Register ReportHandler command
            if (_reportHandler != null)
            {
                // The report, viewport, inspect, plot color, mask, control image, evolution and
                // CloudCFD groups have no else branch, so a missing handler drops its commands
                // without a warning.
                _router.Register<GetReportDataRequest, GetReportDataResponse>(
                    "getreportdata", _reportHandler.HandleGetReportDataAsync);
                PanelLogger.LogInfo("WebPanel: ReportHandler commands registered (getreportdata)", null);
            }
            
            // Register ViewportHandler command
            if (_viewportHandler != null)
            {
                _router.Register<ViewportHandler.GetViewportCaptureRequest, ViewportHandler.GetViewportCaptureResponse>(
                    "getviewportcapture", _viewportHandler.HandleGetViewportCaptureAsync);
                PanelLogger.LogInfo("WebPanel: ViewportHandler commands registered (getviewportcapture)", null);
            }
            
            // Register HeatmapInspectHandler command
            if (_heatmapInspectHandler != null)
            {
                _router.Register<HeatmapInspectHandler.SetHeatmapInspectRequest, HeatmapInspectHandler.SetHeatmapInspectResponse>(
                    "setheatmapinspect", _heatmapInspectHandler.HandleSetHeatmapInspectAsync);
                PanelLogger.LogInfo("WebPanel: HeatmapInspectHandler commands registered (setheatmapinspect)", null);
            }
            
            // Register BlockInspectHandler command
            if (_blockInspectHandler != null)
            {
                _router.Register<BlockInspectHandler.SetBlockInspectRequest, BlockInspectHandler.SetBlockInspectResponse>(
                    "setblockinspect", _blockInspectHandler.HandleSetBlockInspectAsync);
                PanelLogger.LogInfo("WebPanel: BlockInspectHandler commands registered (setblockinspect)", null);
            }
            
            // Register SetPlotColorModeHandler command
            if (_setPlotColorModeHandler != null)
            {
                _router.Register<SetPlotColorModeHandler.SetPlotColorModeRequest, SetPlotColorModeHandler.SetPlotColorModeResponse>(
                    "setplotcolormode", _setPlotColorModeHandler.HandleSetPlotColorModeAsync);
                PanelLogger.LogInfo("WebPanel: SetPlotColorModeHandler commands registered (setplotcolormode)", null);
            }
            
            // Register SemanticMaskHandler command
            if (_semanticMaskHandler != null)
            {
                _router.Register<SemanticMaskHandler.GetSemanticMaskRequest, SemanticMaskHandler.GetSemanticMaskResponse>(
                    "getsemanticmask", _semanticMaskHandler.HandleGetSemanticMaskAsync);
                PanelLogger.LogInfo("WebPanel: SemanticMaskHandler commands registered (getsemanticmask)", null);
            }

            // The three control image handlers were constructed in one try block, so after a
            // partial failure the earlier registrations here can succeed while the later ones are
            // skipped.
            if (_cannyEdgeHandler != null)
            {
                _router.Register<CannyEdgeHandler.GetCannyEdgeRequest, CannyEdgeHandler.GetCannyEdgeResponse>(
                    "getcannyedge", _cannyEdgeHandler.HandleGetCannyEdgeAsync);
                PanelLogger.LogInfo("WebPanel: CannyEdgeHandler registered (getcannyedge)", null);
            }

            if (_lineartHandler != null)
            {
                _router.Register<LineartHandler.GetLineartRequest, LineartHandler.GetLineartResponse>(
                    "getlineart", _lineartHandler.HandleGetLineartAsync);
                PanelLogger.LogInfo("WebPanel: LineartHandler registered (getlineart)", null);
            }

            if (_depthPassHandler != null)
            {
                _router.Register<DepthPassHandler.GetDepthPassRequest, DepthPassHandler.GetDepthPassResponse>(
                    "getdepthpass", _depthPassHandler.HandleGetDepthPassAsync);
                PanelLogger.LogInfo("WebPanel: DepthPassHandler registered (getdepthpass)", null);
            }

            // Register HeatmapCaptureHandler command
            if (_heatmapCaptureHandler != null)
            {
                _router.Register<HeatmapCaptureHandler.GetHeatmapVisualizationRequest, HeatmapCaptureHandler.GetHeatmapVisualizationResponse>(
                    "getheatmapvisualization", _heatmapCaptureHandler.HandleGetHeatmapVisualizationAsync);
                PanelLogger.LogInfo("WebPanel: HeatmapCaptureHandler registered (getheatmapvisualization)", null);
            }

            // Register EvolutionHandler commands
            if (_evolutionHandler != null)
            {
                // The evolution handler is built without constructor arguments; its four commands
                // are skipped silently when construction failed.
                _router.Register<StartEvolutionRequest, StartEvolutionResponse>(
                    "startevolution", _evolutionHandler.HandleStartEvolutionAsync);
                _router.Register<StopEvolutionRequest, StopEvolutionResponse>(
                    "stopevolution", _evolutionHandler.HandleStopEvolutionAsync);
                _router.Register<GetEvolutionProgressRequest, GetEvolutionProgressResponse>(
                    "getevolutionprogress", _evolutionHandler.HandleGetEvolutionProgressAsync);
                _router.Register<GetTopPlansRequest, GetTopPlansResponse>(
                    "gettopplans", _evolutionHandler.HandleGetTopPlansAsync);
                PanelLogger.LogInfo("WebPanel: EvolutionHandler commands registered (startevolution, stopevolution, getevolutionprogress, gettopplans)", null);
            }

            // Register CloudCFD handler commands
            if (_cloudCfdHandler != null)
            {
                // CloudCFD command names are hyphenated, unlike every other group, and are
                // registered under exactly these strings.
                _router.Register<CloudCfdAuthRequest, CloudCfdAuthResponse>(
                    "cloudcfd-auth", _cloudCfdHandler.HandleAuthAsync);
                _router.Register<CloudCfdPreviewRequest, CloudCfdPreviewResponse>(
                    "cloudcfd-preview", _cloudCfdHandler.HandlePreviewAsync);
                _router.Register<CloudCfdSubmitRequest, CloudCfdSubmitResponse>(
                    "cloudcfd-submit", _cloudCfdHandler.HandleSubmitAsync);
                _router.Register<CloudCfdStatusRequest, CloudCfdStatusResponse>(
                    "cloudcfd-status", _cloudCfdHandler.HandleStatusAsync);
                _router.Register<CloudCfdCancelRequest, CloudCfdCancelResponse>(
                    "cloudcfd-cancel", _cloudCfdHandler.HandleCancelAsync);
                _router.Register<CloudCfdConfigRequest, CloudCfdConfigResponse>(
                    "cloudcfd-config", _cloudCfdHandler.HandleConfigAsync);
                _router.Register<CloudCfdLoadResultsRequest, CloudCfdLoadResultsResponse>(
                    "cloudcfd-loadresults", _cloudCfdHandler.HandleLoadResultsAsync);
                _router.Register<CloudCfdSetProbeRequest, CloudCfdSetProbeResponse>(
                    "cloudcfd-setprobe", _cloudCfdHandler.HandleSetProbeAsync);
                _router.Register<CloudCfdShowHeatmapRequest, CloudCfdShowHeatmapResponse>(
                    "cloudcfd-showheatmap", _cloudCfdHandler.HandleShowHeatmapAsync);
                _router.Register<CloudCfdShowComfortRequest, CloudCfdShowComfortResponse>(
                    "cloudcfd-showcomfort", _cloudCfdHandler.HandleShowComfortAsync);
                _router.Register<CloudCfdShowStreamlinesRequest, CloudCfdShowStreamlinesResponse>(
                    "cloudcfd-showstreamlines", _cloudCfdHandler.HandleShowStreamlinesAsync);
                _router.Register<CloudCfdShowArrowsRequest, CloudCfdShowArrowsResponse>(
                    "cloudcfd-showarrows", _cloudCfdHandler.HandleShowArrowsAsync);
                _router.Register<CloudCfdVizControlRequest, CloudCfdVizControlResponse>(
                    "cloudcfd-vizcontrol", _cloudCfdHandler.HandleVizControlAsync);
                _router.Register<CloudCfdComfortToggleRequest, CloudCfdComfortToggleResponse>(
                    "cloudcfd-comforttoggle", _cloudCfdHandler.HandleComfortToggleAsync);
                _router.Register<CloudCfdListProjectsRequest, CloudCfdListProjectsResponse>(
                    "cloudcfd-listprojects", _cloudCfdHandler.HandleListProjectsAsync);
                _router.Register<CloudCfdListTasksRequest, CloudCfdListTasksResponse>(
                    "cloudcfd-listtasks", _cloudCfdHandler.HandleListTasksAsync);
                PanelLogger.LogInfo("WebPanel: CloudCfdHandler commands registered", null);
            }
        }

        /// <summary>
        /// Attached to Shown in the constructor. It never does the work itself but schedules it, so
        /// a burst of Shown events collapses into one OnPanelShown call.
        /// </summary>
        private void OnPanelShownDebounced(object sender, EventArgs e)
        {
            // Restart the debounce timer on every Shown event
            lock (_initLock)
            {
                // Disposing the previous timer under _initLock stops a callback that has not yet
                // fired, which is what restarts the debounce window.
                _shownDebounceTimer?.Dispose();
                // The timer callback runs on a thread pool thread, so every path that touches Eto
                // controls is sent to Rhino's UI thread through InvokeOnUiThread.
                _shownDebounceTimer = new System.Threading.Timer(_ => 
                {
                    // If handler init is still running in the background, wait for it to
                    // finish so WebView Content is assigned only after routes are registered.
                    if (!_handlersInitTask.IsCompleted)
                    {
                        // The continuation has no TaskContinuationOptions, so it runs whether
                        // background init succeeded or faulted; sender and e are passed through
                        // unchanged.
                        _handlersInitTask.ContinueWith(
                            _ => Rhino.RhinoApp.InvokeOnUiThread(new Action(async () => await OnPanelShown(sender, e))),
                            TaskScheduler.Default);
                        return;
                    }
                    // Wrapping the async lambda in an Action makes the call fire-and-forget, which
                    // is why OnPanelShown handles its own exceptions in its outer catch.
                    Rhino.RhinoApp.InvokeOnUiThread(new Action(async () => await OnPanelShown(sender, e)));
                }, null, SHOWN_DEBOUNCE_MS, System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// Decides whether this panel can reuse the bridge's existing WebView or must create one.
        /// If a WebView exists and this panel has not claimed it, the adopt path checks disposal
        /// and URL before taking it over; if it has, the recheck path verifies the URL and
        /// re-enables services. Only when those fail does the needsInitialization block take
        /// s_sharedLock, recover a dead WebView, adopt a live one from another panel, or call
        /// Initialize on the bridge.
        /// </summary>
        private async Task OnPanelShown(object sender, EventArgs e)
        {
            // Check if panel is disposed before attempting operations
            if (_isDisposed)
            {
                // A disposed panel must not claim the shared WebView, since its Content can no
                // longer host it.
                PanelLogger.LogInfo("WebPanel: OnPanelShown called on disposed panel, aborting", null);
                return;
            }
            
            // Use lock to atomically check and set _isInitializing flag
            lock (_initLock)
            {
                // OnPanelShown awaits the UI server further down, and the debounce can schedule it
                // both through the continuation and through a later timer, so a second call may
                // start while the first is suspended; that second call returns here.
                if (_isInitializing)
                {
                    PanelLogger.LogInfo("WebPanel: Initialization already in progress, skipping", null);
                    return;
                }
                _isInitializing = true;
            }

            try
            {
                PanelLogger.LogInfo("WebPanel: Panel shown - checking WebView state", null);

                // Every branch below needs RhinoBridge members such as WebView, IsReady and
                // Initialize; any other IBridge implementation only logs an error at the end.
                if (_bridge is RhinoBridge rhinoBridge)
                {
                    var currentWebView = rhinoBridge.WebView;
                    bool needsInitialization = false;

                    // With no WebView on the shared bridge there is nothing to adopt, so this goes
                    // straight to the initialization block.
                    if (currentWebView == null)
                    {
                        PanelLogger.LogInfo("WebPanel: WebView is null, needs initialization", null);
                        needsInitialization = true;
                    }
                    else
                    {
                        // If we haven't marked as initialized yet, try to adopt the existing instance
                        // This handles the case where panel is undocked/floating - WebView exists but widget instance changed
                        if (!_isWebViewInitialized)
                        {
                            PanelLogger.LogInfo("WebPanel: WebView exists but not marked as initialized - attempting to adopt existing instance", null);
                            
                            // Check if WebView is disposed - if so, we need to reinitialize
                            try
                            {
                                // IsDisposed is checked first because a disposed control cannot be
                                // placed into this panel. Reading it can itself throw
                                // ObjectDisposedException, which the catch below also turns into
                                // reinitialization.
                                if (currentWebView.IsDisposed)
                                {
                                    PanelLogger.LogWarn("WebPanel: Existing WebView is disposed, reinitializing", null);
                                    needsInitialization = true;
                                }
                                else
                                {
                                    // WebView exists and is valid - check URL
                                    var urlEarly = currentWebView.Url?.ToString() ?? "";
                                    // Trailing slashes are trimmed on both sides so addresses
                                    // differing only by a final slash still match; a null Url
                                    // becomes an empty string, and an empty current URL skips the
                                    // comparison so the WebView is adopted anyway.
                                    var expectedEarly = ExpectedUrl;
                                    var urlEarlyNormalized = urlEarly.TrimEnd('/');
                                    var expectedEarlyNormalized = expectedEarly.TrimEnd('/');
                                    
                                    // Only reinitialize if URL is set but doesn't match (and is not empty)
                                    // Empty URL means the dev server changed port - we should still adopt and reload
                                    if (!string.IsNullOrWhiteSpace(urlEarly) && urlEarlyNormalized != expectedEarlyNormalized)
                                    {
                                        PanelLogger.LogInfo($"WebPanel: Existing WebView URL mismatch (current: {urlEarly}, expected: {expectedEarly}), reinitializing", null);
                                        needsInitialization = true;
                                    }
                                    else
                                    {
                                        // Adopt the existing WebView - set it as Content
                                        // Update any previous panel's content first
                                        if (Content != currentWebView)
                                        {
                                            // Ownership moves under s_sharedLock: the previous
                                            // owner's Content becomes a label first, so the
                                            // WebView leaves that control before it becomes this
                                            // panel's Content. A previous owner that is already
                                            // disposed throws ObjectDisposedException and is
                                            // simply forgotten.
                                            lock (s_sharedLock)
                                            {
                                                if (s_ownerOfSharedWebView != null && s_ownerOfSharedWebView != this)
                                                {
                                                    try { s_ownerOfSharedWebView.Content = new Eto.Forms.Label { Text = "Normero is loading...arhinos..." }; }
                                                    catch (ObjectDisposedException) { s_ownerOfSharedWebView = null; }
                                                }
                                                Content = currentWebView;
                                                s_ownerOfSharedWebView = this;
                                            }
                                            PanelLogger.LogInfo("WebPanel: Content updated to existing WebView (adopted existing instance)", null);
                                        }
                                        
                                        // Mark as initialized and enable services
                                        _isWebViewInitialized = true;
                                        PanelLogger.LogInfo("WebPanel: WebView marked as initialized (adopted existing instance)", null);
                                        
                                        // Sync state and services
                                        try
                                        {
                                            // The constructor already called MarkInitialized; this
                                            // call only happens if IsInitialized now reports
                                            // false.
                                            if (_stateManager is PanelStateManager psm2 && !psm2.IsInitialized)
                                            {
                                                psm2.MarkInitialized();
                                                PanelLogger.LogInfo("WebPanel: StateManager marked as initialized (adopted path)", null);
                                            }
                                            
                                            // Services may have been disabled by an UnLoad, so
                                            // they are turned back on here; adoption does not call
                                            // Initialize, so no fallback timer is started on this
                                            // path.
                                            _serviceCoordinator?.EnableAll();
                                            Features.Systems.Visualization.OpeningEdgeConduit.SetEnabled(true);
                                            PanelLogger.LogInfo("WebPanel: Services enabled after adoption", null);
                                            // Returning inside the try still runs the outer
                                            // finally, so _isInitializing is released on this path
                                            // too.
                                            return; // Successfully adopted, exit early
                                        }
                                        catch (Exception stateEx)
                                        {
                                            PanelLogger.LogError($"WebPanel: Error syncing state after adoption: {stateEx.Message}", null);
                                            // The WebView is already in Content at this point, so
                                            // an error while syncing state is only logged and the
                                            // initialization block is not entered.
                                            return; // Still return - panel is working
                                        }
                                    }
                                }
                            }
                            catch (System.ObjectDisposedException)
                            {
                                // Covers a WebView disposed between the IsDisposed check and the
                                // Content swap; the needsInitialization block then decides whether
                                // to clear the bridge.
                                PanelLogger.LogWarn("WebPanel: Existing WebView disposed during adoption, reinitializing", null);
                                needsInitialization = true;
                            }
                            catch (Exception adoptEx)
                            {
                                // Any other adoption failure also falls through to the
                                // initialization block rather than leaving the panel on its
                                // placeholder.
                                PanelLogger.LogWarn($"WebPanel: Error adopting existing WebView: {adoptEx.Message}, reinitializing", null);
                                needsInitialization = true;
                            }
                        }
                        else
                        {
                            // Already marked as initialized - check URL
                            try
                            {
                                // Same normalization as the adopt path: trailing slashes trimmed,
                                // and an empty URL treated as still loading rather than as a
                                // mismatch.
                                var currentUrl = currentWebView.Url?.ToString() ?? "";
                                var expectedUrl = ExpectedUrl;
                                var normalizedCurrent = currentUrl.TrimEnd('/');
                                var normalizedExpected = expectedUrl.TrimEnd('/');
                                
                                // Only reinitialize if URL is set but doesn't match (and is not empty)
                                // Empty URL means the dev server changed port dynamically - we should still show the panel
                                if (!string.IsNullOrWhiteSpace(currentUrl) && normalizedCurrent != normalizedExpected)
                                {
                                    PanelLogger.LogInfo($"WebPanel: WebView URL mismatch (current: {currentUrl}, expected: {expectedUrl}), needs reinitialization", null);
                                    needsInitialization = true;
                                }
                                else
                                {
                                    // URL is correct OR empty (dev server will trigger reinit when ready)
                                    if (string.IsNullOrWhiteSpace(currentUrl))
                                    {
                                        PanelLogger.LogInfo("WebPanel: WebView URL still loading (empty), keeping existing instance", null);
                                    }
                                    else
                                    {
                                        PanelLogger.LogInfo("WebPanel: WebView already initialized with correct URL, skipping reinitialization", null);
                                    }
                                    // Only update Content if it's different
                                    try
                                    {
                                        // This panel claimed the WebView earlier, but another
                                        // panel may have taken it since, so Content is compared
                                        // and reclaimed under s_sharedLock in the same way as in
                                        // the adopt path.
                                        if (Content != currentWebView)
                                        {
                                        lock (s_sharedLock)
                                        {
                                            if (s_ownerOfSharedWebView != null && s_ownerOfSharedWebView != this)
                                            {
                                                try { s_ownerOfSharedWebView.Content = new Eto.Forms.Label { Text = "Normero is loading...arhinos..." }; }
                                                catch (ObjectDisposedException) { s_ownerOfSharedWebView = null; }
                                            }
                                            Content = currentWebView;
                                            s_ownerOfSharedWebView = this;
                                        }
                                        PanelLogger.LogInfo("WebPanel: Content updated to existing WebView", null);
                                        }
                                    }
                                    catch (System.ObjectDisposedException)
                                    {
                                        // Unlike the adopt path, this failure does not return:
                                        // state marking and service enabling below still run, and
                                        // the flag then sends control on to the initialization
                                        // block.
                                        PanelLogger.LogWarn("WebPanel: Content assignment failed - panel being disposed, forcing reinitialization", null);
                                        needsInitialization = true;
                                    }
                                    
                                    // Mark StateManager as initialized even if WebView is already set up
                                    // This prevents the panel from getting stuck in a state where it doesn't respond
                                    try
                                    {
                                        if (_stateManager is PanelStateManager psm && !psm.IsInitialized)
                                        {
                                            psm.MarkInitialized();
                                            PanelLogger.LogInfo("WebPanel: StateManager marked as initialized", null);
                                        }
                                    }
                                    catch (Exception stateEx)
                                    {
                                        PanelLogger.LogError($"WebPanel: Error marking StateManager as initialized: {stateEx.Message}", null);
                                    }
                                    
                                    // Re-enable services when panel is reshown after docking
                                    // Even if WebView is already initialized, services may be disabled from UnLoad event
                                    try
                                    {
                                        // UnLoad disables services without clearing
                                        // _isWebViewInitialized, so a reshown panel normally takes
                                        // this recheck path and must turn services back on here
                                        // itself.
                                        _serviceCoordinator?.EnableAll();
                                        Features.Systems.Visualization.OpeningEdgeConduit.SetEnabled(true);
                                        PanelLogger.LogInfo("WebPanel: Services re-enabled after panel reshown", null);
                                    }
                                    catch (Exception svcEx)
                                    {
                                        PanelLogger.LogError($"WebPanel: Error re-enabling services: {svcEx.Message}", null);
                                    }
                                    
                                    // If needsInitialization was set to true, fall through to reinitialize
                                    if (!needsInitialization)
                                    {
                                        return; // Already initialized and services re-enabled, truly skip
                                    }
                                    // Otherwise fall through to reinitialization logic below
                                }
                            }
                            catch (Exception urlEx)
                            {
                                // A throw while reading or comparing the URL is treated like a
                                // mismatch and leads to reinitialization.
                                PanelLogger.LogWarn($"WebPanel: Error checking WebView URL: {urlEx.Message}, will reinitialize", null);
                                needsInitialization = true;
                            }
                        }
                    }

                    // If we need to reinitialize, proceed with initialization
                    if (needsInitialization)
                    {
                        // Use shared lock to prevent race condition when multiple panel instances
                        // try to initialize the WebView simultaneously
                        lock (s_sharedLock)
                        {
                            // If a previous panel instance was disposed while holding the bridge,
                            // the bridge still thinks it's initialized but its WebView is dead.
                            // Detect and recover so this panel instance can take over cleanly.
                            if (s_initializationStarted)
                            {
                                // s_initializationStarted stays true once a panel has called
                                // Initialize. If that WebView is now null or disposed, the bridge
                                // is cleared and both static flags reset, so this panel performs a
                                // fresh Initialize and the next constructed panel can register
                                // handlers again.
                                var bridgeWebViewDead = false;
                                try { bridgeWebViewDead = rhinoBridge.WebView == null || rhinoBridge.WebView.IsDisposed; }
                                catch (System.ObjectDisposedException) { bridgeWebViewDead = true; }

                                if (bridgeWebViewDead)
                                {
                                    PanelLogger.LogWarn("WebPanel: Bridge already initialized but WebView is dead — clearing bridge for fresh init", null);
                                    rhinoBridge.ClearWebViewAfterPanelDisposed();
                                    s_initializationStarted = false;
                                    // s_handlersLock is taken here while s_sharedLock is held;
                                    // InitHandlersBackground takes only s_handlersLock, so the two
                                    // locks are never acquired in the opposite order.
                                    lock (s_handlersLock) { s_handlersRegistered = false; }
                                }
                            }

                            // A live WebView is adopted when the bridge reports ready or when
                            // initialization has been started, so this panel does not call
                            // Initialize on a bridge whose WebView is already loading.
                            if (rhinoBridge.WebView != null && !rhinoBridge.WebView.IsDisposed && (rhinoBridge.IsReady || s_initializationStarted))
                            {
                                PanelLogger.LogInfo("WebPanel: Shared bridge already has initialized WebView from another panel instance - adopting it", null);
                                try
                                {
                                    // Release previous owner's Content so Eto doesn't complain
                                    if (s_ownerOfSharedWebView != null && s_ownerOfSharedWebView != this)
                                    {
                                        try { s_ownerOfSharedWebView.Content = new Eto.Forms.Label { Text = "Normero is loading...arhinos..." }; }
                                        catch (ObjectDisposedException) { s_ownerOfSharedWebView = null; }
                                    }
                                    // Set the shared WebView as this panel's content
                                    Content = rhinoBridge.WebView;
                                    // Ownership, the per-panel flag and the state manager are
                                    // updated together, then services are enabled directly; no
                                    // fallback timer is started because this panel did not call
                                    // Initialize.
                                    s_ownerOfSharedWebView = this;
                                    _isWebViewInitialized = true;
                                    // Sync state
                                    if (!_stateManager.IsInitialized)
                                    {
                                        _stateManager.MarkInitialized();
                                    }
                                    _serviceCoordinator?.EnableAll();
                                    Features.Systems.Visualization.OpeningEdgeConduit.SetEnabled(true);
                                    PanelLogger.LogInfo("WebPanel: Successfully adopted shared WebView from another panel instance", null);
                                    return; // Adopted successfully, no need to reinitialize
                                }
                                catch (System.ObjectDisposedException)
                                {
                                    PanelLogger.LogWarn("WebPanel: Shared WebView disposed during adoption — clearing bridge for fresh init", null);
                                    // Same recovery as the dead-WebView check: clear the bridge,
                                    // reset both static flags, then leave the lock and fall
                                    // through to a fresh Initialize.
                                    rhinoBridge.ClearWebViewAfterPanelDisposed();
                                    s_initializationStarted = false;
                                    lock (s_handlersLock) { s_handlersRegistered = false; }
                                    // Fall through to fresh Initialize() below
                                }
                            }
                            // Set while still holding s_sharedLock, marking the shared bridge as
                            // claimed for initialization before the lock is released for the await
                            // below.
                            s_initializationStarted = true;
                        }

                        PanelLogger.LogInfo("WebPanel: Initializing WebView", null);
                        // Wait for the UI server to start so the port is known
                        try
                        {
                            // An await cannot appear inside a lock statement, which is why the
                            // locked section ends first. WaitAsync bounds the wait to 15 seconds,
                            // and a timeout or a failed start is swallowed.
                            await UIServerManager.Instance.WhenStarted.WaitAsync(TimeSpan.FromSeconds(15));
                        }
                        catch { /* proceed with fallback to default port */ }
                        // Read after the wait either way, so on a timeout the WebView uses
                        // whatever port UIServerManager reports at that moment.
                        var port = UIServerManager.Instance.Port;
                        PanelLogger.LogInfo($"WebPanel: Using port {port} for WebView initialization", null);
                        // Called outside s_sharedLock; the returned WebView is placed into Content
                        // below only if this panel is still alive.
                        var webView = rhinoBridge.Initialize(port);
                        if (webView != null)
                        {
                            // Defensive check: Panel may have been disposed between Initialize() call and Content assignment
                            if (_isDisposed)
                            {
                                PanelLogger.LogWarn("WebPanel: Panel disposed during WebView initialization, aborting Content assignment", null);
                                // WebView was created but panel is disposed - clear the bridge so the next panel can use a fresh one
                                try
                                {
                                    // Both the success and the failure of the clear end in a
                                    // return, so Content is never assigned on a disposed panel.
                                    rhinoBridge.ClearWebViewAfterPanelDisposed();
                                    return;
                                }
                                catch (Exception clearEx) { PanelLogger.LogWarn($"WebPanel: ClearWebViewAfterPanelDisposed failed: {clearEx.Message}", null); }
                                return;
                            }
                            
                            try
                            {
                                // Release previous owner's Content so Eto doesn't complain
                                lock (s_sharedLock)
                                {
                                    if (s_ownerOfSharedWebView != null && s_ownerOfSharedWebView != this)
                                    {
                                        try { s_ownerOfSharedWebView.Content = new Eto.Forms.Label { Text = "Normero is loading...arhinos..." }; }
                                        catch (ObjectDisposedException) { s_ownerOfSharedWebView = null; }
                                    }
                                    // Re-check disposed state right before assignment (race condition guard)
                                    if (_isDisposed)
                                    {
                                        PanelLogger.LogWarn("WebPanel: Panel disposed during lock, aborting Content assignment", null);
                                        return;
                                    }
                                    Content = webView;
                                    s_ownerOfSharedWebView = this;
                                }
                                // Set after Content is assigned, so the next Shown on this panel
                                // takes the URL recheck path rather than the adopt path.
                                _isWebViewInitialized = true;
                                PanelLogger.LogInfo("WebPanel: WebPanel initialization complete (URL set in Initialize)", null);
                            }
                            catch (System.ObjectDisposedException objEx)
                            {
                                // Panel was disposed between the check and assignment - clear bridge for next panel
                                PanelLogger.LogError($"WebPanel: ObjectDisposedException setting Content - panel disposed during initialization: {objEx.Message}", null);
                                try { rhinoBridge.ClearWebViewAfterPanelDisposed(); return; }
                                catch (Exception clearEx) { PanelLogger.LogWarn($"WebPanel: ClearWebViewAfterPanelDisposed failed: {clearEx.Message}", null); }
                                return;
                            }
                            
                            // Mark state as initialized
                            if (!_stateManager.IsInitialized)
                            {
                                _stateManager.MarkInitialized();
                                PanelLogger.LogInfo("WebPanel: StateManager marked as initialized (OnPanelShown fallback)", null);
                            }
                            
                            // Do NOT enable services immediately after Initialize()
                            // Initialize() returns early without waiting for WebView to be ready
                            // Services will be enabled when WebViewReady event fires or by fallback timeout
                            PanelLogger.LogInfo("WebPanel: WebView initialized, services will enable when WebView ready", null);
                            
                            // Set up fallback that enables services if the WebViewReady event is missed
                            SetupWebViewReadyFallback();
                        }
                        else
                        {
                            // A null return leaves an error label in Content and
                            // _isWebViewInitialized false, so the next Shown re-evaluates the
                            // bridge from the start.
                            PanelLogger.LogError("WebPanel: Initialize() returned null WebView", null);
                            Content = new Label
                            {
                                Text = "Error: WebView initialization failed",
                                VerticalAlignment = VerticalAlignment.Top,
                                TextAlignment = TextAlignment.Center
                            };
                            _isWebViewInitialized = false;
                        }
                    }
                }
                else
                {
                    PanelLogger.LogError("WebPanel: Bridge is not RhinoBridge type", null);
                }
            }
            catch (Exception ex)
            {
                // Logs and swallows everything, since the caller is a fire-and-forget Action on
                // the UI thread and nothing would observe a rethrow.
                PanelLogger.LogError($"WebPanel: Error in OnPanelShown: {ex.Message}", null);
                if (ex.StackTrace != null)
                {
                    PanelLogger.LogError($"WebPanel: Stack trace: {ex.StackTrace}", null);
                }
            }
            finally
            {
                lock (_initLock)
                {
                    // Released in finally so every return path above, including the early adoption
                    // returns, lets the next Shown proceed.
                    _isInitializing = false;
                }
            }
        }

        /// <summary>
        /// Event handler to enable services when WebView becomes ready
        /// </summary>
        private void OnWebViewReadyEnableServices(object sender, EventArgs e)
        {
            // Enables the same services as the adopt paths; waiting for this event instead of
            // enabling right after Initialize keeps services off until the state manager reports
            // the WebView ready.
            try
            {
                PanelLogger.LogInfo("WebPanel: WebView ready, enabling services", null);
                _serviceCoordinator?.EnableAll();
                Features.Systems.Visualization.OpeningEdgeConduit.SetEnabled(true);
                PanelLogger.LogInfo("WebPanel: Services enabled after WebView ready", null);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"WebPanel: Error enabling services on WebView ready: {ex.Message}", null);
            }
        }

        private void SetupWebViewReadyFallback()
        {
            // Checks once, 5 seconds after scheduling: if the bridge reports IsReady but the state
            // manager never recorded WebViewReady, it records it and enables services. If the
            // bridge is not ready at that moment, nothing happens and no retry is scheduled,
            // leaving service enabling to the event.
            System.Threading.Tasks.Task.Delay(5000).ContinueWith(_ =>
            {
                try
                {
                    if (_bridge is RhinoBridge rb && rb.IsReady && !_stateManager.IsWebViewReady)
                    {
                        PanelLogger.LogWarn("WebPanel: WebView ready event was missed - enabling services via fallback", null);
                        // Recorded before dispatching to the UI thread, so a later fallback on the
                        // same state manager sees IsWebViewReady and does nothing.
                        _stateManager.MarkWebViewReady();
                        
                        // Service and conduit changes go to the UI thread because this
                        // continuation, run synchronously after the delay, executes on a thread
                        // pool thread.
                        Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            _serviceCoordinator?.EnableAll();
                            Features.Systems.Visualization.OpeningEdgeConduit.SetEnabled(true);
                            PanelLogger.LogInfo("WebPanel: Services enabled via fallback timeout", null);
                        }));
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"WebPanel: Error in WebViewReady fallback: {ex.Message}", null);
                }
            }, TaskContinuationOptions.ExecuteSynchronously);
        }
        
        #region Command Handlers
        
        /// <summary>
            /// Gets the plugin version from the assembly.
            /// </summary>
            private static Task<GetVersionResponse> HandleGetVersionAsync(EmptyRequest request)
            {
                var pluginVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
                return Task.FromResult(new GetVersionResponse
                {
                    Version = pluginVersion,
                    ApiVersion = 1
                });
            }
            
            /// <summary>
            /// Default package endpoint, used only when the stored update state has no PackageUrl.
            /// </summary>
            private const string YakPackageUrl = "https://yak.rhino3d.com/packages/normero";

            /// <summary>
            /// Fetches Yak package info from Rhino package manager API.
            /// Returns version and stats for update checking in UI.
            /// </summary>
            private static async Task<YakPackageInfoResponse> HandleGetYakPackageInfoAsync(EmptyRequest request)
            {
                try
                {
                    // A new HttpClient per call, disposed when the method ends, with a 10 second
                    // timeout; a timeout surfaces as an exception and is caught below.
                    using var client = new System.Net.Http.HttpClient();
                    client.Timeout = TimeSpan.FromSeconds(10);
                    client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
                    
                    // UpdateStateStore.Load is called on every request, so a PackageUrl saved in
                    // update state takes precedence over the default constant.
                    using var response = await client.GetAsync(UpdateStateStore.Load().PackageUrl ?? YakPackageUrl).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        // A non-success status such as 404 returns Success false with the error
                        // text Failed to fetch package info (HTTP 404) instead of throwing.
                        return new YakPackageInfoResponse { Success = false, Error = $"Failed to fetch package info (HTTP {(int)response.StatusCode})" };
                    }
                    
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    
                    // Each field is optional: a missing property yields null, and download_count
                    // falls back to 0 when it is missing or not readable as an Int32. A property
                    // present with a value that is neither a string nor null makes GetString
                    // throw, which the catch turns into Success false.
                    return new YakPackageInfoResponse
                    {
                        Success = true,
                        Name = root.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : null,
                        Version = root.TryGetProperty("version", out var versionProp) ? versionProp.GetString() : null,
                        Authors = root.TryGetProperty("authors", out var authorsProp) ? authorsProp.GetString() : null,
                        DownloadCount = root.TryGetProperty("download_count", out var countProp) && countProp.TryGetInt32(out var countVal) ? countVal : 0,
                        UpdatedAt = root.TryGetProperty("updated_at", out var updatedProp) ? updatedProp.GetString() : null,
                        Url = root.TryGetProperty("url", out var urlProp) ? urlProp.GetString() : null
                    };
                }
                catch (Exception ex)
                {
                    PanelLogger.LogWarn($"WebPanel: getYakPackageInfo failed: {ex.Message}", null);
                    // Network, timeout and JSON parse errors all end here with Success false and
                    // the exception message, so the UI always receives a response object.
                    return new YakPackageInfoResponse { Success = false, Error = ex.Message };
                }
            }
        #endregion
    }
}
