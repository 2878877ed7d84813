using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Domain.Models;
using Normero.Core.Infrastructure.Services;
using Rhino;
using Newtonsoft.Json.Linq;

namespace Normero.Core.Infrastructure.Bridge
{
  /// <summary>
  /// One instance can serve several panels in turn. Each Initialize call starts a new lifecycle on
  /// the same object, so the per-panel flags are reset in Initialize or in
  /// ClearWebViewAfterPanelDisposed rather than in a constructor. SetTypedRouter and
  /// SetStateManager provide the collaborators that the routing and readiness paths depend on.
  /// </summary>
  public class RhinoBridge : Normero.Core.Domain.Interfaces.IBridge
    {
        /// <summary>
        /// Assigned by Initialize and set back to null by ClearWebViewAfterPanelDisposed. Despite
        /// the null-forgiving initializer, most methods test it for null before use, and several
        /// compare it with a captured or sending view to spot events from a replaced panel.
        /// </summary>
        private WebView _webView = null!;
        /// <summary>
        /// Central readiness gate, read through IsReady or under _lock. While it is false, outbound
        /// responses and events are parked in retry queues, the public ExecuteScript refuses
        /// scripts and URL-path requests are deferred. The injection paths set it; navigation
        /// resets, crash detection and the ProcessFailed handler clear it.
        /// </summary>
        private bool _isReady;
        /// <summary>
        /// Guards _isReady, the injection flags, the crash flag, the send path's reads of
        /// _coreWebView2 and _hasNavigatedToApp. The lifecycle pair and each message queue have
        /// locks of their own.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Optional listener that is told through MarkWebViewReady when the bridge becomes ready.
        /// SetStateManager catches up if it arrives after readiness.
        /// </summary>
        private Infrastructure.State.PanelStateManager? _stateManager;

        // Script execution queue and synchronization
        private readonly ConcurrentQueue<ScriptTask> _scriptQueue = new ConcurrentQueue<ScriptTask>();
        /// <summary>
        /// The count of one is taken with WaitAsync(0), so a second queue processor gives up at
        /// once instead of waiting behind the one already draining.
        /// </summary>
        private readonly SemaphoreSlim _queueSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Quick check made before the semaphore. ProcessScriptQueueAsync sets it while draining
        /// and clears it in its finally.
        /// </summary>
        private volatile bool _isProcessingQueue = false;

        /// <summary>
        /// One queued script for ProcessScriptQueueAsync, which sets CompletionSource to the
        /// execution outcome. ExecuteScript returns to its caller before that result exists and
        /// does not hand the task out.
        /// </summary>
        private class ScriptTask
        {
            public string Script { get; set; } = string.Empty;
            public System.Threading.Tasks.TaskCompletionSource<bool> CompletionSource { get; set; } = new System.Threading.Tasks.TaskCompletionSource<bool>();
            /// <summary>
            /// Used only to log how long the script waited in the queue before it ran.
            /// </summary>
            public DateTime QueueTime { get; set; } = DateTime.Now;
        }

        // Pending responses queue for retry when WebView isn't ready
        // Also handles events queued when no JavaScript listeners exist
        private readonly Queue<BridgeMessage> _pendingResponses = new Queue<BridgeMessage>();
        // Separate queue for events (type=2) that should be queued instead of dropped
        private readonly Queue<BridgeMessage> _pendingEvents = new Queue<BridgeMessage>();
        /// <summary>
        /// Guards _pendingResponses, _pendingEvents, _pendingRequestIds and
        /// _isProcessingPendingResponses together. A RequestId is added to the id set whenever its
        /// response is queued, and ProcessPendingResponsesAsync clears the queue and the set in one
        /// step.
        /// </summary>
        private readonly object _pendingResponsesLock = new object();
        /// <summary>
        /// Set under _pendingResponsesLock by the drain that is running; overlapping calls see it
        /// and return immediately without touching the queue.
        /// </summary>
        private bool _isProcessingPendingResponses = false;

        // Inbound messages queue: handled when WebView is ready (avoids "not ready" drop during init)
        private readonly Queue<BridgeMessage> _pendingInboundMessages = new Queue<BridgeMessage>();
        /// <summary>
        /// Guards _pendingInboundMessages. Every reader copies the queue and clears it under this
        /// lock, then schedules the copies outside it so handlers never run while the lock is held.
        /// </summary>
        private readonly object _pendingInboundLock = new object();

        // Track pending request IDs to prevent duplicate queueing
        private readonly HashSet<string> _pendingRequestIds = new HashSet<string>();

        // Guard against recursive DocumentLoading handling
        private bool _isProcessingDocumentLoading = false;

        // Script injection state management
        private bool _bridgeCodeInjected = false;
        /// <summary>
        /// Set under _lock at the start of an injection attempt and cleared in that attempt's
        /// finally, or on the UI thread for ReinjectBridge. A second attempt that arrives in the
        /// meantime returns without injecting.
        /// </summary>
        private bool _isCurrentlyInjecting = false;
        /// <summary>
        /// Time of the last DocumentLoaded injection; together with MinInjectionIntervalMs it
        /// filters DocumentLoaded events that fire twice in quick succession.
        /// </summary>
        private DateTime _lastInjectionTime = DateTime.MinValue;
        private DateTime _lastReadyTime = DateTime.MinValue;
        /// <summary>
        /// The 2000 ms value serves several roles: the DocumentLoaded double-fire window, the fixed
        /// fallback wait in WaitForCoreWebView2ReadyAsync, and the send timeout for non-selection
        /// retries and for flushed events.
        /// </summary>
        private const int MinInjectionIntervalMs = 2000;
        /// <summary>
        /// Generation counter — incremented on each Initialize() call (= new panel instance).
        /// Async tasks capture this at start and compare on completion; stale callbacks
        /// from the previous panel's run are silently dropped.
        /// </summary>
        private volatile int _lifecycleGeneration;
        /// <summary>
        /// Replaced by BeginLifecycle. The old source is cancelled, so waits and continuations that
        /// use the previous token end early.
        /// </summary>
        private System.Threading.CancellationTokenSource? _lifecycleCts;
        /// <summary>
        /// Makes the generation bump and the token swap a single step, so InjectBridgeCodeNow reads
        /// a generation and a token that belong to the same Initialize.
        /// </summary>
        private readonly object _lifecycleLock = new object();
        /// <summary>
        /// Upper bound on _recentlyProcessedRequestIds in HandleBridgeMessageAsync.
        /// </summary>
        private const int MaxProcessedIds = 100;

        // Deduplication: Track recently processed RequestIds to prevent processing duplicate messages
        private readonly HashSet<string> _recentlyProcessedRequestIds = new HashSet<string>();
        /// <summary>
        /// Guards _recentlyProcessedRequestIds, which concurrent message handlers touch.
        /// </summary>
        private readonly object _processedIdsLock = new object();

        // Connection state tracking
        private ConnectionState _connectionState = ConnectionState.Initializing;
        
        // WebView message handler state (centralized management - no PostWebMessageAsJson try/catch needed)
        private string? _activeMessageHandler = null;
        /// <summary>
        /// Typed WebView2 core, stored by TrySetupHostObjectAsync or InjectBridgeCodeNow. While it
        /// is set, responses go out through PostWebMessageAsJson and scripts through
        /// ExecuteScriptAsync; while it is null, both fall back to the Eto ExecuteScript path.
        /// Initialize, ProcessFailed and crash detection set it back to null.
        /// </summary>
        private Microsoft.Web.WebView2.Core.CoreWebView2? _coreWebView2;

        // Host object state (WebView2 AddHostObjectToScript transport)
        private MironoHostObject? _hostObject;
        /// <summary>
        /// Stops TrySetupHostObjectAsync from registering twice. Initialize and the navigation
        /// reset paths in OnDocumentLoading clear it, so a fresh page repeats the setup.
        /// </summary>
        private bool _hostObjectRegistered = false;
        /// <summary>
        /// Once AddScriptToExecuteOnDocumentCreatedAsync has succeeded, the bridge script runs in
        /// every new document. From then on the DocumentLoaded and InjectBridgeCodeNow paths only
        /// mark the bridge ready instead of injecting.
        /// </summary>
        private bool _persistentScriptRegistered = false;

        // Navigation tracking: whether the app URL has been loaded for this panel instance,
        // and whether the page left for an external (OAuth) domain and must be re-injected on return.
        private bool _hasNavigatedToApp = false;
        /// <summary>
        /// Set when DocumentLoading sees a non-local URL. The next local navigation consumes it to
        /// force a full reset and a re-injection.
        /// </summary>
        private bool _navigatedToExternalDomain = false;

        // Browser process health tracking
        private bool _isBrowserCrashed = false;

        /// <summary>
        /// Outbound options: camelCase names, enum values as camelCase strings, null members
        /// omitted, and non-finite numbers written as named literals. The injected script compares
        /// type against 'response' and 'event' and reads payload.error, so it depends on these
        /// casing rules; for example, MironoMessageType.Response serializes as "response".
        /// </summary>
        private static readonly JsonSerializerOptions _jsonSerializeOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        /// <summary>
        /// Inbound options: property names match regardless of case, and enums accept camelCase
        /// strings or integers. The script's type: 'request' therefore maps to
        /// MironoMessageType.Request.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonDeserializeOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) }
        };

        // RequestId of the command currently being handled (flows with async operations)
        private static readonly AsyncLocal<string?> _currentRequestId = new AsyncLocal<string?>();

        /// <summary>
        /// AsyncLocal value that flows into async work started after it is set. It lets later code
        /// tied to a command find the RequestId that started it. The routing paths set it for
        /// selectobjects, selectgeometry, requestareaupdate and requestsemanticupdate and leave it
        /// set after those handlers return.
        /// </summary>
        public static string? CurrentRequestId => _currentRequestId.Value;
        /// <summary>
        /// Lets code outside the bridge drop the RequestId once its async command has finished,
        /// since the routing paths do not clear it for those commands.
        /// </summary>
        public static void ClearCurrentRequestId() => _currentRequestId.Value = null;

        /// <summary>
        /// Null after ClearWebViewAfterPanelDisposed until the next Initialize.
        /// </summary>
        public WebView WebView => _webView;
        /// <summary>
        /// Read under _lock so callers on any thread see the writes made by the injection and reset
        /// paths.
        /// </summary>
        public bool IsReady
        {
            get
            {
                lock (_lock)
                {
                    return _isReady;
                }
            }
        }

        public void SetStateManager(Normero.Core.Infrastructure.State.PanelStateManager stateManager)
        {
            // The field is written before the lock. The block that follows covers the order in
            // which DocumentLoaded marked the bridge ready before any state manager existed.
            _stateManager = stateManager;
            
            // If WebView is already ready when SetStateManager is called,
            // immediately notify the state manager. This handles the case where DocumentLoaded
            // fired before the state manager was set (timing issue).
            lock (_lock)
            {
                // Example: DocumentLoaded fires, sets _isReady and finds _stateManager null. A
                // later call here sees _isReady true and IsWebViewReady false, so MarkWebViewReady
                // runs once now.
                if (_isReady && stateManager != null && !stateManager.IsWebViewReady)
                {
                    PanelLogger.LogInfo("RhinoBridge: WebView was already ready when SetStateManager called - notifying state manager now");
                    stateManager.MarkWebViewReady();
                }
            }
        }

        // Typed router for JSON-RPC style messages
        private ICommandRouter? _typedRouter;

        // Nested enum for ConnectionState (defined inside the class for namespace access)
        public enum ConnectionState
        {
            /// <summary>
            /// The state is recorded and logged by UpdateConnectionState and by direct writes in
            /// OnDocumentLoading; no decision in this class reads it.
            /// </summary>
            Initializing,
            Connecting,
            Ready,
            Error,
            Disconnected
        }

        /// <summary>
        /// Must be called before requests arrive. Without a router, request handling answers with
        /// error responses, and TrySetupHostObjectAsync returns false because MironoHostObject is
        /// built from this router.
        /// </summary>
        public void SetTypedRouter(ICommandRouter router)
        {
            _typedRouter = router;
        }

        /// <summary>
        /// The port argument is only logged; the page address comes from UIServerManager.AppUrl.
        /// The order matters: a new lifecycle first, then flag resets, then a new WebView whose
        /// handlers are attached before any URL is set, so the first DocumentLoading and
        /// DocumentLoaded events are seen, and then background polling. The method returns the
        /// WebView at once; navigation happens later on the UI thread.
        /// </summary>
        public WebView Initialize(int port = 3000)
        {
            try
            {
                // Bump generation and create fresh CTS for this panel instance.
                // Any async work from the PREVIOUS panel session will see stale generation
                // and abort before touching the now-orphaned or completely new WebView.
                var (gen, ct) = BeginLifecycle();

                // Reset per-session flags so each new panel instance goes through
                // normal initialization (navigate → DocumentLoaded → inject).
                lock (_lock)
                {
                    // Clearing this lets the poll loop in LoadLoadingPageAndNavigateWhenReady
                    // navigate again for this panel; otherwise it would stop at its first check.
                    _hasNavigatedToApp = false;
                    _bridgeCodeInjected = false;
                    _isReady = false;
                    _hostObjectRegistered = false;
                    _persistentScriptRegistered = false;
                    _isBrowserCrashed = false;
                    // Dropping the old core sends outbound traffic down the Eto script path until
                    // a core for the new view is found.
                    _coreWebView2 = null;
                }

                // State changes are logged only when the value actually differs, so repeated
                // Initialize calls show one transition each.
                UpdateConnectionState(ConnectionState.Initializing, "Starting WebView initialization");

                PanelLogger.LogToBridgeConnectionLog("WebView initialization started", "WebViewCreate", "INIT");
                PanelLogger.LogInfo("RhinoBridge: Initializing WebView");

                // Replaces the reference without disposing the previous view here. Events still
                // raised by an older view are filtered by the sender check in the DocumentLoaded
                // handler and by the captured-view check in the EnsureCoreWebView2Async
                // continuation.
                _webView = new WebView();

                PanelLogger.LogToBridgeConnectionLog("WebView object created", "WebViewCreate", "INIT");
                PanelLogger.LogInfo("RhinoBridge: WebView object created");

                // Setup event handlers BEFORE loading URL
                SetupWebViewEventHandlers(gen, ct);

                PanelLogger.LogToBridgeConnectionLog("Event handlers setup complete", "HandlerSetup", "INIT");
                PanelLogger.LogInfo("RhinoBridge: Event handlers setup complete");

                // Get dynamic port from UIServerManager (handles remote/local mode automatically)
                try
                {
                    // AppUrl may point at a remote or a local server; UIServerManager decides
                    // which.
                    var appUrl = UIServerManager.Instance.AppUrl;
                    PanelLogger.LogInfo($"RhinoBridge: Initialize() called with port={port}, using AppUrl={appUrl} from UIServerManager");
                    
                    // A malformed AppUrl throws here. The inner catch logs it, and Initialize
                    // still returns the WebView, which then never navigates.
                    var uri = new Uri(appUrl);
                    DiagnosticsLog.BridgeInitializing(UIServerManager.Instance.Port);

                    // Start polling for server readiness in background
                    LoadLoadingPageAndNavigateWhenReady(uri);
                }
                catch (Exception navEx)
                {
                    PanelLogger.LogToBridgeConnectionLog("Could not start loading sequence: " + navEx.Message, "LoadPage", "INIT");
                    PanelLogger.LogWarn("RhinoBridge: Could not start loading sequence: " + navEx.Message);
                }

                // Returned before the page has loaded; readiness comes later through the injection
                // paths.
                return _webView;
            }
            catch (Exception ex)
            {
                // The connection state is set to Error before the exception is rethrown, so the
                // logs show the failure even if the caller swallows it.
                UpdateConnectionState(ConnectionState.Error, "Initialization failed: " + ex.Message);
                PanelLogger.LogToBridgeConnectionLog("CRITICAL ERROR initializing WebView: " + ex.Message, "WebViewCreate", "ERROR");
                PanelLogger.LogError("RhinoBridge: CRITICAL ERROR initializing WebView: " + ex.Message);
                if (ex.StackTrace != null)
                {
                    PanelLogger.LogError("RhinoBridge: Stack trace: " + ex.StackTrace);
                }
                throw;
            }
        }

        /// <summary>
        /// Called when the panel is being disposed without Initialize() being called.
        /// Discards the orphaned WebView so future panels start fresh.
        /// </summary>
        public void ClearWebViewAfterPanelDisposed()
        {
            // The returned generation and token are discarded. The call exists to cancel, and make
            // stale, every continuation tied to the previous Initialize.
            BeginLifecycle(); // cancel any in-flight async tasks from last Initialize()

            // Captured under the lock and disposed after it, as the WPF note describes.
            Eto.Forms.WebView? orphanedWebView = null;
            lock (_lock)
            {
                if (_webView != null)
                {
                    PanelLogger.LogInfo("RhinoBridge: Clearing and disposing orphaned WebView after panel disposed during init (next panel will create fresh WebView)");
                    orphanedWebView = _webView;
                    // Once the field is null, later DocumentLoaded events fail the sender
                    // comparison, and the null checks in the send, script and navigation paths
                    // turn into no-ops.
                    _webView = null!;
                    _isReady = false;
                    _bridgeCodeInjected = false;
                    _lastReadyTime = DateTime.MinValue;
                    _hostObjectRegistered = false;
                    _coreWebView2 = null;
                    _persistentScriptRegistered = false;
                }
            }
            // Dispose outside lock to prevent WPF layout crash:
            // Disposing while WPF host is still in layout pass throws InvalidOperationException
            if (orphanedWebView != null)
            {
                try
                {
                    // Exceptions from Dispose are logged and ignored; the fields have already been
                    // reset either way.
                    orphanedWebView.Dispose();
                    PanelLogger.LogInfo("RhinoBridge: Orphaned WebView disposed successfully");
                }
                catch (Exception disposeEx)
                {
                    PanelLogger.LogWarn($"RhinoBridge: Error disposing orphaned WebView (safe to ignore): {disposeEx.Message}");
                }
            }
        }

        /// <summary>Starts a new lifecycle: bumps the generation and replaces the cancellation source.</summary>
        private (int gen, CancellationToken ct) BeginLifecycle()
        {
            // The generation and token are swapped inside the lock, so a reader of the pair never
            // sees one without the other. Example: with generation 3, a continuation captures 3;
            // after this call the field is 4, IsCurrentGeneration(3) is false, and the captured
            // token reports cancellation.
            CancellationTokenSource? previous;
            int generation;
            CancellationTokenSource newCts;

            lock (_lifecycleLock)
            {
                previous = _lifecycleCts;
                generation = ++_lifecycleGeneration;
                newCts = new CancellationTokenSource();
                _lifecycleCts = newCts;
            }

            // Cancel outside the lock to avoid holding lock during callback invocation.
            try { previous?.Cancel(); } catch { }
            // Errors from Cancel and Dispose on the old source are swallowed, since the new
            // lifecycle is already installed.
            try { previous?.Dispose(); } catch { }

            // Callers pass this pair into every continuation they start, so each one can test it
            // before touching the view.
            return (generation, newCts.Token);
        }

        /// <summary>Returns true if the current call is still the active lifecycle.</summary>
        private bool IsCurrentGeneration(int generation) => generation == _lifecycleGeneration;

        /// <summary>
        /// Registration order: first the WebView2 probe, which may start EnsureCoreWebView2Async
        /// and attach NavigationCompleted and WebMessageReceived later; then the DocumentLoading
        /// URL handler; then the DocumentLoaded injection handler. The lifecycle pair is passed
        /// through so the WebView2 and host-object continuations can notice a newer panel.
        /// </summary>
        private void SetupWebViewEventHandlers(int gen, CancellationToken ct)
        {
            // Called only from Initialize right after the view is created, so a null view here
            // means creation failed.
            if (_webView == null)
            {
                PanelLogger.LogToBridgeConnectionLog("Cannot setup event handlers - WebView is null", "HandlerSetup", "ERROR");
                return;
            }

            PanelLogger.LogToBridgeConnectionLog("Setting up WebView event handlers", "HandlerSetup", "INIT");

            // Try WebView2 modern API first (Windows only)
            bool coreWebView2HandlerSetup = SetupModernMessageHandler(gen, ct);

            // Set up URL-based message handler (primary for Rhino - cross-platform)
            PanelLogger.LogToBridgeConnectionLog("Setting up URL-based fallback message handler (OnDocumentLoading)", "HandlerSetup", "INIT");
            // Registered whatever the probe returned. The injected script sends its requests by
            // navigation, so this handler is what receives them.
            SetupUrlBasedMessageHandler();

            // The probe's result only affects this log line; both transports stay registered.
            if (!coreWebView2HandlerSetup)
            {
                PanelLogger.LogToBridgeConnectionLog("CoreWebView2 native message handling not available (using URL-only mode)", "HandlerSetup", "INIT");
            }

            // Handle DocumentLoaded event for JavaScript injection
            // NOTE: This may be for a stale/orphaned WebView if panel was disposed and recreated
            // We check if _webView still matches to ensure we're using the current WebView
            _webView.DocumentLoaded += (s, e) =>
            {
                // Prevent recursive/duplicate DocumentLoaded handling
                lock (_lock)
                {
                    // Both checks and the flag set happen under one lock, so two DocumentLoaded
                    // events running at the same time cannot both go on to inject.
                    if (_isCurrentlyInjecting)
                    {
                        return; // Prevent recursive injection
                    }

                    // Check if we've recently injected (within last 2 seconds) to prevent double-fire
                    var timeSinceLastInjection = DateTime.Now - _lastInjectionTime;
                    // Example: after an injection at t=0, an event at t=1.2 s returns here. An
                    // event at t=2.5 s passes this check but still stops at the
                    // _bridgeCodeInjected test inside the try.
                    if (_bridgeCodeInjected && timeSinceLastInjection.TotalMilliseconds < MinInjectionIntervalMs)
                    {
                        return;
                    }

                    // From here on every exit passes through the finally, which clears this flag.
                    _isCurrentlyInjecting = true;
                }

                try
                {
                    // Check if this DocumentLoaded is from the CURRENT WebView
                    // If panel was disposed and recreated, _webView might be a new instance
                    // In that case, this event is from the OLD (orphaned) WebView - ignore it
                    lock (_lock)
                    {
                        // s is the WebView that raised the event. A view replaced by a later
                        // Initialize, or cleared after disposal, no longer matches and is ignored.
                        if (s != _webView)
                        {
                            PanelLogger.LogDebug($"RhinoBridge: DocumentLoaded from stale/orphaned WebView (ignoring - bridge has different WebView now)");
                            return;
                        }
                    }

                    // Check if already injected - prevent duplicate injection
                    if (_bridgeCodeInjected)
                    {
                        PanelLogger.LogDebug("RhinoBridge: DocumentLoaded event fired but bridge code already injected (ignoring duplicate)");
                        return;
                    }

                    // On WebView2 path: if the persistent script was registered successfully,
                    // the bridge is already live before this page loaded. No manual injection needed.
                    if (_persistentScriptRegistered)
                    {
                        PanelLogger.LogDebug("RhinoBridge: Persistent script registered — skipping manual DocumentLoaded injection, marking bridge ready");
                        // Persistent-script case: the script is already in the page, so this path
                        // skips injection, health checks and host-object setup. It only marks the
                        // bridge ready, notifies the state manager, runs the deferred requests and
                        // retries the queued responses.
                        lock (_lock)
                        {
                            _bridgeCodeInjected = true;
                            _isReady = true;
                            _lastReadyTime = DateTime.Now;
                        }
                        _stateManager?.MarkWebViewReady();
                        DrainDeferredInboundMessages();
                        _ = Task.Run(() => ProcessPendingResponsesAsync());
                        return;
                    }

                    // Skip injection if WebView is null or disposed (e.g. SPA navigation artifact)
                    if (_webView == null || _webView.IsDisposed)
                    {
                        // The flag is cleared so that a later load of a live view can still
                        // inject.
                        PanelLogger.LogWarn("RhinoBridge: WebView is null or disposed during DocumentLoaded; skipping bridge injection");
                        lock (_lock) { _bridgeCodeInjected = false; }
                        return;
                    }

                    // Check if this is an external page (OAuth popup) - skip bridge injection
                    // OAuth pages don't need the bridge and can cause null responses
                    var currentUrl = _webView.Url?.ToString() ?? "";
                    // An empty URL and about:blank still get injected; only http(s) pages outside
                    // localhost and the app URL are skipped. Those pages are also not marked ready.
                    if (!string.IsNullOrEmpty(currentUrl) && 
                        !currentUrl.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase) &&
                        !currentUrl.StartsWith(UIServerManager.Instance.AppUrl, StringComparison.OrdinalIgnoreCase) &&
                        currentUrl != "about:blank")
                    {
                        // Returning here leaves _bridgeCodeInjected and _isReady false, so the
                        // page reached after an external sign-in can still be injected. The
                        // finally clears _isCurrentlyInjecting.
                        PanelLogger.LogInfo($"RhinoBridge: Skipping bridge injection for external page");
                        return;
                    }

                    // Recorded before injecting, so the double-fire window counts from the start
                    // of this attempt.
                    _lastInjectionTime = DateTime.Now;

                    PanelLogger.LogToBridgeConnectionLog("DocumentLoaded event fired, injecting JavaScript bridge code", "DocumentLoaded", "INIT");

                    // Inject JavaScript bridge code AFTER document is loaded
                    // Set flag BEFORE injection to prevent duplicate calls
                    _bridgeCodeInjected = true;

                    // Yield briefly so the window object is fully initialized
                    Thread.Sleep(0);

                    // Set only after the synchronous ExecuteScript call returns without throwing.
                    bool scriptExecuted = false;
                    try
                    {
                        // Double-check WebView is still valid before injection
                        if (_webView == null)
                        {
                            PanelLogger.LogWarn("RhinoBridge: WebView became null before bridge injection");
                            _bridgeCodeInjected = false;
                            return;
                        }

                        // Inject bridge code
                        var bridgeCode = GetJavaScriptBridgeCode();
                        PanelLogger.LogToBridgeConnectionLog($"Injecting JavaScript bridge code (length: {bridgeCode.Length} chars)", "BridgeInjection", "INIT");
                        // Eto's ExecuteScript is called directly rather than the public
                        // ExecuteScript, because that method refuses scripts while IsReady is
                        // false, which it still is at this point.
                        _webView.ExecuteScript(bridgeCode);
                        scriptExecuted = true;
                        PanelLogger.LogToBridgeConnectionLog("JavaScript bridge code injected successfully", "BridgeInjection", "INIT");
                        PanelLogger.LogInfo("RhinoBridge: JavaScript bridge code injected successfully");
                    }
                    catch (Exception scriptEx)
                    {
                        // On failure the flag is cleared so that the next DocumentLoaded,
                        // NavigationCompleted or watchdog attempt can try again.
                        PanelLogger.LogError("RhinoBridge: Error injecting bridge code: " + scriptEx.Message);
                        _bridgeCodeInjected = false; // Reset flag on error
                        return;
                    }

                    if (!scriptExecuted)
                    {
                        PanelLogger.LogToBridgeConnectionLog("Bridge code injection failed after all retries", "BridgeInjection", "ERROR");
                        _bridgeCodeInjected = false; // Reset flag on failure
                        return;
                    }

                    // Mark bridge ready on the first successful injection so bridge-init
                    // commands are unblocked immediately, without waiting for any secondary
                    // state-management signal that could delay or fail to fire.
                    lock (_lock)
                    {
                        // Ready is set only after the script ran. InjectBridgeCodeNow and
                        // ReinjectBridge set it before their scripts are queued.
                        _isReady = true;
                        _lastReadyTime = DateTime.Now;
                        PanelLogger.LogToBridgeConnectionLog("WebView marked as ready (IsReady=true)", "StateChange", "READY");
                        // UpdateConnectionState takes no lock of its own; calling it here keeps
                        // the state change inside _lock.
                        UpdateConnectionState(ConnectionState.Ready, "WebView initialized and bridge code injected");
                        PanelLogger.LogInfo("RhinoBridge: WebView state changed - IsReady=true");
                    }

                    // Process any deferred inbound messages (bridge was not ready when they arrived)
                    List<BridgeMessage> deferred;
                    // Same copy-and-clear as DrainDeferredInboundMessages: the queue is emptied
                    // under its lock and the copies are scheduled outside it.
                    lock (_pendingInboundLock)
                    {
                        if (_pendingInboundMessages.Count > 0)
                        {
                            deferred = new List<BridgeMessage>(_pendingInboundMessages);
                            _pendingInboundMessages.Clear();
                        }
                        else
                            deferred = new List<BridgeMessage>();
                    }
                    if (deferred.Count > 0)
                    {
                        PanelLogger.LogInfo($"RhinoBridge: Processing {deferred.Count} deferred inbound message(s) now that bridge is ready");
                        // Each message is handled in its own Task.Run, so deferred requests may
                        // complete, and answer, in any order.
                        foreach (var msg in deferred)
                            _ = ScheduleMessageHandlingAsync(msg);
                    }

                    // Process pending responses AFTER WebView is marked ready
                    // This ensures responses go directly to JS instead of being re-queued
                    _ = Task.Run(async () =>
                    {
                        // Small delay to ensure WebView state is fully updated
                        await Task.Delay(350);
                        // Queued responses are retried only after this pause, so they reach a page
                        // where the bridge has already been defined.
                        await ProcessPendingResponsesAsync();
                    });

                    // Start periodic health checks
                    _ = Task.Run(() => StartPeriodicHealthChecks());

                    // Try to setup native host object via WebView2 AddHostObjectToScript
                    // This MUST run on UI thread after DocumentLoaded to avoid "Action is not supported"
                    PanelLogger.LogInfo("[RhinoBridge] Scheduling Host Object setup on UI thread...");
                    // Capture gen/ct so the callbacks abort if a newer panel instance
                    // has started in the meantime.
                    var docLoadedGen = gen;
                    // A copy of the lifecycle pair for the host-object chain. The chain waits 16
                    // ms on the token, hops to the UI thread and then starts setup, and it stops
                    // at each step if a newer Initialize has run. The continuation is skipped
                    // entirely if the token is cancelled during the delay.
                    var docLoadedCt = ct;
                    
                    // Small delay to ensure WebMessageReceived handler is registered first
                    _ = Task.Delay(16, docLoadedCt).ContinueWith(_ => // 1 Frame delay (16ms)
                    {
                        // Checked on the pool thread before queuing work to the UI thread.
                        if (!IsCurrentGeneration(docLoadedGen) || docLoadedCt.IsCancellationRequested)
                            return;

                        // Must be on UI thread for WebView2 COM interop
                        Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
                        {
                            // Checked again on the UI thread, since Initialize may have run while
                            // the invoke was pending.
                            if (!IsCurrentGeneration(docLoadedGen) || docLoadedCt.IsCancellationRequested)
                                return;

                            try
                            {
                                PanelLogger.LogInfo("[RhinoBridge] Host Object setup running on UI thread...");
                                // TrySetupHostObjectAsync is started from the UI thread. Its
                                // outcome is only logged, and a failure leaves the URL and
                                // ExecuteScript transports in use.
                                _ = TrySetupHostObjectAsync(docLoadedGen, docLoadedCt).ContinueWith(t =>
                                {
                                    // A fault, a true result and a false result each get their own
                                    // log line; none of them changes bridge state here.
                                    if (t.IsFaulted)
                                    {
                                        PanelLogger.LogWarn("[RhinoBridge] Host object setup EXCEPTION: " + (t.Exception?.InnerException?.Message ?? t.Exception?.Message));
                                    }
                                    else if (t.Result)
                                    {
                                        PanelLogger.LogInfo("[RhinoBridge] WebView2 Host Object transport enabled");
                                    }
                                    else
                                    {
                                        PanelLogger.LogInfo("[RhinoBridge] Host Object setup returned false - using legacy postMessage/URL transport");
                                    }
                                }, TaskScheduler.Default);
                            }
                            catch (Exception setupEx)
                            {
                                PanelLogger.LogWarn("[RhinoBridge] Host object setup task EXCEPTION: " + setupEx.Message);
                                if (setupEx.StackTrace != null)
                                {
                                    PanelLogger.LogDebug("[RhinoBridge] Stack trace: " + setupEx.StackTrace);
                                }
                            }
                        }));
                    }, TaskContinuationOptions.NotOnCanceled);

                    // Notify state manager that WebView is ready
                    // This is required to fire the 'ready' event for panel visibility
                    PanelLogger.LogDebug($"RhinoBridge - About to call MarkWebViewReady, _stateManager={(_stateManager != null ? "SET" : "NULL")}");
                    
                    // Without a state manager, readiness is still set; SetStateManager notices
                    // _isReady later and calls MarkWebViewReady then.
                    if (_stateManager != null)
                    {
                        PanelLogger.LogToBridgeConnectionLog("Notifying state manager that WebView is ready", "StateChange", "READY");
                        PanelLogger.LogInfo("RhinoBridge: Marking WebView as ready and notifying state manager");
                        _stateManager.MarkWebViewReady();
                        PanelLogger.LogDebug($"RhinoBridge - MarkWebViewReady() called successfully");
                        PanelLogger.LogToBridgeConnectionLog("State manager notified (ready event will fire)", "StateChange", "READY");
                        PanelLogger.LogInfo("RhinoBridge: WebView is ready and state manager notified (ready event will fire)");
                        bool persistentScript;
                        // Read under _lock because TrySetupHostObjectAsync sets this flag from
                        // another task.
                        lock (_lock) { persistentScript = _persistentScriptRegistered; }
                        DiagnosticsLog.BridgeReady(persistentScript);
                    }
                    else
                    {
                        PanelLogger.LogDebug("RhinoBridge - _stateManager is NULL, cannot mark ready!");
                        PanelLogger.LogToBridgeConnectionLog("WebView is ready but state manager not set yet", "StateChange", "WARN");
                        PanelLogger.LogWarn("RhinoBridge: WebView is ready but state manager not set yet");
                    }
                }
                catch (Exception injectEx)
                {
                    // Any exception ends the handler with whatever flags were already set; only
                    // _isCurrentlyInjecting is reset in the finally.
                    PanelLogger.LogError("RhinoBridge: Error in DocumentLoaded handler: " + injectEx.Message);
                    if (injectEx.StackTrace != null)
                    {
                        PanelLogger.LogError("RhinoBridge: Stack trace: " + injectEx.StackTrace);
                    }
                }
                finally
                {
                    // Always reset the injection flag
                    lock (_lock)
                    {
                        // Runs on every exit from the try, including the early returns, so the
                        // guard does not stay set after this handler ends.
                        _isCurrentlyInjecting = false;
                    }
                }
            };

            // Disable native context menu on Windows (Mac ignores this)
            _webView.BrowserContextMenuEnabled = false;
        }

        /// <summary>
        /// Sets up WebView2 modern API message handler.
        /// Cross-platform: Works on Windows (WebView2) and Mac (WebKit via Eto.Forms).
        /// Returns true if handler was set up, false otherwise.
        /// </summary>
        private bool SetupModernMessageHandler(int gen, System.Threading.CancellationToken ct)
        {
            // Tries in order: ControlObject with EnsureCoreWebView2Async, a public CoreWebView2 on
            // the Eto view, WebView2-typed fields on Windows, a NativeControl property, and a
            // non-public CoreWebView2. The first that yields a core wins. True means a handler was
            // attached or, for the first probe, that attaching it has been scheduled; false leaves
            // URL messaging as the only inbound route.
            if (_webView == null) return false;

            try
            {
                var webViewType = _webView.GetType();
                var platform = Eto.Platform.Instance;
                var platformName = platform?.GetType().Name ?? "Unknown";

                PanelLogger.LogInfo($"RhinoBridge: WebView type: {webViewType.FullName}");
                PanelLogger.LogInfo($"RhinoBridge: Eto Platform: {platformName}");
                PanelLogger.LogToBridgeConnectionLog($"Attempting to access native WebView APIs (Platform: {platformName}, WebView type: {webViewType.FullName})", "HandlerSetup", "INIT");

                // Method 0: Async access using ControlObject -> EnsureCoreWebView2Async
                // This is the CORRECT method for WebView2 that guarantees initialization
                try
                {
                    // ControlObject is the platform's native control behind the Eto view, which on
                    // WPF is the WebView2 control.
                    var controlObject = _webView.ControlObject;
                    if (controlObject != null)
                    {
                        var controlType = controlObject.GetType();
                        
                        // Check if it is a WebView2 (WPF specific)
                        if (controlType.FullName?.Contains("Microsoft.Web.WebView2.Wpf.WebView2") == true || 
                            controlType.Name == "WebView2")
                        {
                            // Either the full WPF type name or a bare WebView2 type name counts as
                            // a match.
                            PanelLogger.LogToBridgeConnectionLog("Found WPF WebView2 via ControlObject", "HandlerSetup", "INIT");
                            PanelLogger.LogInfo($"[RhinoBridge] SetupModernMessageHandler: ControlObject is WPF WebView2");

                            // Find EnsureCoreWebView2Async(options?) - must match signature
                            var ensureMethods = controlType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                                .Where(m => m.Name == "EnsureCoreWebView2Async")
                                .ToArray();
                            System.Threading.Tasks.Task? ensureTask = null;

                            if (ensureMethods.Length > 0)
                            {
                                // Use method with 0 parameters if available (default overload)
                                var ensureMethod = ensureMethods.FirstOrDefault(m => m.GetParameters().Length == 0) 
                                                  ?? ensureMethods[0];

                                // Pass arguments matching the signature
                                var paramCount = ensureMethod.GetParameters().Length;
                                // Example: a zero-parameter overload is invoked with null
                                // arguments. If only the one-parameter overload exists, it
                                // receives a single null, which leaves the choice of environment
                                // to WebView2's default.
                                object?[]? invokeArgs = paramCount > 0 ? new object?[paramCount] : null;

                                // A method that returns something other than a Task leaves
                                // ensureTask null, and the probe falls through to the reflection
                                // methods.
                                ensureTask = ensureMethod.Invoke(controlObject, invokeArgs) as System.Threading.Tasks.Task;
                            }
                            
                            if (ensureTask != null)
                            {
                                // Subscribe and access CoreWebView2 only once the task completes
                                var capturedControl = controlObject;
                                // The control, the view and the lifecycle pair are captured so the
                                // continuation can check later that it still belongs to the
                                // current panel.
                                var capturedWebView = _webView;
                                var capturedGen = gen;
                                var capturedCt = ct;
                                
                                ensureTask.ContinueWith(_ => 
                                {
                                    // Abort early if panel was replaced — avoids touching orphaned WebView
                                    if (!IsCurrentGeneration(capturedGen) || capturedCt.IsCancellationRequested)
                                    {
                                        // Runs on whatever thread completed the task, so only the
                                        // cheap checks happen before moving to the UI thread.
                                        PanelLogger.LogDebug("[RhinoBridge] EnsureCoreWebView2 continuation: lifecycle stale — aborting (prevents zombie access)");
                                        return;
                                    }

                                    // Dispatch to UI thread to ensure Eto/WPF access is safe
                                    Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
                                    {
                                        // Checked again after the UI-thread hop, because a new
                                        // panel may have started while the invoke waited.
                                        if (!IsCurrentGeneration(capturedGen) || capturedCt.IsCancellationRequested)
                                            return;

                                        // Check if bridge's WebView is still current
                                        // If panel was disposed and recreated, task from old WebView should not set _coreWebView2
                                        lock (_lock)
                                        {
                                            // A newer Initialize may have swapped _webView while
                                            // EnsureCoreWebView2Async ran; attaching handlers to
                                            // the old core would feed its messages into this
                                            // bridge.
                                            if (_webView != capturedWebView)
                                            {
                                                PanelLogger.LogDebug($"[RhinoBridge] EnsureCoreWebView2 continuation: bridge WebView changed — aborting");
                                                return;
                                            }
                                        }

                                        // Also check if captured WebView itself is disposed
                                        // Using try-catch because IsDisposed can throw ObjectDisposedException
                                        try
                                        {
                                            // A disposed Eto view means the panel closed; nothing
                                            // is attached.
                                            if (capturedWebView.IsDisposed) return;
                                        }
                                        catch (ObjectDisposedException)
                                        {
                                            return;
                                        }

                                        var prop = capturedControl.GetType().GetProperty("CoreWebView2", BindingFlags.Public | BindingFlags.Instance);
                                        // Wrap CoreWebView2 getter in try/catch - WPF WebView2 throws InvalidOperationException
                                        // when the browser process has crashed (TargetInvocationException with InnerException)
                                        // OR ObjectDisposedException when the WPF control is already disposed
                                        object? ccv;
                                        try
                                        {
                                            // Property reflection wraps getter exceptions in
                                            // TargetInvocationException, which is why the catches
                                            // below test InnerException.
                                            ccv = prop?.GetValue(capturedControl);
                                        }
                                        catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is InvalidOperationException)
                                        {
                                            // Browser process crashed — CoreWebView2 property throws when CoreWebView2 is null after crash
                                            lock (_lock)
                                            {
                                                // A crash marks the bridge unusable:
                                                // ExecuteScriptDirectAsync returns false while
                                                // _isBrowserCrashed is set, and only Initialize
                                                // clears that flag.
                                                _isBrowserCrashed = true;
                                                _isReady = false;
                                            }
                                            PanelLogger.LogError($"[RhinoBridge] CoreWebView2 getter threw (browser crashed) in EnsureCoreWebView2 continuation — skipping setup");
                                            return;
                                        }
                                        catch (System.Reflection.TargetInvocationException tie2) when (tie2.InnerException is ObjectDisposedException)
                                        {
                                            // WPF WebView2 control was disposed — CoreWebView2 property throws ObjectDisposedException
                                            PanelLogger.LogDebug($"[RhinoBridge] capturedControl disposed before CoreWebView2 access — aborting");
                                            return;
                                        }
                                        catch (ObjectDisposedException)
                                        {
                                            PanelLogger.LogDebug($"[RhinoBridge] capturedControl disposed (direct) before CoreWebView2 access — aborting");
                                            return;
                                        }

                                        if (ccv != null)
                                        {
                                            // This path attaches handlers but does not store the
                                            // core in _coreWebView2; storing is left to
                                            // TrySetupHostObjectAsync and InjectBridgeCodeNow.
                                            PanelLogger.LogInfo("[RhinoBridge] CoreWebView2 ready via ControlObject path — subscribing NavigationCompleted");
                                            
                                            // NavigationCompleted is attached by reflection.
                                            // CreateDelegate binds
                                            // OnCoreWebView2NavigationCompleted's object
                                            // parameters to the event's specific argument type, so
                                            // no compile-time reference to that type is needed.
                                            var navMethod = ccv.GetType().GetEvent("NavigationCompleted");
                                            if (navMethod != null)
                                            {
                                                var handlerMethod = typeof(RhinoBridge).GetMethod("OnCoreWebView2NavigationCompleted", BindingFlags.NonPublic | BindingFlags.Instance);
                                                if (handlerMethod != null && navMethod.EventHandlerType != null)
                                                {
                                                    var del = System.Delegate.CreateDelegate(navMethod.EventHandlerType, this, handlerMethod);
                                                    navMethod.AddEventHandler(ccv, del);
                                                    PanelLogger.LogInfo("[RhinoBridge] NavigationCompleted subscribed via ControlObject path");
                                                }
                                            }
                                            
                                            // Also setup WebMessageReceived on this path
                                            SetupWebMessageReceivedHandler(ccv);
                                        } 
                                        else 
                                        {
                                            // A null core after a completed task means neither
                                            // NavigationCompleted nor WebMessageReceived is
                                            // attached; DocumentLoaded and the watchdog still
                                            // cover injection.
                                            PanelLogger.LogWarn("[RhinoBridge] CoreWebView2 still null after EnsureCoreWebView2Async (ControlObject path)");
                                        }
                                    }));
                                }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion);
                            
                                // Log faults for diagnostics
                                ensureTask.ContinueWith(t => 
                                {
                                    try 
                                    {
                                        // GetBaseException unwraps the AggregateException to the
                                        // original failure so that its type can be tested.
                                        var ex = t.Exception?.GetBaseException();
                                        if (ex != null)
                                        {
                                            PanelLogger.LogError($"[RhinoBridge] EnsureCoreWebView2Async faulted: {ex.GetType().Name}: {ex.Message}");
                                            PanelLogger.LogToBridgeConnectionLog($"EnsureCoreWebView2Async faulted: {ex.GetType().Name}: {ex.Message}", "HandlerSetup", "ERROR");
                                            // IOException gets an extra hint because it is the
                                            // failure the following message links to a locked user
                                            // data folder.
                                            if (ex is IOException)
                                            {
                                                // WebView2 UserDataFolder lock — usually another Rhino process, an AV
                                                // scanner holding the file, or a stale Singleton* lockfile left after
                                                // a crash. Surface this explicitly so it isn't lost in the general
                                                // faulted message.
                                                PanelLogger.LogError("[RhinoBridge] Likely cause: WebView2 UserDataFolder locked (stale Rhino process, AV scanner, or corrupt lockfile). Close all Rhino instances, delete %APPDATA%\\McNeel\\Rhinoceros\\8.0\\EBWebView\\Singleton* if present, and retry.");
                                            }
                                        }
                                        else if (t.IsCanceled)
                                        {
                                            PanelLogger.LogWarn("[RhinoBridge] EnsureCoreWebView2Async was canceled");
                                        }
                                    } 
                                    catch { }
                                }, System.Threading.Tasks.TaskContinuationOptions.NotOnRanToCompletion);
                            
                                // Returns before the continuation has run, so true here means
                                // setup is pending, not done; a failed or stale continuation
                                // leaves no handler attached, and the later probes are skipped.
                                return true;
                            }

                            // Reached when the control matched but EnsureCoreWebView2Async was
                            // missing or did not return a Task.
                            PanelLogger.LogWarn("[RhinoBridge] EnsureCoreWebView2Async not found on ControlObject — falling through to reflection");
                        }
                        else
                        {
                             PanelLogger.LogInfo($"[RhinoBridge] ControlObject type '{controlType.FullName}' is not WPF WebView2 — falling through to reflection");
                        }
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogDebug("[RhinoBridge] ControlObject approach failed: " + ex.Message);
                }

                // Method 1: Try type reflection (Windows-specific, but safe on Mac)
                // Look for CoreWebView2 property even if not in IWebView interface (platform-specific)
                var coreWebView2Property = webViewType.GetProperty("CoreWebView2", BindingFlags.Public | BindingFlags.Instance);
                // Method 1: only a non-null value counts; a null core falls through to the next
                // probe.
                if (coreWebView2Property != null)
                {
                    try
                    {
                        var propValue = coreWebView2Property.GetValue(_webView);
                        if (propValue != null)
                        {
                            PanelLogger.LogToBridgeConnectionLog("Found CoreWebView2 via public property (Eto.Forms exposed)", "HandlerSetup", "INIT");
                            return SetupWebMessageReceivedHandler(propValue);
                        }
                    }
                    catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is System.InvalidOperationException)
                    {
                        // Browser process crashed — CoreWebView2 getter threw
                        lock (_lock) { _isBrowserCrashed = true; _isReady = false; }
                        // A crashed browser ends the whole probe with false instead of trying the
                        // remaining methods.
                        PanelLogger.LogError("[RhinoBridge] CoreWebView2 getter threw (browser crashed) — skipping handler setup");
                        return false;
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogDebug($"RhinoBridge: CoreWebView2 property access failed: {ex.Message}");
                    }
                }

                // Method 2a: Windows-specific reflection for underlying WebView2
                // This is important for WPF WebView2 which might be nested
                if (platformName.Contains("Wpf", StringComparison.OrdinalIgnoreCase) || platformName.Contains("Win", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Non-public fields are included because the wrapped WebView2 control is
                        // looked for among the view's private state.
                        var allFields = webViewType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        PanelLogger.LogDebug($"RhinoBridge: [Windows] Found {allFields.Length} fields in WebView type");

                        foreach (var field in allFields)
                        {
                            var fieldType = field.FieldType;
                            var fieldTypeName = fieldType.FullName ?? fieldType.Name;
                            
                            // Check for WebView2 by type name
                            if (fieldTypeName.Contains("WebView2", StringComparison.OrdinalIgnoreCase) || 
                                fieldTypeName.Contains("Microsoft.Web.WebView2", StringComparison.OrdinalIgnoreCase))
                            {
                                PanelLogger.LogInfo($"RhinoBridge: [Windows] Found potential WebView2 field: {field.Name} (Type: {fieldTypeName})");
                                
                                try
                                {
                                    // A field can be null before the platform has created its
                                    // control; that field is skipped.
                                    var webView2Value = field.GetValue(_webView);
                                    if (webView2Value != null)
                                    {
                                        PanelLogger.LogToBridgeConnectionLog($"Found underlying WebView2 control via field '{field.Name}'", "HandlerSetup", "INIT");
                                        
                                        // Try to get CoreWebView2 from underlying control
                                        var coreWebView2Prop = webView2Value.GetType().GetProperty("CoreWebView2", BindingFlags.Public | BindingFlags.Instance);
                                        if (coreWebView2Prop != null)
                                        {
                                            var coreWebView2Value = coreWebView2Prop.GetValue(webView2Value);
                                            if (coreWebView2Value != null)
                                            {
                                                PanelLogger.LogToBridgeConnectionLog("Found CoreWebView2 from underlying WebView2 control", "HandlerSetup", "INIT");
                                                // The first field whose control has a non-null
                                                // CoreWebView2 wins; an error on one field moves on
                                                // to the next.
                                                return SetupWebMessageReceivedHandler(coreWebView2Value);
                                            }
                                        }
                                    }
                                }
                                catch (Exception innerEx)
                                {
                                    PanelLogger.LogDebug($"RhinoBridge: Error accessing field {field.Name}: {innerEx.Message}");
                                }
                            }
                        }
                    }
                    catch (Exception winReflectEx)
                    {
                        PanelLogger.LogDebug($"RhinoBridge: Error during Windows-specific reflection search: {winReflectEx.Message}");
                    }
                }
                else
                {
                    // On Mac, Eto.Forms uses WebKit
                    // WebKit doesn't expose WebView2 APIs - rely on URL-based messaging only
                    PanelLogger.LogInfo($"RhinoBridge: [Mac] Using WebKit via Eto.Forms (URL-based messaging will be used)");
                }

                // Method 3: Try Eto.Forms NativeControl property
                var nativeControlProperty = webViewType.GetProperty("NativeControl", BindingFlags.Public | BindingFlags.Instance);
                if (nativeControlProperty != null)
                {
                    try
                    {
                        // Method 3: the same pattern through a NativeControl property, if the Eto
                        // view type has one.
                        var nativeControl = nativeControlProperty.GetValue(_webView);
                        if (nativeControl != null)
                        {
                            var coreWebView2Prop = nativeControl.GetType().GetProperty("CoreWebView2", BindingFlags.Public | BindingFlags.Instance);
                            if (coreWebView2Prop != null)
                            {
                                var coreWebView2Value = coreWebView2Prop.GetValue(nativeControl);
                                if (coreWebView2Value != null)
                                {
                                    PanelLogger.LogToBridgeConnectionLog("Found CoreWebView2 via NativeControl property", "HandlerSetup", "INIT");
                                    return SetupWebMessageReceivedHandler(coreWebView2Value);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogDebug($"RhinoBridge: NativeControl property access failed: {ex.Message}");
                    }
                }

                // Method 4: Try non-public CoreWebView2 property
                var nonPublicCoreWebView2 = webViewType.GetProperty("CoreWebView2", BindingFlags.NonPublic | BindingFlags.Instance);
                if (nonPublicCoreWebView2 != null)
                {
                    try
                    {
                        // Method 4 reads a non-public CoreWebView2 property of the same name.
                        var coreWebView2Value = nonPublicCoreWebView2.GetValue(_webView);
                        if (coreWebView2Value != null)
                        {
                            PanelLogger.LogToBridgeConnectionLog("Found CoreWebView2 via private property", "HandlerSetup", "INIT");
                            return SetupWebMessageReceivedHandler(coreWebView2Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogDebug($"RhinoBridge: Private CoreWebView2 property access failed: {ex.Message}");
                    }
                }

                PanelLogger.LogToBridgeConnectionLog("Native WebView APIs not accessible via Eto.Forms, will use cross-platform URL-based fallback", "HandlerSetup", "INIT");
                PanelLogger.LogInfo("RhinoBridge: Using cross-platform URL-based messaging (works on Windows and Mac)");
                // False tells SetupWebViewEventHandlers that only the DocumentLoading route is in
                // place.
                return false; // Will rely on URL-based fallback (cross-platform)
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn("RhinoBridge: Error setting up modern message handler: " + ex.Message);
                // Any unexpected failure in the probes is logged and treated like the absence of
                // WebView2.
                return false; // Will rely on URL-based fallback
            }
        }

        /// <summary>
        /// Handles CoreWebView2.NavigationCompleted using reflection arg extraction
        /// (args type is NavigationCompletedEventArgs from WebView2.Core.dll which may
        /// not be directly referenced — reflection avoids any compile-time dependency).
        /// On IsSuccess=true: fires the same injection path as Eto DocumentLoaded.
        /// On IsSuccess=false: logs the reason and writes an init error to the command line.
        /// </summary>
        private void OnCoreWebView2NavigationCompleted(object sender, object e)
        {
            try
            {
                // Defaults to success: if IsSuccess cannot be read, the handler continues as for a
                // completed navigation.
                bool isSuccess = true;
                try
                {
                    var prop = e?.GetType().GetProperty("IsSuccess",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (prop != null)
                        isSuccess = (bool)(prop.GetValue(e) ?? true);
                }
                catch { }

                // A failed navigation never injects; it only reports.
                if (!isSuccess)
                {
                    // Navigation failed — log reason and surface a user-friendly init error
                    string webErrorStatus = "";
                    // The status enum is read by reflection and turned into its name, such as
                    // ConnectionRefused.
                    try
                    {
                        var prop = e?.GetType().GetProperty("WebErrorStatus",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        webErrorStatus = prop?.GetValue(e)?.ToString() ?? "";
                    }
                    catch { }

                    PanelLogger.LogWarn($"[RhinoBridge] NavigationCompleted: navigation FAILED (WebErrorStatus={webErrorStatus}) — skipping bridge injection");

                    // Use the configured URL in the message
                    try
                    {
                        var failUrl = Normero.Core.Infrastructure.Services.UIServerManager.Instance.AppUrl;
                        // Message choice: in remote mode, ConnectionRefused, ConnectionAborted or
                        // ConnectionReset give the connection text and any other status the
                        // generic one. In local mode, ConnectionRefused gives the dev-server
                        // instructions, Aborted or Reset give the restart text, and anything else
                        // gives the generic dev text. Example: local mode with ConnectionReset
                        // prints the 'was reset' text.
                        string msg = Normero.Core.Infrastructure.Services.UIServerManager.Instance.IsRemoteMode
                            ? ((webErrorStatus == "ConnectionRefused" || webErrorStatus == "ConnectionAborted" || webErrorStatus == "ConnectionReset")
                                ? $"Cannot connect to Normero UI.\n\nURL: {failUrl}\n\nCheck your internet connection and try reopening the panel."
                                : $"Failed to load Normero UI ({webErrorStatus}).\n\nURL: {failUrl}\n\nTry closing and reopening the panel.")
                            : (webErrorStatus == "ConnectionRefused"
                                ? $"DEV: Cannot connect to {failUrl}\n\nThe Next.js dev server is not running.\n\nFix:\n  1. Open a terminal in the ui/ folder\n  2. Run: npm run dev\n  3. Close and reopen this panel"
                                : (webErrorStatus == "ConnectionAborted" || webErrorStatus == "ConnectionReset"
                                    ? $"DEV: Connection to {failUrl} was reset.\n\nThe dev server may have restarted.\nClose and reopen this panel."
                                    : $"DEV: Navigation failed ({webErrorStatus})\n" +
                                      $"URL: {failUrl}\n\n" +
                                      $"Make sure 'npm run dev' is running in the ui/ folder."));
                        // Written to the Rhino command line so the user sees it even when the
                        // panel shows nothing.
                        Rhino.RhinoApp.WriteLine($"[Bridge] Init error: {msg}");
                    }
                    catch { }
                    return;
                }

                // Navigation succeeded — check URL before injecting
                string navUrl = "";
                // Read defensively because the view may already be disposed when the event arrives
                // late.
                try { navUrl = _webView?.Url?.ToString() ?? ""; } catch { }

                // Only URLs that start with the localhost http prefix continue. Other addresses,
                // including a remote AppUrl, are left to DocumentLoaded, the watchdog or the
                // persistent script.
                if (!navUrl.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase))
                {
                    PanelLogger.LogDebug($"[RhinoBridge] NavigationCompleted: non-localhost URL '{navUrl}' — skipping");
                    return;
                }

                // Reset injection guards immediately.
                // NavigationCompleted is definitive: the page HTML is now loaded and the
                // JavaScript context is new. Clearing _bridgeCodeInjected here ensures
                // InjectBridgeCodeNow() gets a pass even if the watchdog or an earlier
                // DocumentLoaded injection already marked us ready.
                lock (_lock)
                {
                    // Clearing _isCurrentlyInjecting as well means InjectBridgeCodeNow runs even
                    // if another attempt is still inside its guarded section.
                    _bridgeCodeInjected = false;
                    _isCurrentlyInjecting = false;
                }

                PanelLogger.LogToBridgeConnectionLog($"NavigationCompleted for '{navUrl}' — injecting bridge (Eto DocumentLoaded fallback path)", "NavigationCompleted", "INIT");
                PanelLogger.LogInfo("[RhinoBridge] NavigationCompleted fired — injecting bridge code (Eto DocumentLoaded was not reliable on this machine)");

                // Inject directly — InjectBridgeCodeNow() owns all guard logic
                // (isCurrentlyInjecting, bridgeCodeInjected).
                InjectBridgeCodeNow();
            }
            catch (Exception ex)
            {
                // Errors are logged only; the DocumentLoaded path and the watchdog remain as other
                // routes to readiness.
                PanelLogger.LogError($"[RhinoBridge] OnCoreWebView2NavigationCompleted error: {ex.Message}");
            }
        }

        /// <summary>
        /// Inject the bridge JavaScript directly via CoreWebView2.ExecuteScriptAsync.
        /// Called from OnCoreWebView2NavigationCompleted when Eto DocumentLoaded doesn't fire.
        /// </summary>
        private void InjectBridgeCodeNow()
        {
            // Capture lifecycle generation for staleness checks in async continuations.
            // If the panel is disposed and recreated while we're running, these values
            // will change and the continuations will abort before touching stale WebView.
            int injectGen;
            CancellationToken injectCt;
            // The generation and token are read under the lifecycle lock so they belong to the
            // same Initialize; the queued injection task checks them before each step.
            lock (_lifecycleLock)
            {
                injectGen = _lifecycleGeneration;
                injectCt = _lifecycleCts?.Token ?? CancellationToken.None;
            }

            // Same re-entry guard as DocumentLoaded; a bridge already marked injected is left
            // alone.
            lock (_lock)
            {
                if (_isCurrentlyInjecting)
                {
                    return;
                }
                if (_bridgeCodeInjected)
                {
                    return;
                }
                _isCurrentlyInjecting = true;
            }

            try
            {
                // The finally still clears _isCurrentlyInjecting on this return.
                if (_webView == null || _webView.IsDisposed)
                {
                    PanelLogger.LogWarn("[RhinoBridge] InjectBridgeCodeNow: WebView null/disposed, skipping");
                    return;
                }

                // Also store _coreWebView2 if not already stored.
                // Wrap in try/catch: CoreWebView2 getter throws when browser process crashed,
                // and Mac WebKit path (Eto.Forms) never has CoreWebView2.
                if (_coreWebView2 == null && _webView.ControlObject != null)
                {
                    try
                    {
                        var ctrlObj = _webView.ControlObject;
                        // The 'as' cast yields null when the control has no CoreWebView2 or a
                        // different type, and the core then stays unset.
                        var ccv = ctrlObj.GetType().GetProperty("CoreWebView2", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(ctrlObj) as Microsoft.Web.WebView2.Core.CoreWebView2;
                        if (ccv != null)
                        {
                            // Stored under _lock because the send and crash paths read and clear
                            // it there.
                            lock (_lock) { _coreWebView2 = ccv; }
                            PanelLogger.LogDebug("[RhinoBridge] InjectBridgeCodeNow: _coreWebView2 extracted from ControlObject");
                        }
                    }
                    catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is InvalidOperationException)
                    {
                        // A crash aborts injection; the crash flag keeps later scripts from being
                        // attempted.
                        lock (_lock) { _isBrowserCrashed = true; _isReady = false; }
                        PanelLogger.LogError($"[RhinoBridge] InjectBridgeCodeNow: CoreWebView2 getter threw (browser crashed) — aborting injection");
                        return;
                    }
                    catch (System.Reflection.TargetInvocationException tie2) when (tie2.InnerException is ObjectDisposedException)
                    {
                        // ControlObject was disposed (NavigationCompleted can fire late,
                        // after the panel control has been disposed). Abort injection — nothing to do.
                        PanelLogger.LogDebug($"[RhinoBridge] InjectBridgeCodeNow: ControlObject disposed before CoreWebView2 access — aborting injection");
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        PanelLogger.LogDebug($"[RhinoBridge] InjectBridgeCodeNow: ControlObject disposed (direct) — aborting injection");
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Other failures only mean that no core is stored; injection continues
                        // through the Eto script path.
                        PanelLogger.LogDebug($"[RhinoBridge] InjectBridgeCodeNow: could not extract CoreWebView2: {ex.Message}");
                    }
                }

                // If persistent script is registered, bridge is already live on this page —
                // no JS injection needed. Just mark ready and process pending responses.
                if (_persistentScriptRegistered)
                {
                    // Same shortcut as on the DocumentLoaded path: the page already holds the
                    // script, so readiness is set without running anything.
                    lock (_lock)
                    {
                        _bridgeCodeInjected = true;
                        _isReady = true;
                        _lastReadyTime = DateTime.Now;
                    }
                    _stateManager?.MarkWebViewReady();
                    DrainDeferredInboundMessages();
                    _ = Task.Run(() => ProcessPendingResponsesAsync());
                    PanelLogger.LogInfo("[RhinoBridge] InjectBridgeCodeNow: persistent script registered — marking ready");
                    return;
                }

                // Built before the lock so the string work happens outside it.
                var bridgeCode = GetJavaScriptBridgeCode();

                // Ready is set before the script runs, so sends and ExecuteScript accept traffic
                // at once; queued responses are held back by the 350 ms pause in the task that
                // follows.
                lock (_lock)
                {
                    _bridgeCodeInjected = true;
                    _isReady = true;
                    _lastReadyTime = DateTime.Now;
                    _lastInjectionTime = DateTime.Now;
                    // Called inside _lock because UpdateConnectionState takes no lock itself.
                    UpdateConnectionState(ConnectionState.Ready, "Bridge injected via InjectBridgeCodeNow");
                }

                // Called outside _lock, so the state manager's reaction does not run while this
                // bridge holds its lock.
                _stateManager?.MarkWebViewReady();
                PanelLogger.LogToBridgeConnectionLog("InjectBridgeCodeNow: bridge marked ready (IsReady=true), injecting JS", "StateChange", "READY");
                PanelLogger.LogInfo($"[RhinoBridge] InjectBridgeCodeNow: queuing bridge JS injection (code length={bridgeCode.Length})");

                // Inject asynchronously to avoid blocking UI thread
                _ = Task.Run(async () =>
                {
                    // Abort if the panel was replaced while we were scheduling
                    if (!IsCurrentGeneration(injectGen) || injectCt.IsCancellationRequested)
                        return;

                    try
                    {
                        // ExecuteScriptDirectAsync is used instead of the public ExecuteScript, so
                        // the injection is not placed behind other queued scripts.
                        await ExecuteScriptDirectAsync(bridgeCode);
                        PanelLogger.LogInfo("[RhinoBridge] InjectBridgeCodeNow: bridge injected successfully via queue");
                    }
                    catch (Exception ex)
                    {
                        // A failed injection is only logged; _isReady and _bridgeCodeInjected stay
                        // true and are not reset here.
                        PanelLogger.LogWarn($"[RhinoBridge] InjectBridgeCodeNow: bridge JS injection threw {ex.GetType().Name}: {ex.Message} — ready state already set, continuing");
                    }

                    // Abort before draining the queue if the panel was replaced during injection
                    if (!IsCurrentGeneration(injectGen) || injectCt.IsCancellationRequested)
                        return;

                    // The pause honours the lifecycle token, so a replaced panel ends the task
                    // here.
                    try
                    {
                        // This 350 ms pause, like the one on the DocumentLoaded path, gives the
                        // injected script time to define window.__mironoBridge__ before queued
                        // responses are drained against it.
                        await Task.Delay(350, injectCt);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled delay means a newer Initialize started; the drains are
                        // skipped.
                        return;
                    }

                    // The token was checked by the delay; the generation is checked once more
                    // before the queues are touched.
                    if (!IsCurrentGeneration(injectGen))
                        return;

                    // Deferred requests are scheduled before queued responses are retried.
                    DrainDeferredInboundMessages();
                    await ProcessPendingResponsesAsync();
                });

                // Also attempt Host Object setup (same as DocumentLoaded path)
                _ = TrySetupHostObjectAsync(injectGen, injectCt);
            }
            catch (Exception ex)
            {
                // Any failure before the async task is logged; the finally still releases the
                // injection guard.
                PanelLogger.LogError($"[RhinoBridge] InjectBridgeCodeNow: unexpected error: {ex.Message}");
            }
            finally
            {
                lock (_lock)
                {
                    // Released as soon as the injection is queued, not when the script finishes.
                    _isCurrentlyInjecting = false;
                }
            }
        }

        /// <summary>
        /// Fallback injection triggered by watchdog after navigation.
        /// Called 5 seconds after navigation — if bridge still not ready,
        /// forces injection directly.
        /// No-op if bridge is already ready (DocumentLoaded or NavigationCompleted fired).
        /// </summary>
        private void ForceInjectBridgeFallback()
        {
            // Runs on the UI thread, from the watchdog in LoadLoadingPageAndNavigateWhenReady.
            bool alreadyReady;
            lock (_lock) { alreadyReady = _isReady; }

            // Readiness from any path makes this a no-op; otherwise InjectBridgeCodeNow applies
            // its own guards.
            if (alreadyReady)
            {
                PanelLogger.LogDebug("[RhinoBridge] ForceInjectBridgeFallback: bridge already ready, no action needed");
                return;
            }

            PanelLogger.LogWarn("[RhinoBridge] ForceInjectBridgeFallback: bridge NOT ready after watchdog delay — forcing injection");
            PanelLogger.LogToBridgeConnectionLog("Watchdog triggered ForceInjectBridgeFallback — Eto DocumentLoaded never fired", "Watchdog", "WARN");

            // Goes through the same guards as NavigationCompleted, so a concurrent injection
            // attempt makes this call return early.
            InjectBridgeCodeNow();
        }

        /// <summary>Handles inbound messages that were deferred while the bridge was not ready.</summary>
        private void DrainDeferredInboundMessages()
        {
            // Copy and clear happen under the inbound lock; handling starts outside it, each
            // message in its own task.
            List<BridgeMessage> deferred;
            lock (_pendingInboundLock)
            {
                deferred = new List<BridgeMessage>(_pendingInboundMessages);
                _pendingInboundMessages.Clear();
            }
            // The returned tasks are discarded because ScheduleMessageHandlingAsync completes
            // immediately and logs its own failures.
            foreach (var msg in deferred)
                _ = ScheduleMessageHandlingAsync(msg);
        }

        /// <summary>
        /// Attaches OnWebMessageReceived to a core object found by reflection. The result is true
        /// whenever the object exposes a WebMessageReceived event, and _activeMessageHandler is
        /// then set; VerifyConnection only logs that value.
        /// </summary>
        private bool SetupWebMessageReceivedHandler(object coreWebView2)
        {
            try
            {
                PanelLogger.LogInfo("RhinoBridge: CoreWebView2 detected, setting up WebMessageReceived handler");
                var webMessageReceivedEvent = coreWebView2.GetType().GetEvent("WebMessageReceived");
                Type? eventArgsType = null;
                if (webMessageReceivedEvent != null)
                {
                    // Despite its name, eventArgsType holds the event's delegate type, which
                    // CreateDelegate needs in order to bind OnWebMessageReceived's (object,
                    // object) signature.
                    eventArgsType = webMessageReceivedEvent.EventHandlerType;
                    var methodInfo = typeof(RhinoBridge).GetMethod("OnWebMessageReceived", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (methodInfo != null && eventArgsType != null)
                    {
                        var handler = Delegate.CreateDelegate(eventArgsType, this, methodInfo);
                        if (handler != null)
                        {
                            // From here on, messages the page posts through WebView2 reach
                            // OnWebMessageReceived on the thread that raises the event.
                            webMessageReceivedEvent.AddEventHandler(coreWebView2, handler);
                        }
                    }
                }
                if (eventArgsType != null)
                {
                    // Holds the name of the handler registered most recently. The synchronous
                    // probes set it before SetupUrlBasedMessageHandler overwrites it with
                    // DocumentLoading, while the EnsureCoreWebView2Async continuation can set it
                    // afterwards.
                    _activeMessageHandler = "WebMessageReceived";
                    PanelLogger.LogToBridgeConnectionLog("WebView2 postMessage handler registered successfully", "HandlerSetup", "INIT");
                    PanelLogger.LogInfo("═══════════════════════════════════════════════════════════");
                    PanelLogger.LogInfo("RhinoBridge: WebMessageReceived handler registered successfully");
                    PanelLogger.LogInfo("RhinoBridge: Handler method: OnWebMessageReceived");
                    PanelLogger.LogInfo($"RhinoBridge: Handler type: {eventArgsType.FullName}");
                    PanelLogger.LogInfo($"RhinoBridge: CoreWebView2 type: {coreWebView2.GetType().FullName}");
                    PanelLogger.LogInfo("═══════════════════════════════════════════════════════════");
                    return true;
                }
            }
            catch (Exception coreEx)
            {
                // Failure here only costs the WebView2 route; DocumentLoading still carries
                // requests.
                PanelLogger.LogWarn("RhinoBridge: Could not set up CoreWebView2 handler: " + coreEx.Message);
            }
            return false;
        }

        /// <summary>
        /// Hooks Eto's DocumentLoading by reflection. OnDocumentLoading then sees every navigation,
        /// including the script's marker-address navigations that carry requests.
        /// </summary>
        private void SetupUrlBasedMessageHandler()
        {
            if (_webView == null)
            {
                return;
            }

            try
            {
                var webViewType = _webView.GetType();

                // Use DocumentLoading navigation interception (RECOMMENDED by Rhino 8+ docs)
                var documentLoadingEvent = webViewType.GetEvent("DocumentLoading");
                // A missing event falls through to the error log that follows, and bridge requests
                // then have no route in.
                if (documentLoadingEvent != null)
                {
                    var eventArgsType = documentLoadingEvent.EventHandlerType;
                    var methodInfo = typeof(RhinoBridge).GetMethod("OnDocumentLoading", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (methodInfo != null && eventArgsType != null)
                    {
                        // CreateDelegate binds OnDocumentLoading's EventArgs parameter to the
                        // event's more specific argument type.
                        var handler = Delegate.CreateDelegate(eventArgsType, this, methodInfo);
                        if (handler != null)
                        {
                            // Set _activeMessageHandler BEFORE AddEventHandler to prevent race condition
                            _activeMessageHandler = "DocumentLoading";
                            // After this, every navigation of the view, including the script's
                            // message navigations, calls OnDocumentLoading.
                            documentLoadingEvent.AddEventHandler(_webView, handler);
                            PanelLogger.LogToBridgeConnectionLog("URL-based message handler (DocumentLoading event) registered successfully - BEST PRACTICE", "HandlerSetup", "INIT");
                            PanelLogger.LogInfo("RhinoBridge: URL-based message handler (DocumentLoading event) registered successfully - BEST PRACTICE per Rhino 8+ guidelines");
                            // Success returns before the diagnostic listing of available events.
                            return;
                        }
                    }
                }

                // URL-based message handling depends on DocumentLoading event
                var availableEvents = webViewType.GetEvents(BindingFlags.Public | BindingFlags.Instance);
                // Without DocumentLoading the injected script has no way to deliver requests, so
                // the available event names are logged for diagnosis.
                PanelLogger.LogToBridgeConnectionLog($"ERROR: DocumentLoading event not available - bridge communication will not work", "HandlerSetup", "ERROR");
                PanelLogger.LogToBridgeConnectionLog($"Available events: {string.Join(", ", availableEvents.Select(e => e.Name))}", "HandlerSetup", "DIAGNOSTIC");
                PanelLogger.LogError($"RhinoBridge: ERROR - DocumentLoading event not available. Bridge communication will not work.");
                PanelLogger.LogError($"RhinoBridge: Available events: {string.Join(", ", availableEvents.Select(e => e.Name))}");
                PanelLogger.LogError($"RhinoBridge: This may indicate an issue with Eto.Forms WebView implementation.");
            }
            catch (Exception ex)
            {
                // Setup errors are logged with the stack trace; the view still loads, but no
                // requests can arrive by URL.
                PanelLogger.LogError("RhinoBridge: Error setting up URL-based message handler: " + ex.Message);
                if (ex.StackTrace != null)
                {
                    PanelLogger.LogError("RhinoBridge: Stack trace: " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Attempts to setup WebView2 Host Object for direct JavaScript-to-C# communication.
        /// This is the most reliable transport method, bypassing all URL/navigation blocking.
        /// Returns false if Host Objects are not available (falls back to URL-based transport).
        /// </summary>
        /// <param name="gen">Lifecycle generation captured at call time — stale calls abort immediately.</param>
        /// <param name="ct">Cancellation token — fired by Initialize() or ClearWebViewAfterPanelDisposed().</param>
        private async Task<bool> TrySetupHostObjectAsync(int gen, System.Threading.CancellationToken ct)
        {
            // Both a view and a router are required: the host object wraps the router, so without
            // one nothing is registered.
            if (_webView == null || _typedRouter == null)
            {
                PanelLogger.LogWarn("[RhinoBridge] Cannot setup host object: WebView or router is null");
                return false;
            }

            // Returns true without doing anything once registered.
            if (_hostObjectRegistered)
            {
                PanelLogger.LogDebug("[RhinoBridge] Host object already registered");
                return true;
            }

            // A stale call gives up before any reflection or waiting.
            if (!IsCurrentGeneration(gen) || ct.IsCancellationRequested)
            {
                PanelLogger.LogDebug("[RhinoBridge] TrySetupHostObjectAsync: lifecycle stale before start — aborting");
                return false;
            }

            try
            {
                // Everything from here on is inside one try, so any unexpected exception ends with
                // false and the legacy transports.
                PanelLogger.LogInfo("[RhinoBridge] Attempting to setup WebView2 Host Object...");
                DiagnosticsLog.Write("BRIDGE", "Host object setup starting (probing CoreWebView2 via reflection)");

                // Try to get native WebView2 control
                // First try ControlObject property (Eto.Forms standard)
                object? wpfWebView2 = null;
                
                try
                {
                    // ControlObject is read through reflection; a failure just moves on to
                    // Handler.Control.
                    var controlObjectProp = _webView.GetType().GetProperty("ControlObject", BindingFlags.Public | BindingFlags.Instance);
                    if (controlObjectProp != null)
                    {
                        wpfWebView2 = controlObjectProp.GetValue(_webView);
                        if (wpfWebView2 != null)
                        {
                            PanelLogger.LogInfo($"[RhinoBridge] Found native control via ControlObject: {wpfWebView2.GetType().FullName}");
                        }
                    }
                }
                catch (Exception controlEx)
                {
                    PanelLogger.LogDebug("[RhinoBridge] ControlObject approach failed: " + controlEx.Message);
                }
                
                // Second source for the native control when ControlObject yields nothing.
                if (wpfWebView2 == null)
                {
                    // Fallback: try Handler.Control
                    var handler = _webView.Handler;
                    if (handler != null)
                    {
                        // Handler.Control may be non-public, so both binding flags are searched.
                        var controlProp = handler.GetType().GetProperty("Control", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (controlProp != null)
                        {
                            wpfWebView2 = controlProp.GetValue(handler);
                            if (wpfWebView2 != null)
                            {
                                PanelLogger.LogInfo($"[RhinoBridge] Found native control via Handler.Control: {wpfWebView2.GetType().FullName}");
                            }
                        }
                    }
                }
                
                // With no native control found, the public property list is logged and the method
                // returns false.
                if (wpfWebView2 == null)
                {
                    // Debug: Log available properties
                    PanelLogger.LogWarn("[RhinoBridge] Could not find native WebView2 control via standard approaches");
                    PanelLogger.LogInfo("[RhinoBridge] Available properties on WebView:");
                    foreach (var prop in _webView.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        PanelLogger.LogDebug($"[RhinoBridge]   - {prop.Name}: {prop.PropertyType.Name}");
                    }
                    return false;
                }

                // Get CoreWebView2
                var coreWebView2Property = wpfWebView2.GetType().GetProperty("CoreWebView2", BindingFlags.Public | BindingFlags.Instance);
                // A native control without a CoreWebView2 property is not WebView2; its properties
                // are listed for diagnosis.
                if (coreWebView2Property == null)
                {
                    PanelLogger.LogWarn($"[RhinoBridge] CoreWebView2 property not found on {wpfWebView2.GetType().FullName}");
                    PanelLogger.LogInfo("[RhinoBridge] Available properties on native control:");
                    foreach (var prop in wpfWebView2.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        PanelLogger.LogDebug($"[RhinoBridge]   - {prop.Name}: {prop.PropertyType.Name}");
                    }
                    return false;
                }

                // Use async ControlObject pattern to properly initialize CoreWebView2
                // The CoreWebView2 property may be null briefly, so we await initialization
                try
                {
                    // EnsureCoreWebView2Async is looked up by name on the control's runtime type,
                    // as in SetupModernMessageHandler.
                    var controlType = wpfWebView2.GetType();
                    
                    // Find EnsureCoreWebView2Async method
                    var ensureMethods = controlType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Where(m => m.Name == "EnsureCoreWebView2Async")
                        .ToArray();
                    
                    // Without the method, the code goes straight to reading the property, which
                    // may still return a core.
                    if (ensureMethods.Length > 0)
                    {
                        // The zero-parameter overload is preferred; otherwise the first overload
                        // gets null for each parameter, as in SetupModernMessageHandler.
                        var ensureMethod = ensureMethods.FirstOrDefault(m => m.GetParameters().Length == 0) ?? ensureMethods[0];
                        PanelLogger.LogInfo($"[RhinoBridge] Found EnsureCoreWebView2Async with {ensureMethod.GetParameters().Length} parameters");
                        
                        var paramCount = ensureMethod.GetParameters().Length;
                        object?[]? invokeArgs = paramCount > 0 ? new object?[paramCount] : null;

                        PanelLogger.LogInfo("[RhinoBridge] Calling EnsureCoreWebView2Async()...");
                        DiagnosticsLog.Write("BRIDGE", "EnsureCoreWebView2Async calling (UI thread may block here up to 10s)");
                        // Starting EnsureCoreWebView2Async returns a task; non-Task results skip
                        // the wait.
                        var ensureTask = ensureMethod.Invoke(wpfWebView2, invokeArgs) as Task;
                        if (ensureTask != null)
                        {
                            // Wait with timeout — use same ct so timeout respects cancellation
                            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10), ct);
                            // Waits up to 10 seconds. ConfigureAwait(false) means the code after
                            // this await may continue on a pool thread rather than the UI thread
                            // it started on.
                            var completedTask = await Task.WhenAny(ensureTask, timeoutTask).ConfigureAwait(false);

                            // A timeout, or a cancelled token, which completes the delay task as
                            // cancelled, is only logged here; the generation check that follows
                            // returns false for the cancelled case, while a plain timeout goes on
                            // to read CoreWebView2.
                            if (completedTask == timeoutTask)
                            {
                                PanelLogger.LogWarn("[RhinoBridge] Timeout waiting for EnsureCoreWebView2Async");
                                DiagnosticsLog.OperationTimeout("EnsureCoreWebView2Async", 10000);
                            }
                            else
                            {
                                // Awaiting the finished task rethrows its exception, which the
                                // catch below logs before the core is read anyway.
                                await ensureTask.ConfigureAwait(false);
                                PanelLogger.LogInfo("[RhinoBridge] EnsureCoreWebView2Async completed");
                                DiagnosticsLog.Write("BRIDGE", "EnsureCoreWebView2Async completed OK");
                            }

                            // Abort if lifecycle changed during the await
                            if (!IsCurrentGeneration(gen) || ct.IsCancellationRequested)
                            {
                                PanelLogger.LogDebug("[RhinoBridge] TrySetupHostObjectAsync: lifecycle stale after EnsureCoreWebView2Async — aborting");
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // Diagnostic listing of up to 10 methods whose names contain Core or
                        // Ensure.
                        PanelLogger.LogDebug("[RhinoBridge] EnsureCoreWebView2Async method not found. Available methods:");
                        foreach (var m in controlType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                            .Where(m => m.Name.Contains("Core") || m.Name.Contains("Ensure"))
                            .Take(10))
                        {
                            PanelLogger.LogDebug($"[RhinoBridge]   - {m.Name}({string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name))})");
                        }
                    }
                }
                catch (Exception ensureEx)
                {
                    // Failure here is not fatal; the property read below decides whether a core
                    // exists.
                    PanelLogger.LogWarn($"[RhinoBridge] EnsureCoreWebView2Async failed: {ensureEx.Message}");
                    if (ensureEx.InnerException != null)
                    {
                        PanelLogger.LogWarn($"[RhinoBridge] Inner: {ensureEx.InnerException.Message}");
                    }
                }

                // Now try to get CoreWebView2 (should be initialized after EnsureCoreWebView2Async)
                // Wrap in try/catch — WPF WebView2 getter throws InvalidOperationException when
                // the browser process crashed (TargetInvocationException with InnerException)
                // OR ObjectDisposedException when the WPF control is already disposed
                try
                {
                    // The core is stored in the shared field at once, so from this point the send
                    // and script paths use WebView2.
                    _coreWebView2 = coreWebView2Property.GetValue(wpfWebView2) as Microsoft.Web.WebView2.Core.CoreWebView2;
                }
                catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is InvalidOperationException)
                {
                    // Same crash handling as the other getter sites: flag the crash, drop
                    // readiness, and stop.
                    lock (_lock) { _isBrowserCrashed = true; _isReady = false; }
                    PanelLogger.LogError($"[RhinoBridge] CoreWebView2 getter threw (browser crashed) in SetupHostObject — aborting host object setup");
                    return false;
                }
                catch (System.Reflection.TargetInvocationException tie2) when (tie2.InnerException is ObjectDisposedException)
                {
                    // WPF WebView2 control was disposed — don't attempt to use it
                    PanelLogger.LogDebug($"[RhinoBridge] wpfWebView2 disposed before CoreWebView2 access — aborting");
                    return false;
                }
                catch (ObjectDisposedException)
                {
                    PanelLogger.LogDebug($"[RhinoBridge] wpfWebView2 disposed (direct) before CoreWebView2 access — aborting");
                    return false;
                }

                // A null core after EnsureCoreWebView2Async leads to a second wait on the
                // initialization event, again bounded by 10 seconds and the lifecycle token.
                if (_coreWebView2 == null)
                {
                    // This shouldn't happen after EnsureCoreWebView2Async, but just in case
                    PanelLogger.LogInfo("[RhinoBridge] CoreWebView2 not yet initialized, waiting for initialization...");

                    // Wait for CoreWebView2 initialization with timeout
                    var initTask = WaitForCoreWebView2ReadyAsync(wpfWebView2);
                    // The same token as the first wait, so a newer panel also ends this wait.
                    var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10), ct);
                    
                    var completedTask = await Task.WhenAny(initTask, timeoutTask);
                    // A timeout here returns false, unlike the first wait, which carried on.
                    if (completedTask == timeoutTask)
                    {
                        PanelLogger.LogWarn("[RhinoBridge] Timeout waiting for CoreWebView2 initialization");
                        DiagnosticsLog.OperationTimeout("CoreWebView2 initialization", 10000);
                        return false;
                    }

                    // Abort if lifecycle changed during the 10s init wait
                    if (!IsCurrentGeneration(gen) || ct.IsCancellationRequested)
                    {
                        PanelLogger.LogDebug("[RhinoBridge] TrySetupHostObjectAsync: lifecycle stale after CoreWebView2InitializationCompleted — aborting");
                        return false;
                    }

                    try
                    {
                        // Read again after the wait, with the same exception handling as the first
                        // read.
                        _coreWebView2 = coreWebView2Property.GetValue(wpfWebView2) as Microsoft.Web.WebView2.Core.CoreWebView2;
                    }
                    catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is InvalidOperationException)
                    {
                        lock (_lock) { _isBrowserCrashed = true; _isReady = false; }
                        PanelLogger.LogError($"[RhinoBridge] CoreWebView2 getter threw (browser crashed) after wait — aborting");
                        return false;
                    }
                    catch (System.Reflection.TargetInvocationException tie2) when (tie2.InnerException is ObjectDisposedException)
                    {
                        // WPF WebView2 control was disposed while waiting for CoreWebView2
                        PanelLogger.LogDebug($"[RhinoBridge] wpfWebView2 disposed after CoreWebView2 init wait — aborting");
                        return false;
                    }
                    catch (ObjectDisposedException)
                    {
                        PanelLogger.LogDebug($"[RhinoBridge] wpfWebView2 disposed (direct) after CoreWebView2 init wait — aborting");
                        return false;
                    }
                    
                    // Still null after both waits: host objects are not available and the legacy
                    // transports stay in use.
                    if (_coreWebView2 == null)
                    {
                        PanelLogger.LogWarn("[RhinoBridge] CoreWebView2 still null after waiting");
                        return false;
                    }
                }

                // From here the method works on the typed core directly, without reflection.
                PanelLogger.LogInfo($"[RhinoBridge] CoreWebView2 obtained: {_coreWebView2.GetType().FullName}");

                // Enable AreHostObjectsAllowed
                try
                {
                    // Host objects must be allowed in the core's settings before the page can use
                    // what AddHostObjectToScript registers; a failure is only logged and
                    // registration is still tried.
                    _coreWebView2.Settings.AreHostObjectsAllowed = true;
                    PanelLogger.LogInfo("[RhinoBridge] AreHostObjectsAllowed set to true");
                }
                catch (Exception settingsEx)
                {
                    PanelLogger.LogWarn($"[RhinoBridge] Could not set AreHostObjectsAllowed: {settingsEx.Message}");
                }

                // Register ProcessFailed so a crash flips IsCrashed flag rather than throwing on next access
                try
                {
                    // After a crash, IsReady turns false so sends are queued, _coreWebView2 is
                    // cleared so nothing posts to the dead core, and _bridgeCodeInjected is
                    // cleared so a later navigation can inject again.
                    _coreWebView2.ProcessFailed += (s, args) =>
                    {
                        lock (_lock)
                        {
                            _isBrowserCrashed = true;
                            _isReady = false;
                            _bridgeCodeInjected = false;
                            _coreWebView2 = null;
                        }
                        PanelLogger.LogError($"[RhinoBridge] WebView2 browser process failed (kind={args.ProcessFailedKind}). Bridge is no longer valid.");
                    };
                    PanelLogger.LogInfo("[RhinoBridge] ProcessFailed handler registered — browser crash will be detected gracefully");
                }
                catch (Exception pfEx)
                {
                    PanelLogger.LogWarn($"[RhinoBridge] Could not register ProcessFailed handler: {pfEx.Message}");
                }

                // Handle NewWindowRequested — open popup requests in system browser instead of new Rhino window
                try
                {
                    // Handled is set first, so WebView2 opens no window of its own whatever
                    // happens next.
                    _coreWebView2.NewWindowRequested += (s, args) =>
                    {
                        args.Handled = true;
                        var url = args.Uri;
                        if (!string.IsNullOrEmpty(url))
                        {
                            PanelLogger.LogInfo($"[RhinoBridge] NewWindowRequested: opening in system browser: {url}");
                            // Only hand web and mail links to the shell; never local files or other schemes
                            if (!Uri.TryCreate(url, UriKind.Absolute, out var popupUri) ||
                                (popupUri.Scheme != Uri.UriSchemeHttp && popupUri.Scheme != Uri.UriSchemeHttps && popupUri.Scheme != Uri.UriSchemeMailto))
                            {
                                // Example: an https or mailto link is passed to the shell; a
                                // relative URL fails TryCreate and a file URL fails the scheme
                                // test, and both end here.
                                PanelLogger.LogWarn("[RhinoBridge] NewWindowRequested: unsupported URL scheme, not opened");
                                return;
                            }
                            try
                            {
                                // UseShellExecute hands the absolute URI to the system's default
                                // handler for its scheme.
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = popupUri.AbsoluteUri,
                                    UseShellExecute = true
                                });
                            }
                            catch (Exception browserEx)
                            {
                                // A launch failure is only logged; the popup stays suppressed.
                                PanelLogger.LogWarn($"[RhinoBridge] Failed to open browser: {browserEx.Message}");
                            }
                        }
                    };
                    PanelLogger.LogInfo("[RhinoBridge] NewWindowRequested handler registered (popups → system browser)");
                }
                catch (Exception nwEx)
                {
                    PanelLogger.LogWarn($"[RhinoBridge] Could not set up NewWindowRequested handler: {nwEx.Message}");
                }

                // Create and register host object
                _hostObject = new MironoHostObject(_typedRouter);
                // MironoHostObject is built from the current router, so SetTypedRouter must have
                // run before this point.
                DiagnosticsLog.Write("BRIDGE", "AddHostObjectToScript calling");
                
                try
                {
                    // Registered under the name mirono, so page script reaches it through
                    // chrome.webview.hostObjects, as the log line below shows.
                    _coreWebView2.AddHostObjectToScript("mirono", _hostObject);
                    _hostObjectRegistered = true;
                    PanelLogger.LogInfo("[RhinoBridge] AddHostObjectToScript succeeded for 'mirono'");
                    DiagnosticsLog.Write("BRIDGE", "AddHostObjectToScript succeeded");
                }
                catch (Exception addEx)
                {
                    PanelLogger.LogError($"[RhinoBridge] AddHostObjectToScript FAILED: {addEx.Message}");
                    PanelLogger.LogError($"[RhinoBridge] Exception type: {addEx.GetType().FullName}");
                    if (addEx.InnerException != null)
                    {
                        PanelLogger.LogError($"[RhinoBridge] Inner exception: {addEx.InnerException.Message}");
                    }
                    // Rethrown to the outer catch, which returns false; the stored core and its
                    // ProcessFailed and NewWindowRequested handlers stay attached.
                    throw;
                }

                // Inject bridge JS as a document-created script — persists across SPA navigation
                try
                {
                    // Looked up by reflection so a core without the method takes the else branch
                    // instead of failing to bind.
                    var addScriptMethod = _coreWebView2.GetType().GetMethod(
                        "AddScriptToExecuteOnDocumentCreatedAsync", new[] { typeof(string) });
                    if (addScriptMethod != null)
                    {
                        DiagnosticsLog.Write("BRIDGE", "AddScriptToExecuteOnDocumentCreatedAsync: method found — registering persistent bridge script");
                        var bridgeCode = GetJavaScriptBridgeCode();
                        // This is the same script used for manual injection; its __isReal check
                        // keeps a second run in the same document from replacing the bridge.
                        var task = addScriptMethod.Invoke(_coreWebView2, new object[] { bridgeCode }) as Task;
                        // Awaited so the flag below is set only after registration has completed.
                        if (task != null) await task;

                        // Abort before setting persistent-script-registered flag if panel was replaced
                        if (!IsCurrentGeneration(gen) || ct.IsCancellationRequested)
                        {
                            PanelLogger.LogDebug("[RhinoBridge] TrySetupHostObjectAsync: lifecycle stale after AddScriptToExecuteOnDocumentCreatedAsync — aborting before flag set");
                            return false;
                        }

                        // Once set, the DocumentLoaded and InjectBridgeCodeNow paths mark the
                        // bridge ready without injecting; the registration applies to documents
                        // created from the next load on.
                        lock (_lock) { _persistentScriptRegistered = true; }
                        PanelLogger.LogInfo("[RhinoBridge] AddScriptToExecuteOnDocumentCreatedAsync registered — bridge will survive SPA routing without re-injection");
                        DiagnosticsLog.Write("BRIDGE", "AddScriptToExecuteOnDocumentCreatedAsync registered OK — persistent-script=True from next load");
                    }
                    else
                    {
                        // Without persistent registration, every page load goes back to the manual
                        // injection paths.
                        PanelLogger.LogWarn("[RhinoBridge] AddScriptToExecuteOnDocumentCreatedAsync not found on CoreWebView2 — falling back to DocumentLoaded injection");
                        DiagnosticsLog.Write("BRIDGE", "AddScriptToExecuteOnDocumentCreatedAsync: method NOT found on CoreWebView2 (WebView2 runtime version may be too old) — persistent-script=False, bridge will re-inject on each SPA route");
                    }
                }
                catch (Exception psEx)
                {
                    // A failure here does not undo the host object; the method still returns true.
                    PanelLogger.LogWarn($"[RhinoBridge] AddScriptToExecuteOnDocumentCreatedAsync failed: {psEx.Message} — falling back to DocumentLoaded injection");
                    DiagnosticsLog.Write("BRIDGE", $"AddScriptToExecuteOnDocumentCreatedAsync threw {psEx.GetType().Name}: {psEx.Message} — persistent-script=False");
                }

                PanelLogger.LogInfo("═══════════════════════════════════════════════════════════");
                PanelLogger.LogInfo("[RhinoBridge] ✓ Host Object 'mirono' registered successfully!");
                PanelLogger.LogInfo("[RhinoBridge] JS usage: chrome.webview.hostObjects.mirono.CallAsync(cmd, json)");
                PanelLogger.LogInfo("═══════════════════════════════════════════════════════════");

                // Send a test event to verify bidirectional communication
                try
                {
                    // Serialized with default options, so the anonymous object's lowercase names
                    // pass through as written and the page sees type 'event' and command
                    // 'hostObjectReady'.
                    var testMessage = JsonSerializer.Serialize(new {
                        type = "event",
                        command = "hostObjectReady",
                        payload = new { timestamp = DateTime.UtcNow.ToString("O") }
                    });
                    // Posted through WebView2 directly, bypassing SendToJsAsync and its readiness
                    // checks.
                    _coreWebView2.PostWebMessageAsJson(testMessage);
                    PanelLogger.LogInfo("[RhinoBridge] Sent hostObjectReady event to JavaScript");
                }
                catch (Exception testEx)
                {
                    PanelLogger.LogDebug($"[RhinoBridge] Failed to send hostObjectReady event: {testEx.Message}");
                }

                // Flush any queued events - don't block host object setup
                _ = Task.Run(() => FlushQueuedEventsAsync());

                // True once the host object is registered, whether or not the persistent script
                // registration succeeded.
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including the rethrown AddHostObjectToScript error, ends here with
                // false.
                PanelLogger.LogWarn($"[RhinoBridge] Failed to setup host object: {ex.Message}");
                if (ex.StackTrace != null)
                {
                    PanelLogger.LogDebug($"[RhinoBridge] Stack trace: {ex.StackTrace}");
                }
                PanelLogger.LogInfo("[RhinoBridge] Falling back to postMessage/URL transport");
                return false;
            }
        }

        /// <summary>
        /// Returns a task that completes on CoreWebView2InitializationCompleted, or a fixed 2000 ms
        /// delay when that event cannot be found or subscribed.
        /// </summary>
        private Task WaitForCoreWebView2ReadyAsync(object wpfWebView2)
        {
            var tcs = new TaskCompletionSource<bool>();

            try
            {
                var initEvent = wpfWebView2.GetType().GetEvent("CoreWebView2InitializationCompleted");
                if (initEvent != null)
                {
                    EventHandler<object>? handler = null;
                    // The handler removes itself on its first call and completes the task; it is
                    // declared first so the lambda can refer to itself.
                    handler = (s, e) =>
                    {
                        initEvent.RemoveEventHandler(wpfWebView2, handler);
                        tcs.TrySetResult(true);
                    };
                    initEvent.AddEventHandler(wpfWebView2, handler);
                    PanelLogger.LogDebug("[RhinoBridge] Subscribed to CoreWebView2InitializationCompleted event");
                }
                else
                {
                    // Event not available, fall back to a fixed delay
                    PanelLogger.LogDebug("[RhinoBridge] CoreWebView2InitializationCompleted event not found, using delay");
                    // Without the event there is nothing to wait on, so a fixed pause stands in
                    // for it.
                    return Task.Delay(MinInjectionIntervalMs);
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogDebug($"[RhinoBridge] Error setting up init wait: {ex.Message}");
                // If subscribing throws, the same fixed delay is used.
                return Task.Delay(MinInjectionIntervalMs);
            }

            // The caller races this task against its own 10-second timeout.
            return tcs.Task;
        }

        /// <summary>
        /// Sets up virtual host mapping to serve the UI from a specific folder.
        /// This MUST be called AFTER CoreWebView2 is initialized.
        /// Allows loading: https://mirono.ui.local/index.html
        /// Benefits: Same-origin, consistent paths, better CORS handling.
        /// </summary>
        public bool SetupVirtualHostMapping(string uiDistPath)
        {
            // Needs a core stored by TrySetupHostObjectAsync or InjectBridgeCodeNow; before that
            // it returns false.
            if (_coreWebView2 == null)
            {
                PanelLogger.LogWarn("[RhinoBridge] Cannot setup virtual host mapping: CoreWebView2 not available");
                return false;
            }

            // The folder must exist now; an empty or missing path returns false without touching
            // the core.
            if (string.IsNullOrEmpty(uiDistPath) || !System.IO.Directory.Exists(uiDistPath))
            {
                PanelLogger.LogWarn($"[RhinoBridge] Invalid UI dist path: {uiDistPath}");
                return false;
            }

            try
            {
                // Map "mirono.ui.local" virtual host to the UI dist folder
                // Using Allow access so the WebView can load all resources from that folder
                _coreWebView2.SetVirtualHostNameToFolderMapping(
                    "mirono.ui.local",
                    uiDistPath,
                    Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow
                );

                PanelLogger.LogInfo("═══════════════════════════════════════════════════════════");
                PanelLogger.LogInfo("[RhinoBridge] ✓ Virtual host mapping configured:");
                PanelLogger.LogInfo($"[RhinoBridge]   https://mirono.ui.local/ -> {uiDistPath}");
                PanelLogger.LogInfo("═══════════════════════════════════════════════════════════");

                // True only means the mapping call succeeded; navigating to the virtual host is a
                // separate call.
                return true;
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn($"[RhinoBridge] Virtual host mapping failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Navigate to the UI via virtual host (https://mirono.ui.local/index.html).
        /// Call this after SetupVirtualHostMapping() succeeds.
        /// </summary>
        public void NavigateToVirtualHost()
        {
            // Both the core and the Eto view must be present; otherwise nothing is navigated.
            if (_coreWebView2 == null || _webView == null)
            {
                PanelLogger.LogWarn("[RhinoBridge] Cannot navigate to virtual host: WebView not ready");
                return;
            }

            try
            {
                // A local copy, so a crash handler nulling the field cannot change the reference
                // between the check and the call.
                var coreWebView2 = _coreWebView2;
                var virtualUrl = "https://mirono.ui.local/index.html";
                
                coreWebView2.Navigate(virtualUrl);
                PanelLogger.LogInfo($"[RhinoBridge] Navigating to virtual host: {virtualUrl}");
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"[RhinoBridge] Navigation to virtual host failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true if the host object is available for direct communication.
        /// </summary>
        public bool IsHostObjectAvailable => _hostObjectRegistered && _coreWebView2 != null;

        /// <summary>
        /// Every Eto navigation passes through here. Marker-address navigations are requests from
        /// the injected script: they are cancelled and their JSON handled. Other navigations decide
        /// whether the bridge state must be reset.
        /// </summary>
        private void OnDocumentLoading(object? sender, EventArgs e)
        {
            // Guard against recursive calls that could cause stack overflow
            if (_isProcessingDocumentLoading)
            {
                // A nested call during handling returns at once, leaving the outer call to finish.
                PanelLogger.LogDebug("RhinoBridge: OnDocumentLoading called recursively - ignoring to prevent stack overflow");
                return;
            }

            try
            {
                // Set inside the try so the finally clears it on every exit, including the early
                // returns.
                _isProcessingDocumentLoading = true;
                if (e == null)
                {
                    return;
                }

                // Try both Url and Uri property names
                System.Reflection.PropertyInfo? urlProp = e.GetType().GetProperty("Url")
                                                          ?? e.GetType().GetProperty("Uri");
                // The argument type differs between Eto platforms, so the URL is read by
                // reflection under either Url or Uri.
                if (urlProp == null)
                {
                    return;
                }
                var urlValue = urlProp.GetValue(e);
                if (urlValue == null)
                {
                    return;
                }

                // The URL's string form is what is compared against the marker prefix and the app
                // address.
                var uri = urlValue.ToString();
                if (string.IsNullOrEmpty(uri))
                {
                    return;
                }

                PanelLogger.LogInfo($"RhinoBridge: DocumentLoading event - URL: {uri}");

                // Check if this is a mirono message URL from JavaScript injection
                if (uri.StartsWith("http://rhino-internal-command/balamessage~", StringComparison.OrdinalIgnoreCase))
                {
                    // Prevent actual navigation - cancel this navigation
                    var cancelProp = e.GetType().GetProperty("Cancel");
                    // Cancelling keeps the page where it is; without it the view would try to load
                    // the marker address.
                    if (cancelProp != null && cancelProp.CanWrite)
                    {
                        cancelProp.SetValue(e, true);
                        PanelLogger.LogInfo("RhinoBridge: DocumentLoading - Cancelled mirono message navigation");
                    }

                    // Extract JSON from URL: http://rhino-internal-command/balamessage~{json}
                    var jsonStart = uri.IndexOf("~") + 1;
                    // Example: the marker prefix followed by %7B%22type%22%3A%22request%22%7D puts
                    // jsonStart just past the prefix's tilde, and the text decodes to
                    // {"type":"request"}. A URL that ends at the tilde fails the length test and
                    // is dropped.
                    if (jsonStart > 0 && jsonStart < uri.Length)
                    {
                        // URL decode the JSON string after the tilde
                        var json = Uri.UnescapeDataString(uri.Substring(jsonStart));

                        // Only the first 200 characters reach the logs.
                        var truncatedJson = json.Substring(0, Math.Min(200, json.Length));
                        PanelLogger.LogToBridgeConnectionLog($"Message received via DocumentLoading (BEST PRACTICE): {truncatedJson}...", "MessageReceived", "RECEIVE");
                        PanelLogger.LogInfo($"RhinoBridge: [URL MESSAGE] Received via DocumentLoading (BEST PRACTICE): {truncatedJson}...");

                        // Parse and handle message
                        try
                        {
                            // Parsed with the inbound options, so camelCase names and type strings
                            // from the script map onto BridgeMessage.
                            var message = System.Text.Json.JsonSerializer.Deserialize<BridgeMessage>(json, _jsonDeserializeOptions);
                            if (message != null)
                            {
                                PanelLogger.LogToBridgeConnectionLog($"Message parsed successfully: command={message.Command ?? "null"}, requestId={message.RequestId ?? "null"}, type={message.Type}", "MessageReceived", "RECEIVE");

                                bool bridgeReady;
                                lock (_lock)
                                {
                                    bridgeReady = _isReady;
                                }

                                // Before readiness the request is queued rather than handled. The
                                // queue has no size limit; the DocumentLoaded and
                                // InjectBridgeCodeNow paths drain it when they mark the bridge
                                // ready, and a navigation reset clears it.
                                if (!bridgeReady)
                                {
                                    lock (_pendingInboundLock)
                                    {
                                        _pendingInboundMessages.Enqueue(message);
                                        PanelLogger.LogInfo($"RhinoBridge: Deferred inbound message (bridge not ready): Command={message.Command ?? "null"}, RequestId={message.RequestId ?? "null"} - will process when ready");
                                    }
                                    return;
                                }

                                // Handling runs in its own task, so this event handler returns at
                                // once.
                                _ = ScheduleMessageHandlingAsync(message);
                            }
                        }
                        catch (Exception parseEx)
                        {
                            PanelLogger.LogToBridgeConnectionLog($"Error parsing message: {parseEx.Message}", "MessageReceived", "ERROR");
                            // A malformed message is logged and dropped; the page's promise for it
                            // only ends through its own timeout.
                            PanelLogger.LogError($"RhinoBridge: [URL MESSAGE] Error parsing message: {parseEx.Message}");
                        }
                    }
                }
                else
                {
                    // Normal page navigation
                    // IMPORTANT: Only reset state if we're still showing localhost content.
                    // React uses client-side routing (pushState) which may fire DocumentLoading
                    // for the same localhost URL but different path - in that case, don't reset
                    // because the bridge is still valid for React's new page.
                    // 
                    // BUT: If bridge is ready but we're on an external domain (OAuth flow),
                    // we need to reset when returning back to localhost because the
                    // original DocumentLoaded handler may have fired for the external domain.
                    var appUrl = Normero.Core.Infrastructure.Services.UIServerManager.Instance.AppUrl;
                    
                    // Truncate URL in log
                    var maskedUri = uri.Length > 100 ? uri.Substring(0, 100) + "..." : uri;
                    // Logged for every non-message navigation, even when the branches below
                    // preserve the state.
                    PanelLogger.LogToBridgeConnectionLog($"Navigation detected to {maskedUri}, resetting bridge state", "Navigation", "INIT");
                    
                    // Check if we're navigating to localhost (where our UI is hosted)
                    var isNavigatingToLocalhost = uri.StartsWith(appUrl, StringComparison.OrdinalIgnoreCase) ||
                                                  uri.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase) ||
                                                  uri.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase);
                    
                    // Track when we navigate to external domains (OAuth flow detection)
                    if (!isNavigatingToLocalhost)
                    {
                        // Any address outside AppUrl, localhost and the loopback address counts as
                        // external; no state is reset on the way out.
                        _navigatedToExternalDomain = true;
                        PanelLogger.LogInfo("RhinoBridge: External navigation detected (OAuth flow), marking for bridge re-injection on return");
                    }
                    else
                    {
                        // Check if we're returning from an external domain (OAuth flow)
                        var wasNavigatingToExternalDomain = _navigatedToExternalDomain;
                        // The flag is consumed here, so only the first local navigation after an
                        // external page triggers the full reset.
                        if (wasNavigatingToExternalDomain)
                        {
                            _navigatedToExternalDomain = false; // Clear flag
                        }
                        
                        // Readiness is sampled once and used to tell client-side routing apart
                        // from a fresh load.
                        bool currentlyReady;
                        lock (_lock)
                        {
                            currentlyReady = _isReady;
                        }
                        
                        // If returning from external domain (OAuth), reset state to force re-injection
                        if (wasNavigatingToExternalDomain)
                        {
                            // Return from an external page: every readiness flag is cleared and
                            // the host object is marked unregistered, so the returning page gets a
                            // fresh injection and setup.
                            lock (_lock)
                            {
                                _bridgeCodeInjected = false;
                                _isReady = false;
                                _isCurrentlyInjecting = false;
                                // Written directly, so the change is not logged through
                                // UpdateConnectionState.
                                _connectionState = ConnectionState.Connecting;
                                _hostObjectRegistered = false;
                                PanelLogger.LogInfo("RhinoBridge: Returning from external navigation (OAuth) - resetting bridge state for re-injection");
                            }

                            // Re-inject bridge after OAuth return if DocumentLoaded doesn't do it.
                            // Small delay to ensure the page has started loading
                            _ = Task.Run(async () =>
                            {
                                // Backup for the return path: after 1.5 s, if neither flag has
                                // been set by DocumentLoaded or NavigationCompleted,
                                // ReinjectBridge is called from this pool thread.
                                try
                                {
                                    // Wait a moment for the page to start rendering
                                    await Task.Delay(1500);

                                    // Check if bridge was injected (DocumentLoaded may have fired)
                                    bool needsReinject;
                                    lock (_lock)
                                    {
                                        // Both flags must still be false; either one set means
                                        // another path has already handled the page.
                                        needsReinject = !_bridgeCodeInjected && !_isReady;
                                    }

                                    if (needsReinject)
                                    {
                                        PanelLogger.LogInfo("RhinoBridge: DocumentLoaded did not fire after OAuth return - forcing bridge re-injection");
                                        // ReinjectBridge forces readiness and queues the script
                                        // itself.
                                        ReinjectBridge();
                                    }
                                }
                                catch (Exception reInjectEx)
                                {
                                    PanelLogger.LogError($"RhinoBridge: Error in post-OAuth re-injection: {reInjectEx.Message}");
                                }
                            });
                        }
                        else if (currentlyReady)
                        {
                            // We're on localhost and bridge is ready - this is likely client-side routing (React pushState)
                            // The bridge is still valid for React's new page, so don't reset
                            PanelLogger.LogDebug($"RhinoBridge: Localhost navigation detected, but bridge already ready - preserving state (likely client-side routing)");
                        }
                        else
                        {
                            // Initial navigation to localhost or bridge not ready - safe to reset
                            lock (_lock)
                            {
                                // A local navigation while not ready resets the flags for a fresh
                                // load, and the queues are emptied next.
                                _bridgeCodeInjected = false;
                                _isReady = false;
                                _connectionState = ConnectionState.Connecting;
                                _hostObjectRegistered = false; // Reset host object state for new navigation
                                PanelLogger.LogDebug($"RhinoBridge: Localhost navigation detected and bridge not ready - resetting state for fresh page load");
                            }

                            // Clear pending send queues on navigation reset.
                            // Responses/events queued for the previous page would otherwise be
                            // drained against the new page once the bridge becomes ready again.
                            lock (_pendingResponsesLock)
                            {
                                // Counts both outbound queues so one log line reports the total
                                // dropped.
                                int cleared = _pendingResponses.Count + _pendingEvents.Count;
                                if (cleared > 0)
                                {
                                    _pendingResponses.Clear();
                                    _pendingEvents.Clear();
                                    PanelLogger.LogInfo($"RhinoBridge: Cleared {cleared} pending send queue entries on navigation reset");
                                }
                            }

                            // Also clear pending inbound messages — these were addressed to the previous page
                            // and can never be handled by the new one.
                            lock (_pendingInboundLock)
                            {
                                // Inbound requests are dropped as well; their pages' promises end
                                // through their own timeouts.
                                if (_pendingInboundMessages.Count > 0)
                                {
                                    _pendingInboundMessages.Clear();
                                    PanelLogger.LogInfo("RhinoBridge: Cleared pending inbound messages on navigation reset");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors in this handler are logged; the navigation goes ahead unless Cancel had
                // already been set.
                PanelLogger.LogToBridgeConnectionLog($"Error in OnDocumentLoading: {ex.Message}", "MessageReceived", "ERROR");
                PanelLogger.LogError($"RhinoBridge: [URL MESSAGE] Error in OnDocumentLoading: {ex.Message}");
            }
            finally
            {
                // Cleared on every exit so the next navigation is handled normally.
                _isProcessingDocumentLoading = false;
            }
        }

        /// <summary>
        /// Receives WebView2 web messages. Unlike OnDocumentLoading, parsed messages are scheduled
        /// without waiting for readiness.
        /// </summary>
        private void OnWebMessageReceived(object sender, object e)
        {
            try
            {
                PanelLogger.LogToBridgeConnectionLog("OnWebMessageReceived CALLED", "MessageReceived", "RECEIVE");
                PanelLogger.LogInfo("═══════════════════════════════════════════════════════════");
                PanelLogger.LogInfo("RhinoBridge: OnWebMessageReceived CALLED");
                PanelLogger.LogInfo($"RhinoBridge: Sender type: {sender?.GetType().FullName ?? "null"}");
                PanelLogger.LogInfo($"RhinoBridge: Event args type: {e?.GetType().FullName ?? "null"}");

                // WebMessageReceivedEventArgs has WebMessageAsJson property (not Message)
                var messageProp = e?.GetType().GetProperty("WebMessageAsJson")
                                  ?? e?.GetType().GetProperty("TryGetWebMessageAsString");
                PanelLogger.LogInfo($"RhinoBridge: Message property found: {messageProp != null}");
                if (messageProp != null)
                {
                    PanelLogger.LogInfo($"RhinoBridge: Message property name: {messageProp.Name}");
                }

                string? json = null;
                if (messageProp != null)
                {
                    // WebMessageAsJson is the JSON form of whatever the page posted. A posted
                    // object arrives as its JSON; a posted string arrives as a quoted JSON string,
                    // which fails to deserialize into BridgeMessage and is logged by the parse
                    // catch.
                    json = messageProp.GetValue(e)?.ToString();
                    PanelLogger.LogInfo($"RhinoBridge: Message value extracted: {!string.IsNullOrEmpty(json)}");
                    if (!string.IsNullOrEmpty(json))
                    {
                        PanelLogger.LogInfo($"RhinoBridge: Message length: {json.Length} chars");
                    }
                }

                // An empty extraction gets one more try through TryGetWebMessageAsString before
                // the message is given up.
                if (string.IsNullOrEmpty(json))
                {
                    PanelLogger.LogWarn("RhinoBridge: [MODERN MESSAGE] Received message but could not extract JSON");
                    PanelLogger.LogWarn("RhinoBridge: Attempting alternative extraction methods...");

                    // Try TryGetWebMessageAsString as fallback
                    var tryGetMethod = e?.GetType().GetMethod("TryGetWebMessageAsString");
                    // The fallback treats TryGetWebMessageAsString as returning bool with the text
                    // in its first argument; any exception from the call is caught by the outer
                    // catch.
                    if (tryGetMethod != null)
                    {
                        var parameters = new object?[] { null };
                        var result = tryGetMethod.Invoke(e, parameters);
                        if (result is bool success && success)
                        {
                            json = parameters[0]?.ToString();
                            PanelLogger.LogInfo($"RhinoBridge: Alternative extraction succeeded: {!string.IsNullOrEmpty(json)}");
                        }
                    }

                    // Nothing could be read; the message is lost and only logged.
                    if (string.IsNullOrEmpty(json))
                    {
                        PanelLogger.LogError("RhinoBridge: [MODERN MESSAGE] Failed to extract message JSON - message may be lost");
                        PanelLogger.LogInfo("═══════════════════════════════════════════════════════════");
                        return;
                    }
                }

                // Only the first 200 characters are logged.
                var truncatedJson = json.Substring(0, Math.Min(200, json.Length));
                PanelLogger.LogToBridgeConnectionLog($"Message received via WebMessageReceived: {truncatedJson}...", "MessageReceived", "RECEIVE");
                PanelLogger.LogInfo($"RhinoBridge: [MODERN MESSAGE] Received via WebMessageReceived: {truncatedJson}...");

                // Use standard JSON parsing since WebView2 guarantees it is a JSON string.
                try
                {
                    // Parsed with the inbound options, as on the URL path.
                    var message = System.Text.Json.JsonSerializer.Deserialize<BridgeMessage>(json, _jsonDeserializeOptions);
                    if (message != null)
                    {
                        PanelLogger.LogToBridgeConnectionLog($"Message parsed successfully: command={message.Command ?? "null"}, requestId={message.RequestId ?? "null"}, type={message.Type}", "MessageReceived", "RECEIVE");
                        // Fire-and-forget: handle message without blocking callback
                        _ = ScheduleMessageHandlingAsync(message);
                    }
                    else
                    {
                        // A literal JSON null deserializes to null and is only logged.
                        PanelLogger.LogToBridgeConnectionLog("Message deserialization returned null", "MessageReceived", "ERROR");
                    }
                }
                catch (Exception parseEx)
                {
                    PanelLogger.LogToBridgeConnectionLog($"Error parsing message: {parseEx.Message}", "MessageReceived", "ERROR");
                    PanelLogger.LogError($"RhinoBridge: [MODERN MESSAGE] Error parsing message: {parseEx.Message}");
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogToBridgeConnectionLog($"Error in OnWebMessageReceived: {ex.Message}", "MessageReceived", "ERROR");
                PanelLogger.LogError($"RhinoBridge: [MODERN MESSAGE] Error in OnWebMessageReceived: {ex.Message}");
            }
        }

        /// <summary>
        /// CENTRALIZED message handling. All handlers (WebMessageReceived, DocumentLoading)
        /// call this method directly.
        /// Fire-and-forget: all handlers call this as async fire-and-forget tasks</summary>
        private Task ScheduleMessageHandlingAsync(BridgeMessage message)
        {
            // Returns a completed task at once; the real work runs in Task.Run, so callers that
            // discard the task never see its failures, which are logged there.
            HandleBridgeMessageAsyncFireAndForget(message);
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Task.Run moves handling off the thread that raised the event, so the WebView2 or Eto
        /// callback returns immediately.
        /// </summary>
        private void HandleBridgeMessageAsyncFireAndForget(BridgeMessage message)
        {
            // Fire and forget - runs async without blocking the caller
            // This is critical for non-blocking callbacks from CoreWebView2
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // All routing and replying happens inside this await.
                    await HandleBridgeMessageWithUiMarshalingAsync(message);
                }
                catch (Exception ex)
                {
                    // Last-resort log; the inner handler already sends error responses for the
                    // failures it catches.
                    PanelLogger.LogError($"RhinoBridge: Error in fire-and-forget message handler: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// The handler used by every receive path. Requests go through console.log and ping
        /// shortcuts and then to the router on the UI thread; responses and other types are only
        /// logged. It does no RequestId deduplication.
        /// </summary>
        private async Task HandleBridgeMessageWithUiMarshalingAsync(BridgeMessage message)
        {
            try
            {
                // Log incoming message
                var payloadPreview = GetPayloadPreview(message.Payload);
                // Thread id is logged to show which thread handled the message.
                var currentThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                PanelLogger.LogToBridgeConnectionLog($"Message received in HandleBridgeMessageWithUiMarshalingAsync: Type={message.Type}, Command={message.Command ?? "null"}, RequestId={message.RequestId ?? "null"}, PayloadPreview={payloadPreview}", "MessageReceived", "ROUTE");
                PanelLogger.LogInfo($"RhinoBridge: [RECEIVED] Type={message.Type}, Command={message.Command ?? "null"}, RequestId={message.RequestId ?? "null"}, PayloadPreview={payloadPreview}, ThreadId={currentThreadId}");

                // Handle request messages (JavaScript -> C#)
                if (message.Type == MironoMessageType.Request)
                {
                    // A missing command is answered with an error carrying whatever RequestId
                    // arrived; SendErrorResponseAsync sends even with a null id, which the page's
                    // onMessage then ignores.
                    if (string.IsNullOrWhiteSpace(message.Command))
                    {
                        PanelLogger.LogWarn("RhinoBridge: BridgeMessage missing command field");
                        await SendErrorResponseAsync(message.RequestId, "Command is required");
                        return;
                    }

                    // Diagnostic logging for the handshake command
                    if (message.Command?.ToLower() == "system_update")
                    {
                        // Matched case-insensitively through ToLower; after this logging the
                        // command still goes on to the router.
                        PanelLogger.LogInfo($"RhinoBridge: [DIAGNOSTIC] system_update command received via bridge (RequestId={message.RequestId})");
                        string systemUpdatePayload = GetPayloadPreview(message.Payload);
                        PanelLogger.LogInfo($"RhinoBridge: [DIAGNOSTIC] system_update payload: {systemUpdatePayload}");
                    }

                    // Handle console.log specially (for debugging)
                    if (message.Command == "console.log")
                    {
                        // Only a JObject payload is handled here; any other payload type falls
                        // through to the router like a normal command.
                        if (message.Payload is JObject logPayload)
                        {
                            // The level is upper-cased and defaults to LOG. Example: level 'warn'
                            // picks the warning icon, and an unknown 'debug' the plain log icon.
                            var level = logPayload["level"]?.ToString()?.ToUpper() ?? "LOG";
                            var msg = logPayload["message"]?.ToString() ?? "";

                            // Portable icons for cross-platform compatibility
                            string icon = level switch {
                                "ERROR" => "❌ JS ERROR:",
                                "WARN" => "⚠️ JS WARN:",
                                "INFO" => "ℹ️ JS INFO:",
                                _ => "📝 JS LOG:"
                            };

                            // Log to panel logger
                            PanelLogger.LogInfo($"{icon} {msg}");
                            // The page's promise resolves with success true once this response is
                            // delivered.
                            await SendResponseAsync(message.RequestId, "console.log", new { success = true });
                            return;
                        }
                    }

                    // Handle ping/heartbeat messages
                    if (message.Command == "ping")
                    {
                        // Answered here without the router, with a UTC timestamp in the payload.
                        PanelLogger.LogDebug($"RhinoBridge: [PING] Received ping request (RequestId={message.RequestId})");
                        // Send pong response immediately
                        await SendResponseAsync(message.RequestId, "ping", new { pong = true, timestamp = DateTime.UtcNow });
                        return;
                    }

                    // Use typed handler if available (preferred)
                    if (_typedRouter != null)
                    {
                        // Route to typed handler
                        await ExecuteRouterCommandOnUiThreadAsync(message);
                    }
                    else
                    {
                        // No typed router available
                        PanelLogger.LogError("RhinoBridge: CommandRouter not set");
                        // With no router, every request gets this error response.
                        await SendErrorResponseAsync(message.RequestId, "CommandRouter not set");
                    }
                }
                else if (message.Type == MironoMessageType.Response)
                {
                    // These are sent TO JS, not received
                    PanelLogger.LogInfo($"RhinoBridge: [RESPONSE] RequestId={message.RequestId ?? "null"}");
                }
                else
                {
                    // Events and any other types arriving from the page are logged and otherwise
                    // ignored on this path.
                    PanelLogger.LogWarn($"RhinoBridge: Unknown message type: {message.Type}");
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"RhinoBridge: Error handling bridge message: {ex.Message}");
                // An error response is sent only when the message has a RequestId, since the page
                // matches responses by that id.
                if (!string.IsNullOrEmpty(message.RequestId))
                {
                    await SendErrorResponseAsync(message.RequestId, ex.Message);
                }
            }
        }

        /// <summary>
        /// Executes CommandRouter.HandleAsync on the Rhino UI thread and reliably marshals the result back to JavaScript.
        /// </summary>
        private async Task ExecuteRouterCommandOnUiThreadAsync(BridgeMessage message)
        {
            // If we are already on the UI thread, handle directly
            if (!Rhino.RhinoApp.InvokeRequired)
            {
                // Already on the UI thread: the handler is awaited here and its result sent; this
                // branch does not set CurrentRequestId.
                try
                {
                    // A null command is passed as an empty string, leaving the router to reject
                    // it.
                    var directResult = await _typedRouter!.HandleAsync(message.Command ?? string.Empty, message.Payload);
                    await SendResponseAsync(message.RequestId, message.Command ?? "unknown", directResult);
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"RhinoBridge: Router handler error (direct): {ex.Message}");
                    // The page receives the handler's exception message as a bridge.error
                    // response.
                    await SendErrorResponseAsync(message.RequestId, ex.Message);
                }
                return;
            }

            // Otherwise, marshal to UI thread
            var tcs = new TaskCompletionSource<object>();
            // Otherwise the handler is started inside InvokeOnUiThread, and its outcome comes back
            // through tcs, which this method awaits.
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                try
                {
                    // Start time for the duration logged when the handler completes.
                    DateTime clusterHandlerStartTime = DateTime.Now;

                    // Mark this request as the current one for async operations (like SelectObjectsCommand)
                    // This allows LogSelectionEvent handler to access the RequestId even when triggered by user clicks
                    // IMPORTANT: Don't clear it after handler returns - async operations may still need it
                    var asyncCommands = new[] { "selectobjects", "selectgeometry", "requestareaupdate", "requestsemanticupdate" };
                    // Lower-cased with the invariant culture. Example: 'SelectObjects' matches
                    // 'selectobjects', while a null command gives null and matches none.
                    bool isAsyncCommand = asyncCommands.Contains(message.Command?.ToLowerInvariant());
                    if (isAsyncCommand)
                    {
                        // Set inside the UI-thread action so it flows into the handler's own async
                        // continuations; it does not flow back to this method.
                        _currentRequestId.Value = message.RequestId;
                        PanelLogger.LogDebug($"RhinoBridge: Set RequestId={message.RequestId} in AsyncLocal for async command '{message.Command}' (will not clear after handler returns)");
                    }

                    // Fire and forget the async handler
                    _typedRouter!.HandleAsync(message.Command ?? string.Empty, message.Payload)
                        .ContinueWith(t =>
                        {
                            try
                            {
                                if (t.IsFaulted)
                                {
                                    // A faulted handler completes tcs with its first inner
                                    // exception, which the await below rethrows into the
                                    // error-response catch.
                                    tcs.TrySetException(t.Exception?.InnerException ?? t.Exception ?? new Exception("Unknown error"));
                                }
                                else
                                {
                                    // Don't clear _currentRequestId for async commands:
                                    // handler may return before async operation completes.
                                    if (!isAsyncCommand)
                                    {
                                        // For commands outside the list, the value is cleared once
                                        // the handler has finished.
                                        _currentRequestId.Value = null;
                                    }
                                    
                                    var handlerDuration = (DateTime.Now - clusterHandlerStartTime).TotalMilliseconds;
                                    PanelLogger.LogToBridgeConnectionLog($"Handler completed: Command={message.Command}, Duration={handlerDuration}ms", "HandlerComplete", "ROUTE");
                                    // A null handler result is passed on as a null payload.
                                    tcs.TrySetResult(t.Result!);
                                }
                            }
                            catch (Exception ex)
                            {
                                tcs.TrySetException(ex);
                            }
                        }, TaskScheduler.Default);
                }
                catch (Exception ex)
                {
                    // A synchronous throw from starting the handler fails tcs the same way as a
                    // faulted task.
                    tcs.TrySetException(ex);
                }
            }));

            try
            {
                // Wait for UI thread with generous timeout
                var timeoutTask = Task.Delay(45000);
                // The 45000 ms limit covers both the wait for the UI thread and the handler
                // itself.
                var completed = await Task.WhenAny(tcs.Task, timeoutTask);
                
                // After a timeout the page gets an error response; the handler is not cancelled,
                // and its later result completes tcs without being sent.
                if (completed == timeoutTask)
                {
                    var error = $"Bridge command '{message.Command}' timed out after 45s waiting for UI thread (RequestId={message.RequestId})";
                    PanelLogger.LogError($"RhinoBridge: {error}");
                    DiagnosticsLog.OperationTimeout($"bridge command '{message.Command}'", 45000);
                    await SendErrorResponseAsync(message.RequestId, error);
                    return;
                }
                // Rethrows the handler's exception if tcs was faulted, so the catch below sends it
                // as an error.
                var payload = await tcs.Task;
                // A null command is reported back as 'unknown'.
                await SendResponseAsync(message.RequestId, message.Command ?? "unknown", payload);
                PanelLogger.LogInfo($"RhinoBridge: [RESPONSE SENT] Command='{message.Command}', RequestId={message.RequestId} (Sync/Async Initial Response)");
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"RhinoBridge: Router handler error: {ex.Message}");
                await SendErrorResponseAsync(message.RequestId, ex.Message);
            }
        }

        /// <summary>
        /// Routes a message on the calling thread with RequestId deduplication. Unlike
        /// HandleBridgeMessageWithUiMarshalingAsync, it sends console.log no response, sets
        /// CurrentRequestId for every routed command, and builds and dispatches the response
        /// itself, queuing it when the bridge is not ready.
        /// </summary>
        private async Task HandleBridgeMessageAsync(BridgeMessage message)
        {
            // A null message is ignored without any reply.
            if (message == null) return;

            // Deduplicate by RequestId to prevent processing the same message multiple times
            if (!string.IsNullOrEmpty(message.RequestId))
            {
                lock (_processedIdsLock)
                {
                    // A RequestId seen before is skipped; the ids are kept in a bounded set.
                    if (_recentlyProcessedRequestIds.Contains(message.RequestId))
                    {
                        PanelLogger.LogDebug($"RhinoBridge: [DEDUPLICATION] Already processed request {message.RequestId} ({message.Command}), skipping duplicate");
                        return;
                    }
                    // Messages without a RequestId are never deduplicated.
                    _recentlyProcessedRequestIds.Add(message.RequestId);

                    // Keep set size bounded to prevent memory leak
                    if (_recentlyProcessedRequestIds.Count > MaxProcessedIds)
                    {
                        // Example: adding the 101st distinct id makes the count 101, so one entry
                        // is removed and the set holds 100 again; which entry goes depends on
                        // HashSet enumeration order.
                        try
                        {
                            // Remove an arbitrary entry (approximate LRU)
                            var toRemove = System.Linq.Enumerable.First(_recentlyProcessedRequestIds);
                            _recentlyProcessedRequestIds.Remove(toRemove);
                        }
                        catch { }
                    }
                }
            }

            // Start of the whole handling; the command catch reports elapsed time from here, not
            // from the handler start.
            DateTime startTime = DateTime.Now;
            try
            {
                // Log incoming message
                var payloadPreview = GetPayloadPreview(message.Payload);
                var currentThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                PanelLogger.LogToBridgeConnectionLog($"Message received in HandleBridgeMessageAsync: Type={message.Type}, Command={message.Command ?? "null"}, RequestId={message.RequestId ?? "null"}, PayloadPreview={payloadPreview}", "MessageReceived", "ROUTE");
                PanelLogger.LogInfo($"RhinoBridge: [RECEIVED] Type={message.Type}, Command={message.Command ?? "null"}, RequestId={message.RequestId ?? "null"}, PayloadPreview={payloadPreview}, ThreadId={currentThreadId}");

                // Handle request messages (JavaScript -> C#)
                if (message.Type == MironoMessageType.Request)
                {
                    // Same missing-command reply as on the UI-thread path.
                    if (string.IsNullOrWhiteSpace(message.Command))
                    {
                        PanelLogger.LogWarn("RhinoBridge: BridgeMessage missing command field");
                        await SendErrorResponseAsync(message.RequestId, "Command is required");
                        return;
                    }

                    // Handle console.log specially (for debugging)
                    if (message.Command == "console.log")
                    {
                        // Here console.log is only logged and gets no response, whatever the
                        // payload.
                        if (message.Payload is JObject logPayload2)
                        {
                            var level = logPayload2["level"]?.ToString()?.ToUpper() ?? "LOG";
                            var msg = logPayload2["message"]?.ToString() ?? "";

                            // Portable icons for cross-platform compatibility
                            string icon = level switch {
                                "ERROR" => "❌ JS ERROR:",
                                "WARN" => "⚠️ JS WARN:",
                                "INFO" => "ℹ️ JS INFO:",
                                _ => "📝 JS LOG:"
                            };

                            PanelLogger.LogInfo($"RhinoBridge: [JS {level}] {icon} {msg}");
                        }
                        return;
                    }

                    // Use typed handler if available (preferred)
                    if (_typedRouter != null)
                    {
                        try
                        {
                            // clustergraph gets extra entries in the timeout debug log at each
                            // stage.
                            bool isClustergraphCommand = message.Command?.ToLower() == "clustergraph";
                            if (isClustergraphCommand)
                            {
                                PanelLogger.LogToTimeoutDebugLog($"RhinoBridge: Received clustergraph command (RequestId={message.RequestId})", "clustergraph", "BRIDGE_RECEIVED");
                            }

                            PanelLogger.LogToBridgeConnectionLog($"Routing command '{message.Command}' to typed router (RequestId={message.RequestId})", "CommandRouting", "ROUTE");
                            PanelLogger.LogDebug($"RhinoBridge: Routing command '{message.Command}' to typed router (RequestId={message.RequestId})");

                            // Execute command with detailed timing
                            var commandStartTime = DateTime.Now;
                            if (isClustergraphCommand)
                            {
                                PanelLogger.LogToTimeoutDebugLog($"RhinoBridge: Starting handler execution (RequestId={message.RequestId})", "clustergraph", "BRIDGE_HANDLER_START");
                            }

                            PanelLogger.LogToBridgeConnectionLog($"Handler execution started for '{message.Command}' (RequestId={message.RequestId})", "HandlerStart", "HANDLER");

                            // Mark this request as the current one for async operations.
                            var asyncCommands = new[] { "selectobjects", "selectgeometry", "requestareaupdate", "requestsemanticupdate" };
                            // This list uses culture-sensitive ToLower, while the UI-thread path
                            // uses ToLowerInvariant.
                            bool isAsyncCommand = asyncCommands.Contains(message.Command?.ToLower() ?? string.Empty);
                            // Set for every routed command here; cleared after the handler only
                            // for commands outside the list.
                            _currentRequestId.Value = message.RequestId;

                            if (isAsyncCommand)
                            {
                                PanelLogger.LogDebug($"RhinoBridge: Set RequestId={message.RequestId} in AsyncLocal for async command '{message.Command}' (will not clear after handler returns)");
                            }
                            else
                            {
                                PanelLogger.LogDebug($"RhinoBridge: Set RequestId={message.RequestId} in AsyncLocal for sync command '{message.Command}' (will clear after handler returns)");
                            }

                            // Awaited on the current thread, with no UI-thread marshaling.
                            var result = await _typedRouter.HandleAsync(message.Command ?? string.Empty, message.Payload);

                            // Async-list commands keep the value so later events from them can
                            // still find their RequestId.
                            if (!isAsyncCommand)
                            {
                                _currentRequestId.Value = null;
                            }

                            var totalDuration = (DateTime.Now - commandStartTime).TotalMilliseconds;
                            if (isClustergraphCommand)
                            {
                                PanelLogger.LogToTimeoutDebugLog($"RhinoBridge: Handler completed in {totalDuration:F2}ms (RequestId={message.RequestId})", "clustergraph", "BRIDGE_HANDLER_COMPLETE");
                            }
                            PanelLogger.LogToBridgeConnectionLog($"Handler completed in {totalDuration:F2}ms for '{message.Command}' (RequestId={message.RequestId})", "HandlerComplete", "HANDLER");
                            PanelLogger.LogDebug($"RhinoBridge: Command '{message.Command}' handler completed in {totalDuration:F2}ms (RequestId={message.RequestId})");

                            // The response echoes the request's command and RequestId so the page
                            // can match it to its pending promise.
                            var response = new BridgeMessage
                            {
                                Type = MironoMessageType.Response,
                                RequestId = message.RequestId,
                                Command = message.Command,
                                Payload = result
                            };

                            // Send response back to JavaScript
                            var responsePayloadPreview = GetPayloadPreview(result);
                            if (isClustergraphCommand)
                            {
                                PanelLogger.LogToTimeoutDebugLog($"RhinoBridge: Preparing response (RequestId={message.RequestId}, Success={GetResponseSuccess(result)})", "clustergraph", "BRIDGE_RESPONSE_PREP");
                            }
                            PanelLogger.LogInfo($"RhinoBridge: [SENDING RESPONSE] Command={message.Command}, RequestId={message.RequestId}, PayloadPreview={responsePayloadPreview}");

                            // SendToJsAsync does its work synchronously and returns a completed
                            // task, so both the await and the ContinueWith below see the outcome
                            // immediately.
                            if (IsReady && _webView != null)
                            {
                                if (isClustergraphCommand || isAsyncCommand)
                                {
                                    // For critical sync or async commands, wait for JS handoff and log result
                                    try
                                    {
                                        await SendToJsAsync(response);
                                        PanelLogger.LogInfo($"RhinoBridge: [RESPONSE SENT] Command='{message.Command}', RequestId={message.RequestId}, Await completed (Async/Cluster Command)");
                                    }
                                    catch (Exception sendEx)
                                    {
                                        PanelLogger.LogError($"RhinoBridge: [RESPONSE SEND FAILED] Command='{message.Command}', RequestId={message.RequestId}, Error={sendEx.Message}");
                                        // Queue for retry if send fails
                                        lock (_pendingResponsesLock)
                                        {
                                            // Queued only if the id is new in the retry set, and
                                            // the queue is then drained in the background.
                                            if (!string.IsNullOrEmpty(response.RequestId) && !_pendingRequestIds.Contains(response.RequestId))
                                            {
                                                _pendingResponses.Enqueue(response);
                                                _pendingRequestIds.Add(response.RequestId);
                                                PanelLogger.LogInfo($"RhinoBridge: Response queued for retry after send failure (RequestId={message.RequestId})");
                                                // Trigger retry
                                                _ = Task.Run(async () =>
                                                {
                                                    await ProcessPendingResponsesAsync();
                                                });
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Normal path: WebView is ready - send immediately (fire and forget, retry on failure)
                                    _ = SendToJsAsync(response).ContinueWith(t => {
                                        // A faulted send is queued for retry under the same
                                        // duplicate check as the other paths.
                                        if (t.IsFaulted)
                                        {
                                            PanelLogger.LogError($"RhinoBridge: [RESPONSE SEND FAILED] Command='{message.Command}', RequestId={message.RequestId}, Error={t.Exception?.GetBaseException().Message}");
                                            lock (_pendingResponsesLock)
                                            {
                                                if (!string.IsNullOrEmpty(response.RequestId) && !_pendingRequestIds.Contains(response.RequestId))
                                                {
                                                    _pendingResponses.Enqueue(response);
                                                    _pendingRequestIds.Add(response.RequestId);
                                                    PanelLogger.LogInfo($"RhinoBridge: Response queued for retry after send failure (RequestId={message.RequestId})");
                                                    _ = Task.Run(() => ProcessPendingResponsesAsync());
                                                }
                                            }
                                        }
                                        else PanelLogger.LogInfo($"RhinoBridge: [RESPONSE SENT] Command='{message.Command}', RequestId={message.RequestId}");
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                                    
                                    // Logged when the send starts, which with the synchronous send
                                    // is also when it ends.
                                    PanelLogger.LogInfo($"RhinoBridge: Response send initiated immediately (WebView ready) for command '{message.Command}' (RequestId={message.RequestId})");
                                }
                            }
                            else
                            {
                                // Queue response for retry when WebView is ready
                                lock (_pendingResponsesLock)
                                {
                                    // Check if this RequestId is already queued to prevent duplicates
                                    if (!string.IsNullOrEmpty(response.RequestId) && !_pendingRequestIds.Contains(response.RequestId))
                                    {
                                        // Not ready: the response waits in the retry queue; the
                                        // background drain returns at once while IsReady is false,
                                        // so delivery waits for a drain started after readiness.
                                        _pendingResponses.Enqueue(response);
                                        _pendingRequestIds.Add(response.RequestId);
                                        PanelLogger.LogInfo($"RhinoBridge: Response queued for retry (WebView not ready) for command '{message.Command}' (RequestId={message.RequestId})");
                                        // Try to process pending responses in background
                                        _ = Task.Run(async () =>
                                        {
                                            await ProcessPendingResponsesAsync();
                                        });
                                    }
                                    else
                                    {
                                        // A response already waiting for retry is not added twice.
                                        PanelLogger.LogDebug($"RhinoBridge: Response already queued for retry, skipping duplicate (RequestId={message.RequestId})");
                                    }
                                }
                            }
                        }
                        catch (Exception cmdEx)
                        {
                            // Measured from the start of the whole handling, so it includes time
                            // before routing.
                            var commandDuration = (DateTime.Now - startTime).TotalMilliseconds;
                            if (message.Command?.ToLower() == "clustergraph")
                            {
                                PanelLogger.LogToTimeoutDebugLog($"RhinoBridge: ERROR handling clustergraph after {commandDuration:F2}ms (RequestId={message.RequestId}) - {cmdEx.Message}", "clustergraph", "BRIDGE_ERROR");
                                if (cmdEx.StackTrace != null)
                                {
                                    PanelLogger.LogToTimeoutDebugLog($"RhinoBridge: Stack trace: {cmdEx.StackTrace}", "clustergraph", "BRIDGE_ERROR");
                                }
                            }
                            PanelLogger.LogError($"RhinoBridge: Error handling command '{message.Command}' after {commandDuration:F2}ms (RequestId={message.RequestId}): {cmdEx.Message}");
                            if (cmdEx.StackTrace != null)
                            {
                                PanelLogger.LogError($"RhinoBridge: Stack trace: {cmdEx.StackTrace}");
                            }
                            // The full exception text goes into the error payload's Details.
                            await SendErrorResponseAsync(message.RequestId, cmdEx.Message, cmdEx.ToString());
                        }
                    }
                    else
                    {
                        PanelLogger.LogWarn($"RhinoBridge: No typed handler available for command '{message.Command}' (RequestId={message.RequestId})");
                        await SendErrorResponseAsync(message.RequestId, $"No handler registered for command '{message.Command}'");
                    }
                }
                else if (message.Type == MironoMessageType.Event)
                {
                    // These are sent TO JS, not received
                    var eventPayloadPreview = GetPayloadPreview(message.Payload);
                    // Incoming events are logged with a payload preview and not routed.
                    PanelLogger.LogInfo($"RhinoBridge: [RECEIVED EVENT] Command={message.Command ?? "null"}, PayloadPreview={eventPayloadPreview}");
                }

                var handlerDuration = (DateTime.Now - startTime).TotalMilliseconds;
                PanelLogger.LogDebug($"RhinoBridge: HandleBridgeMessageAsync completed in {handlerDuration:F2}ms (Command={message.Command}, RequestId={message.RequestId})");
            }
            catch (Exception ex)
            {
                var handlerDuration = (DateTime.Now - startTime).TotalMilliseconds;
                PanelLogger.LogError($"RhinoBridge: Error in HandleBridgeMessageAsync after {handlerDuration:F2}ms: {ex.Message}");
                if (ex.StackTrace != null)
                {
                    PanelLogger.LogError($"RhinoBridge: Stack trace: {ex.StackTrace}");
                }
                if (ex.InnerException != null)
                {
                    PanelLogger.LogError($"RhinoBridge: Inner exception: {ex.InnerException.Message}");
                }
                // Any failure outside the command catch also ends with an error response to the
                // page.
                await SendErrorResponseAsync(message?.RequestId, ex.Message, ex.ToString());
            }
        }

        /// <summary>
        /// Serializes with default options, so a C# property named Success keeps its capital, and
        /// either casing is accepted. Example: a payload of { Success = true } gives true; a
        /// missing or non-boolean property, or a serialization error, gives false.
        /// </summary>
        private bool GetResponseSuccess(object? payload)
        {
            try
            {
                if (payload == null) return false;
                var json = System.Text.Json.JsonSerializer.Serialize(payload);
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("Success", out var successProp)) return successProp.GetBoolean();
                if (doc.RootElement.TryGetProperty("success", out var successLower)) return successLower.GetBoolean();
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Gets a preview of the payload for logging (first 200 chars)
        /// </summary>
        private string GetPayloadPreview(object? payload)
        {
            // Example: a 350-character JSON becomes its first 200 characters plus the truncation
            // marker; if serialization throws, ToString is used with the same limit.
            if (payload == null) return "null";
            try
            {
                var json = JsonSerializer.Serialize(payload);
                return json.Length > 200 ? json.Substring(0, 200) + "... (truncated)" : json;
            }
            catch
            {
                var str = payload.ToString();
                return str != null && str.Length > 200 ? str.Substring(0, 200) + "... (truncated)" : str ?? "null";
            }
        }

        /// <summary>
        /// Despite the async name this runs synchronously and returns a completed task. When not
        /// ready, responses and events are parked for retry and other types are dropped. When
        /// ready, responses go through PostWebMessageAsJson if a core is held; events, and
        /// everything when no core is held, go through the script queue to
        /// window.__mironoBridge__.onMessage.
        /// </summary>
        private Task SendToJsAsync(BridgeMessage message)
        {
            var sendStartTime = DateTime.Now;

            try
            {
                // Both the readiness flag and the view are required; either one missing parks or
                // drops the message.
                if (!IsReady || _webView == null)
                {
                    PanelLogger.LogToBridgeConnectionLog($"Cannot send message to JS - WebView not ready (IsReady={IsReady}, WebView null={_webView == null}, Command={message.Command}, RequestId={message.RequestId}) - queuing for retry", "SendToJs", "ERROR");
                    PanelLogger.LogWarn($"RhinoBridge: Cannot send message to JS - WebView not ready (IsReady={IsReady}, WebView null={_webView == null}, Command={message.Command}, RequestId={message.RequestId}) - queuing for retry");

                    // Queue response messages (type=1) for retry
                    if (message.Type == MironoMessageType.Response && !string.IsNullOrEmpty(message.RequestId))
                    {
                        lock (_pendingResponsesLock)
                        {
                            // A response already waiting under this id is not queued again.
                            if (!_pendingRequestIds.Contains(message.RequestId))
                            {
                                _pendingResponses.Enqueue(message);
                                _pendingRequestIds.Add(message.RequestId);
                                PanelLogger.LogInfo($"RhinoBridge: Queued response for retry (RequestId={message.RequestId}, Command={message.Command})");
                                // Trigger retry in background
                                _ = Task.Run(async () =>
                                {
                                    await ProcessPendingResponsesAsync();
                                });
                            }
                            else
                            {
                                PanelLogger.LogDebug($"RhinoBridge: Response already queued for retry, skipping duplicate (RequestId={message.RequestId})");
                            }
                        }
                    }
                    else if (message.Type == MironoMessageType.Event)
                    {
                        // Events are queued without RequestId — use command name as the dedup key to avoid
                        // accumulating duplicate stale events (keep only the latest payload per command).
                        lock (_pendingResponsesLock)
                        {
                            // Events have no RequestId, so the command name is the duplicate key.
                            // Example: a queue of [event a (old), response 7, event b] plus a new
                            // event a becomes [response 7, event b, event a (new)], moving that
                            // event to the back.
                            var existingEvent = _pendingResponses.FirstOrDefault(m =>
                                m.Type == MironoMessageType.Event && m.Command == message.Command);
                            if (existingEvent != null)
                            {
                                // Replace the queued event with the latest payload
                                var newQueue = new Queue<BridgeMessage>();
                                // The queue is rebuilt without the older events for this command,
                                // keeping the order of everything else.
                                while (_pendingResponses.Count > 0)
                                {
                                    var item = _pendingResponses.Dequeue();
                                    if (item.Type != MironoMessageType.Event || item.Command != message.Command)
                                        newQueue.Enqueue(item);
                                }
                                foreach (var item in newQueue) _pendingResponses.Enqueue(item);
                                _pendingResponses.Enqueue(message);
                                PanelLogger.LogInfo($"RhinoBridge: Replaced queued event (Command={message.Command})");
                            }
                            else
                            {
                                _pendingResponses.Enqueue(message);
                                PanelLogger.LogInfo($"RhinoBridge: Queued event for retry (Command={message.Command})");
                            }
                            // A drain is triggered, but it returns at once while IsReady is false.
                            _ = Task.Run(async () =>
                            {
                                await ProcessPendingResponsesAsync();
                            });
                        }
                    }
                    // Messages of other types, such as requests, are neither sent nor queued while
                    // not ready.
                    return Task.CompletedTask;
                }

                // Use PostWebMessageAsJson for direct native communication
                // Falls back to ExecuteScript for events or if WebView2 not available
                var json = System.Text.Json.JsonSerializer.Serialize(message, _jsonSerializeOptions);

                // Log ALL outgoing messages with size and command
                PanelLogger.LogDebug($"RhinoBridge: [SEND] {message.Type} Command={message.Command ?? "null"} ReqId={message.RequestId ?? "null"} len={json.Length} tid={System.Threading.Thread.CurrentThread.ManagedThreadId}");

                // Try PostWebMessageAsJson first (proper WebView2 API)
                bool sendSucceeded = false;
                // Events always go through the ExecuteScript path, even when CoreWebView2 is
                // present, because only that path reaches window.__mironoBridge__.onMessage, which
                // dispatches them as 'mirono:' CustomEvents.
                bool skipWebView2 = message.Type == MironoMessageType.Event
                    || /* WebView2 path */ _coreWebView2 == null;

                // True only for non-event messages while a core is held.
                if (_coreWebView2 != null && !skipWebView2)
                {
                    try
                    {
                        // sendSucceeded becomes true once the post is handed to InvokeOnUiThread
                        // or made directly; a failure inside the UI-thread action is only logged
                        // and is not queued for retry.
                        bool wasInvokeRequired = RhinoApp.InvokeRequired;
                        if (wasInvokeRequired)
                        {
                            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() => 
                            {
                                try 
                                {
                                    // SAFELY get reference under lock first
                                    Microsoft.Web.WebView2.Core.CoreWebView2? core;
                                    // The field is read again under _lock on the UI thread,
                                    // because crash handlers may have nulled it since the check.
                                    lock(_lock) { core = _coreWebView2; }
                                    core?.PostWebMessageAsJson(json);
                                } 
                                catch (Exception ex) 
                                {
                                    PanelLogger.LogWarn($"RhinoBridge: PostWebMessageAsJson [UI thread] failed: {ex.Message}");
                                }
                            }));
                        }
                        else
                        {
                            // Already on the UI thread: the post is made directly.
                            _coreWebView2.PostWebMessageAsJson(json);
                        }
                        sendSucceeded = true;
                        PanelLogger.LogDebug("RhinoBridge: [SEND VIA PostWebMessageAsJson] Command=" + message.Command);
                    }
                    catch (Exception postEx)
                    {
                        PanelLogger.LogWarn($"RhinoBridge: PostWebMessageAsJson failed: {postEx.Message}");
                        sendSucceeded = false;
                    }
                }
                else
                {
                    // ExecuteScript path (events, or WebView2 direct messaging not available)
                    PanelLogger.LogDebug($"RhinoBridge: Using ExecuteScript for {message.Type} Command={message.Command}");
                    // Escaping for a single-quoted JavaScript literal; backslashes are doubled
                    // first so that later escapes are not doubled again. Example: a JSON escape \n
                    // (backslash, n) becomes \\n in the literal, the literal turns it back into
                    // \n, and JSON.parse yields a newline.
                    try
                    {
                        // Escape the JSON for JavaScript single-quoted string
                        var escapedJson = json
                            .Replace("\\", "\\\\")
                            .Replace("'", "\\'")
                            .Replace("\n", "\\n")
                            .Replace("\r", "\\r")
                            .Replace("\t", "\\t");

                        // Call JavaScript bridge handler with the message
                        var script = $@"(function(){{ try {{ var msg = JSON.parse('{escapedJson}'); return (window.__mironoBridge__ && window.__mironoBridge__.onMessage) ? (window.__mironoBridge__.onMessage(msg) ? 'true' : 'true') : 'false'; }} catch(e) {{ console.error('[MironoBridge] Script error:', e); return 'true'; }} }})()";
                        // ExecuteScript only queues the script, so true means accepted for
                        // execution, not that onMessage ran.
                        sendSucceeded = ExecuteScript(script);

                        if (sendSucceeded)
                        {
                            PanelLogger.LogDebug($"RhinoBridge: [SEND VIA ExecuteScript queue] Command={message.Command}");
                        }
                    }
                    catch (Exception scriptEx)
                    {
                        // Only an exception while building or queuing the script lands here.
                        PanelLogger.LogWarn($"RhinoBridge: ExecuteScript fallback failed: {scriptEx.Message}");
                        sendSucceeded = false;

                        // Queue event for retry if ExecuteScript also fails
                        if (message.Type == MironoMessageType.Event)
                        {
                            // _pendingEvents is filled only here; FlushQueuedEventsAsync empties
                            // it after host-object setup, and a navigation reset clears it.
                            lock (_pendingResponsesLock)
                            {
                                _pendingEvents.Enqueue(message);
                                PanelLogger.LogDebug($"RhinoBridge: [QUEUED EVENT] Event queued for retry (Command={message.Command})");
                            }
                        }
                    }
                }

                // Covers serialization and dispatch only; the script itself may still be waiting
                // in the queue.
                var sendDuration = (DateTime.Now - sendStartTime).TotalMilliseconds;

                if (sendSucceeded)
                {
                    // Only log slow sends
                    if (sendDuration > 100)
                    {
                        // Sends that take more than 100 ms are reported as slow.
                        PanelLogger.LogWarn($"RhinoBridge: [SLOW SEND] {message.Command} took {sendDuration:F0}ms");
                    }
                }
                else
                {
                    // Log failed send
                    PanelLogger.LogToBridgeConnectionLog($"FAILED TO SEND: PostWebMessageAsJson failed for Command={message.Command}, RequestId={message.RequestId} after {sendDuration:F2}ms", "SendToJs", "ERROR");
                    // Only responses are kept for retry on failure; events are dropped.
                    PanelLogger.LogError($"RhinoBridge: [FAILED TO SEND] PostWebMessageAsJson failed for Command={message.Command}, RequestId={message.RequestId} after {sendDuration:F2}ms");

                    // Queue response messages (type=1) for retry
                    if (message.Type == MironoMessageType.Response && !string.IsNullOrEmpty(message.RequestId))
                    {
                        // Same duplicate-checked queueing as in the not-ready branch.
                        lock (_pendingResponsesLock)
                        {
                            if (!_pendingRequestIds.Contains(message.RequestId))
                            {
                                _pendingResponses.Enqueue(message);
                                _pendingRequestIds.Add(message.RequestId);
                                PanelLogger.LogInfo($"RhinoBridge: [QUEUED FOR RETRY] Response queued after send failure (RequestId={message.RequestId}, Command={message.Command})");
                                // Trigger retry in background
                                _ = Task.Run(async () =>
                                {
                                    await ProcessPendingResponsesAsync();
                                });
                            }
                            else
                            {
                                PanelLogger.LogDebug($"RhinoBridge: Response already queued for retry, skipping duplicate (RequestId={message.RequestId})");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any unexpected error is logged with its inner exception and stack trace.
                var sendDuration = (DateTime.Now - sendStartTime).TotalMilliseconds;
                PanelLogger.LogToBridgeConnectionLog($"Error sending message to JS after {sendDuration:F2}ms (Command={message.Command}, RequestId={message.RequestId}): {ex.Message}", "SendToJs", "ERROR");
                PanelLogger.LogError($"RhinoBridge: Error sending message to JS after {sendDuration:F2}ms (Command={message.Command}, RequestId={message.RequestId}): {ex.Message}");
                if (ex.StackTrace != null)
                {
                    PanelLogger.LogError($"RhinoBridge: Stack trace: {ex.StackTrace}");
                }
                if (ex.InnerException != null)
                {
                    PanelLogger.LogError($"RhinoBridge: Inner exception: {ex.InnerException.Message}");
                }

                // Queue response messages (type=1) for retry even if PostMessage fails
                if (message.Type == MironoMessageType.Response && !string.IsNullOrEmpty(message.RequestId))
                {
                    // Responses are queued even after an exception; the id set keeps them from
                    // being duplicated.
                    lock (_pendingResponsesLock)
                    {
                        if (!_pendingRequestIds.Contains(message.RequestId))
                        {
                            _pendingResponses.Enqueue(message);
                            _pendingRequestIds.Add(message.RequestId);
                        }
                    }
                    // Logged, and a drain started, whether or not the id was already queued.
                    PanelLogger.LogInfo($"RhinoBridge: [QUEUED FOR RETRY] Response queued after exception (RequestId={message.RequestId}, Command={message.Command})");
                    _ = Task.Run(async () =>
                    {
                        await ProcessPendingResponsesAsync();
                    });
                }
            }
            // Every path returns the same completed task, so callers cannot tell delivery from
            // queuing.
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Sends a message to JavaScript with timeout to prevent indefinite blocking.
        /// If the send takes longer than timeout, the message is queued for retry.
        /// </summary>
        private async Task SendToJsAsyncWithTimeout(BridgeMessage message, int timeoutMs)
        {
            // Races the send against a timer; since SendToJsAsync completes synchronously, the
            // send task normally wins. A timeout or an exception queues the message for retry, but
            // only when it has a RequestId, so events are never requeued here.
            try
            {
                var sendTask = SendToJsAsync(message);
                var timeoutTask = Task.Delay(timeoutMs);

                var completedTask = await Task.WhenAny(sendTask, timeoutTask);
                if (completedTask == timeoutTask)
                {
                    // Timeout - queue for retry
                    PanelLogger.LogToBridgeConnectionLog($"TIMEOUT: SendToJsAsync timed out after {timeoutMs}ms for Command={message.Command}, RequestId={message.RequestId} - queuing for retry", "SendToJs", "ERROR");
                    PanelLogger.LogWarn($"RhinoBridge: [TIMEOUT] SendToJsAsync timed out after {timeoutMs}ms for Command={message.Command}, RequestId={message.RequestId} - queuing for retry");

                    lock (_pendingResponsesLock)
                    {
                        // Queued only with a RequestId that is not already waiting.
                        if (!string.IsNullOrEmpty(message.RequestId) && !_pendingRequestIds.Contains(message.RequestId))
                        {
                            _pendingResponses.Enqueue(message);
                            _pendingRequestIds.Add(message.RequestId);
                            _ = Task.Run(async () => await ProcessPendingResponsesAsync());
                        }
                    }
                }
                else
                {
                    // Send completed - check if it faulted
                    try
                    {
                        // Awaiting the finished task surfaces any fault it holds.
                        await sendTask; // Observe exceptions
                    }
                    catch (Exception sendEx)
                    {
                        PanelLogger.LogError($"RhinoBridge: [SEND FAILED] SendToJsAsync threw exception for Command={message.Command}, RequestId={message.RequestId}: {sendEx.Message}");
                        // Queue for retry on exception
                        lock (_pendingResponsesLock)
                        {
                            if (!string.IsNullOrEmpty(message.RequestId) && !_pendingRequestIds.Contains(message.RequestId))
                            {
                                _pendingResponses.Enqueue(message);
                                _pendingRequestIds.Add(message.RequestId);
                                _ = Task.Run(async () => await ProcessPendingResponsesAsync());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the race itself are queued without starting a drain.
                PanelLogger.LogError($"RhinoBridge: [ERROR] SendToJsAsyncWithTimeout failed for Command={message.Command}, RequestId={message.RequestId}: {ex.Message}");
                lock (_pendingResponsesLock)
                {
                    if (!string.IsNullOrEmpty(message.RequestId) && !_pendingRequestIds.Contains(message.RequestId))
                    {
                        _pendingResponses.Enqueue(message);
                        _pendingRequestIds.Add(message.RequestId);
                    }
                }
            }
        }

        /// <summary>
        /// Drains the response retry queue, one run at a time: the flag is taken under the lock and
        /// released in the finally. Messages that fail again are requeued by the send path, which
        /// also starts another drain; that nested call returns at once while this run is active, so
        /// such messages wait for the next trigger.
        /// </summary>
        private async Task ProcessPendingResponsesAsync()
        {
            // Prevent recursive calls
            lock (_pendingResponsesLock)
            {
                if (_isProcessingPendingResponses)
                {
                    PanelLogger.LogDebug("RhinoBridge: [RETRY QUEUE] ProcessPendingResponsesAsync already running, skipping duplicate call");
                    return;
                }
                _isProcessingPendingResponses = true;
            }

            try
            {
                // When not ready, the queue is left untouched and this run ends; the readiness
                // paths start a new drain later.
                if (!IsReady || _webView == null)
                {
                    return;
                }

                // Take all pending responses (avoid endless retry loop if some fail again)
                List<BridgeMessage> responsesToProcess;
                lock (_pendingResponsesLock)
                {
                    if (_pendingResponses.Count == 0)
                    {
                        return;
                    }
                    // The queue and the id set are cleared together, so a message that fails
                    // during this pass can be queued again. The copy is then reordered with a
                    // stable sort that moves selectobjects responses first; example: [response a,
                    // response selectobjects, event b] becomes [response selectobjects, response
                    // a, event b].
                    responsesToProcess = new List<BridgeMessage>(_pendingResponses);
                    _pendingResponses.Clear();
                    _pendingRequestIds.Clear();
                }

                // Process selection-related responses FIRST
                responsesToProcess = responsesToProcess.OrderBy(m => 
                    m.Command?.ToLower() == "selectobjects" ? 0 : 1).ToList();

                // The count includes events that were parked in this queue while the bridge was
                // not ready.
                PanelLogger.LogInfo($"RhinoBridge: [RETRY QUEUE] Processing {responsesToProcess.Count} pending responses (selection responses prioritized)");

                int deliveredCount = 0;
                int failedCount = 0;

                foreach (var message in responsesToProcess)
                {
                    try
                    {
                        // Priority messages get a shorter timeout and no throttle delay
                        bool isSelectionResponse = message.Command?.ToLower() == "selectobjects";
                        // Selection responses get 1000 ms and no pause afterwards; others get 2000
                        // ms and a 20 ms pause.
                        var timeoutMs = isSelectionResponse ? 1000 : MinInjectionIntervalMs;

                        PanelLogger.LogDebug($"RhinoBridge: [RETRY] Attempting to deliver queued response Command={message.Command}, RequestId={message.RequestId}");
                        // Sends one message at a time in the sorted order.
                        await SendToJsAsyncWithTimeout(message, timeoutMs);
                        // Counts each message whose send call returned without throwing, including
                        // ones the send path requeued.
                        deliveredCount++;

                        // Small delay between retries to avoid overwhelming the bridge (except priority messages)
                        await Task.Delay(isSelectionResponse ? 0 : 20);
                    }
                    catch (Exception retryEx)
                    {
                        // Reached only if the send or the pause throws; the message is requeued if
                        // its id is not already queued.
                        failedCount++;
                        PanelLogger.LogError($"RhinoBridge: [RETRY FAILED] Failed to retry message Command={message.Command}, RequestId={message.RequestId}: {retryEx.Message}");
                        // Re-queue failed message for next retry (but don't process it now to avoid blocking)
                        lock (_pendingResponsesLock)
                        {
                            if (!string.IsNullOrEmpty(message.RequestId) && !_pendingRequestIds.Contains(message.RequestId))
                            {
                                _pendingResponses.Enqueue(message);
                                _pendingRequestIds.Add(message.RequestId);
                            }
                        }
                    }
                }

                // Delivered and Failed reflect only exceptions seen by this loop.
                PanelLogger.LogInfo($"RhinoBridge: [RETRY QUEUE] Finished processing queue. Delivered={deliveredCount}, Failed={failedCount}");
            }
            finally
            {
                lock (_pendingResponsesLock)
                {
                    // Released on every exit, including the not-ready and empty-queue returns.
                    _isProcessingPendingResponses = false;
                }
            }
        }

        /// <summary>
        /// Process queued events (type=2) with bounded execution.
        /// Events were queued when script delivery failed.
        /// </summary>
        private async Task FlushQueuedEventsAsync()
        {
            // Runs after host-object setup and returns at once while no core is held; events are
            // sent in their original order.
            if (_coreWebView2 == null)
                return;

            List<BridgeMessage> eventsToSend;
            lock (_pendingResponsesLock)
            {
                if (_pendingEvents.Count == 0)
                    return;
                
                // The queue is emptied before sending, so events queued during the flush wait for
                // the next one.
                eventsToSend = new List<BridgeMessage>(_pendingEvents);
                _pendingEvents.Clear();
            }

            PanelLogger.LogInfo($"RhinoBridge: [FLUSH EVENTS] Flushing {eventsToSend.Count} queued events");

            foreach (var message in eventsToSend)
            {
                try
                {
                    // Events have no RequestId, so a timeout or failure in
                    // SendToJsAsyncWithTimeout does not requeue them.
                    await SendToJsAsyncWithTimeout(message, MinInjectionIntervalMs);
                    PanelLogger.LogDebug($"RhinoBridge: [FLUSHED EVENT] Successfully sent queued event Command={message.Command}");
                }
                catch (Exception ex)
                {
                    PanelLogger.LogWarn($"RhinoBridge: [FLUSH FAILED] Failed to send queued event Command={message.Command}: {ex.Message}");
                    // Don't re-queue events - they're time-sensitive state changes
                }
            }

            PanelLogger.LogInfo($"RhinoBridge: [FLUSH EVENTS] Finished flushing {eventsToSend.Count} events");
        }

        /// <summary>
        /// Error replies use the reserved command bridge.error; the page rejects the matching
        /// promise with payload.error, so BridgeErrorPayload must serialize Error as 'error', which
        /// the camelCase options do.
        /// </summary>
        private async Task SendErrorResponseAsync(string? requestId, string error, string? details = null)
        {
            PanelLogger.LogError($"RhinoBridge: [SENDING ERROR RESPONSE] RequestId={requestId ?? "null"}, Error={error}");
            if (!string.IsNullOrEmpty(details))
            {
                PanelLogger.LogError($"RhinoBridge: Error details: {details}");
            }
            // Typed as a response so the page's onMessage treats it as the answer to the pending
            // request.
            var errorMessage = new BridgeMessage
            {
                Type = MironoMessageType.Response,
                RequestId = requestId,
                Command = "bridge.error",
                Payload = new BridgeErrorPayload
                {
                    Error = error,
                    Details = details
                }
            };
            // Goes through the normal send path, so it can also be queued for retry.
            await SendToJsAsync(errorMessage);
        }

        /// <summary>
        /// Sends a response for the given request to JavaScript.
        /// Ignored when the RequestId is null or empty.
        /// </summary>
        public async Task SendResponseAsync(string? requestId, string command, object? payload)
        {
            // Responses without a RequestId cannot be matched by the page, so they are dropped
            // with a warning.
            if (string.IsNullOrEmpty(requestId))
            {
                PanelLogger.LogWarn($"RhinoBridge: SendResponseAsync called with null/empty RequestId for command '{command}'");
                return;
            }

            // Type Response tells the page's onMessage to settle the promise under this RequestId.
            var message = new BridgeMessage
            {
                Type = MironoMessageType.Response,
                RequestId = requestId,
                Command = command,
                Payload = payload
            };
            await SendToJsAsync(message);
        }

        /// <summary>
        /// Sends an event initiated by C# to JavaScript.
        /// </summary>
        public async Task SendEventAsync(string command, object? payload = null)
        {
            // Events carry no RequestId, so the not-ready queue deduplicates them by command and
            // keeps only the latest payload.
            var message = new BridgeMessage
            {
                Type = MironoMessageType.Event,
                RequestId = null, // Events don't have RequestIds as they're initiated by C#
                Command = command,
                Payload = payload
            };
            // Events always take the script path, which the page turns into a CustomEvent named
            // with the command.
            await SendToJsAsync(message);
        }

        /// <summary>
        /// Returns the script used by every injection path and by the persistent registration. It
        /// exits if a real bridge already exists. send numbers requests js_1, js_2 and so on, keeps
        /// a promise per id with a 30000 ms default timeout, and delivers the JSON URI-encoded by
        /// navigating to the marker address, which OnDocumentLoading cancels and parses. onMessage
        /// settles promises for responses, rejecting on bridge.error, dispatches events as
        /// 'mirono:' plus the command on the next tick, and returns true in every case.
        /// </summary>
        private string GetJavaScriptBridgeCode()
        {
            // Minimal bridge for URL-based transport
            return @"
// ================================================================
// NORMERO BRIDGE - URL-BASED TRANSPORT
// For Eto.Forms WebView where WebView2 Host Object is not accessible
// ================================================================
(function() {
  'use strict';

  // Check if bridge already exists (prevent duplicate initialization)
  if (window.__mironoBridge__ && window.__mironoBridge__.__isReal) {
    console.log('[MironoBridge] Bridge already initialized, skipping');
    return;
  }

  const pendingRequests = new Map();
  let nextRequestId = 1;
  const PROTOCOL_VERSION = 1;

  function makeRequestId() {
    return 'js_' + (nextRequestId++);
  }

  function sendRaw(message) {
    try {
      var messageJson = typeof message === 'string' ? message : JSON.stringify(message);

      // URL-based transport for Rhino 8+ Eto.Forms WebView
      // C# intercepts via DocumentLoading event and cancels navigation
      window.location = 'http://rhino-internal-command/balamessage~' + encodeURIComponent(messageJson);
    } catch (err) {
      console.error('[MironoBridge] Send error:', err);
      throw err;
    }
  }

  // Public API
  window.__mironoBridge__ = {
    __isReal: true,

    // Promise-based request/response API
    send: function(command, payload, options) {
      var requestId = makeRequestId();
      var timeoutMs = (options && options.timeoutMs) || 30000;

      var msg = {
        protocolVersion: PROTOCOL_VERSION,
        type: 'request',
        command: command,
        requestId: requestId,
        payload: payload || null,
      };

      return new Promise(function(resolve, reject) {
        var timeoutId = setTimeout(function() {
          pendingRequests.delete(requestId);
          reject(new Error('RhinoBridge request timeout (' + command + ', ' + requestId + ')'));
        }, timeoutMs);

        pendingRequests.set(requestId, { resolve: resolve, reject: reject, timeoutId: timeoutId });
        sendRaw(msg);
      });
    },

    // Fire-and-forget API
    fireAndForget: function(command, payload) {
      var msg = {
        protocolVersion: PROTOCOL_VERSION,
        type: 'request',
        command: command,
        requestId: null,
        payload: payload || null,
      };
      sendRaw(msg);
    },

    // Inbound message handler (called by C# via ExecuteScript)
    // Must return true so C# does not treat event delivery as failure (ExecuteScript expects 'true').
    // Events are dispatched in setTimeout(0) so the script returns immediately and C# does not block
    // waiting for React/handlers (avoids UI thread deadlock and 5s timeouts).
    onMessage: function(msg) {
      try {
        if (!msg || typeof msg !== 'object') return true;

        // Handle responses (sync - caller is waiting)
        if (msg.type === 'response' && msg.requestId) {
          var entry = pendingRequests.get(msg.requestId);
          if (!entry) return true;

          pendingRequests.delete(msg.requestId);
          clearTimeout(entry.timeoutId);

          if (msg.command === 'bridge.error') {
            entry.reject(new Error((msg.payload && msg.payload.error) || 'Unknown bridge error'));
          } else {
            entry.resolve(msg.payload);
          }
          return true;
        }

        // Handle events - defer dispatch so this script returns immediately (prevents UI deadlock)
        if (msg.type === 'event') {
          var cmd = msg.command;
          var payload = msg.payload;
          setTimeout(function() {
            try {
              window.dispatchEvent(new CustomEvent('mirono:' + cmd, { detail: payload }));
            } catch (e) {
              console.error('[MironoBridge] Event handler error:', e);
            }
          }, 0);
        }
        return true;
      } catch (e) {
        console.error('[MironoBridge] onMessage error:', e);
        return true;
      }
    },
  };

  console.log('[MironoBridge] URL-based bridge initialized');
  console.log('[MironoBridge] Transport: URL navigation (http://rhino-internal-command/balamessage~...)');
})();
";
        }

        /// <summary>
        /// Starts a background task that polls for the Next.js server to be ready,
        /// then navigates to the actual UI.
        /// </summary>
        private void LoadLoadingPageAndNavigateWhenReady(Uri appUri)
        {
            // Does nothing once this panel has navigated; the poll runs in Task.Run, so Initialize
            // returns immediately.
            if (_webView == null) return;

            lock (_lock)
            {
                if (_hasNavigatedToApp)
                {
                    PanelLogger.LogInfo("RhinoBridge: Already navigated to app, skipping duplicate navigation");
                    return;
                }
            }

            // Read only for the log line; each poll reads AppUrl again.
            var expectedUrl = Normero.Core.Infrastructure.Services.UIServerManager.Instance.AppUrl;
            PanelLogger.LogToBridgeConnectionLog($"Polling for UI readiness at {expectedUrl}", "LoadPage", "INIT");

            // Start background task to poll for server readiness
            _ = Task.Run(async () =>
            {
                try
                {
                    // One HttpClient for the whole poll, disposed when the loop ends.
                    using (var client = new System.Net.Http.HttpClient())
                    {
                        // Each request may take up to 2 s and each miss adds 250 ms, so the 120
                        // tries take at least 30 s when requests fail fast and up to 120 × 2.25 s
                        // = 270 s when every one times out.
                        client.Timeout = TimeSpan.FromSeconds(2);
                        
                        // Poll for up to 30 seconds (120 * 250ms)
                        // Local Next.js dev server can take 15-20s to fully start on first build.
                        for (int i = 0; i < 120; i++)
                        {
                            // Check if we've already navigated
                            lock (_lock)
                            {
                                // Another poll for this panel may already have navigated.
                                if (_hasNavigatedToApp) return;
                            }
                            
                            try
                            {
                                // Re-read AppUrl on each iteration: UIServerManager.EnsureRunningAsync
                                // may switch from remote to local fallback mid-poll, changing the URL.
                                var currentUrl = Normero.Core.Infrastructure.Services.UIServerManager.Instance.AppUrl;
                                // A non-success status and an exception both count as not ready
                                // and lead to the next try.
                                var response = await client.GetAsync(currentUrl);
                                if (response.IsSuccessStatusCode)
                                {
                                    // Server is ready! Navigate on UI thread
                                    lock (_lock)
                                    {
                                        // Check and set under one lock, so only one poll loop can
                                        // navigate.
                                        if (_hasNavigatedToApp) return;
                                        _hasNavigatedToApp = true; // Mark navigating INSIDE lock to prevent race
                                    }
                                    
                                    // i × 250 counts only the pauses, not request time; example:
                                    // success on the fifth try (i = 4) logs 1000 ms.
                                    PanelLogger.LogToBridgeConnectionLog($"UI is ready after {i * 250}ms at {currentUrl}, navigating to app", "LoadPage", "INIT");
                                    
                                    Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
                                    {
                                        // AppUrl is read once more on the UI thread, so the view
                                        // gets the value current at navigation time.
                                        if (_webView != null)
                                        {
                                            var url = Normero.Core.Infrastructure.Services.UIServerManager.Instance.AppUrl;
                                            _webView.Url = new Uri(url);
                                            PanelLogger.LogInfo($"RhinoBridge: Navigated to {url}");
                                        }
                                    }));

                                    // Watchdog: if bridge isn't ready 5s after navigation,
                                    // NavigationCompleted likely fired before our handler was subscribed.
                                    // Force injection directly — bypasses all Eto DocumentLoaded dependencies.
                                    _ = Task.Run(async () =>
                                    {
                                        await Task.Delay(5000);
                                        bool stillNotReady;
                                        lock (_lock) { stillNotReady = !_isReady; }
                                        // 5000 ms after the navigation was queued, a bridge that
                                        // is still not ready gets ForceInjectBridgeFallback on the
                                        // UI thread.
                                        if (stillNotReady)
                                        {
                                            PanelLogger.LogWarn("[RhinoBridge] Watchdog: bridge not ready 5s after navigation — triggering ForceInjectBridgeFallback");
                                            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() => ForceInjectBridgeFallback()));
                                        }
                                    });

                                    // Leaves the loop after starting navigation and the watchdog.
                                    return;
                                }
                            }
                            catch
                            {
                                // Not ready yet, keep polling
                            }
                            
                            // 250 ms pause between tries, in addition to the request time.
                            await Task.Delay(250);
                        }
                        
                        // If we get here, server never became ready
                        PanelLogger.LogWarn("RhinoBridge: Server did not respond after 30 seconds");
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"RhinoBridge: Error polling for server: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Executes JavaScript in the web view (queued for async execution to prevent blocking).
        /// </summary>
        public bool ExecuteScript(string script)
        {
            // Public entry to the serial script queue. Returns false when the view is missing or
            // the bridge is not ready; otherwise the script is enqueued and true returned before
            // it runs, and its result goes only to the ScriptTask.
            try
            {
                PanelLogger.LogToBridgeConnectionLog($"ExecuteScript called: Script length={script.Length} chars, IsReady={IsReady}, WebView null={_webView == null}", "ExecuteScript", "SEND");
                PanelLogger.LogDebug($"RhinoBridge: ExecuteScript CALLED - Script length: {script.Length} chars, IsReady: {IsReady}, WebView null: {_webView == null}");
                
                if (_webView == null)
                {
                    PanelLogger.LogToBridgeConnectionLog("ExecuteScript - WebView is NULL, cannot execute script", "ExecuteScript", "ERROR");
                    PanelLogger.LogWarn("RhinoBridge: ExecuteScript - WebView is NULL, cannot execute script");
                    return false;
                }
                
                if (!IsReady)
                {
                    PanelLogger.LogToBridgeConnectionLog("ExecuteScript - WebView not ready (IsReady=false), cannot execute script", "ExecuteScript", "ERROR");
                    PanelLogger.LogWarn("RhinoBridge: ExecuteScript - WebView not ready (IsReady=false), cannot execute script");
                    return false;
                }
                
                // Queue script for async execution (prevents blocking)
                var scriptTask = new ScriptTask
                {
                    Script = script,
                    QueueTime = DateTime.Now
                };
                // ConcurrentQueue lets any thread enqueue while the processor dequeues.
                _scriptQueue.Enqueue(scriptTask);
                // Every call starts a processor task; extra ones return at once while one is
                // draining, and the running one picks up scripts added meanwhile.
                PanelLogger.LogDebug($"RhinoBridge: ExecuteScript - Queued script (queue size: {_scriptQueue.Count})");
                
                // Process queue asynchronously (non-blocking)
                _ = Task.Run(() => ProcessScriptQueueAsync());
                
                // Return true immediately (script will execute asynchronously)
                return true;
            }
            catch (Exception ex)
            {
                PanelLogger.LogToBridgeConnectionLog($"ExecuteScript ERROR - {ex.Message}, Type: {ex.GetType().Name}", "ExecuteScript", "ERROR");
                PanelLogger.LogError($"RhinoBridge: ExecuteScript ERROR - {ex.Message}");
                PanelLogger.LogError($"RhinoBridge: ExecuteScript ERROR - Exception type: {ex.GetType().Name}");
                if (ex.InnerException != null)
                {
                    PanelLogger.LogError($"RhinoBridge: ExecuteScript ERROR - Inner exception: {ex.InnerException.Message}");
                }
                if (ex.StackTrace != null)
                {
                    PanelLogger.LogError($"RhinoBridge: ExecuteScript stack trace: {ex.StackTrace}");
                }
                // Any exception during queuing is logged and reported as false.
                return false;
            }
        }

        /// <summary>
        /// Load URL in web view.
        /// </summary>
        public void LoadUrl(string url)
        {
            // new Uri throws on a relative or malformed string, and that exception reaches the
            // caller.
            if (_webView != null)
            {
                _webView.Url = new Uri(url);
            }
        }

        /// <summary>
        /// Load local app from file path.
        /// </summary>
        public void LoadLocalApp(string indexHtmlPath)
        {
            if (_webView != null)
            {
                // An absolute file path is turned into a file URI by new Uri; a relative path
                // throws.
                _webView.Url = new Uri(indexHtmlPath);
            }
        }

        /// <summary>
        /// Sends a message using the async Bridge pattern.
        /// </summary>
        public async Task<bool> SendMessageAsync(string command, object? payload)
        {
            // True means the event reached SendToJsAsync, which may have parked it for retry
            // rather than delivered it.
            try
            {
                // Send message using SendEventAsync
                // RequestId will be null for events initiated by C#
                await SendEventAsync(command, payload);
                return true;
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"RhinoBridge: Error in SendMessageAsync: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Verifies that the WebView is ready and has the bridge properly injected.
        /// Performs step-by-step verification of all critical components.
        /// </summary>
        public async Task<bool> VerifyConnectionAsync()
        {
            // Run synchronous verification on background thread to avoid blocking
            return await Task.Run(() => VerifyConnection());
        }

        /// <summary>
        /// Verifies that the WebView is ready and has the bridge properly injected.
        /// Performs step-by-step verification of all critical components.
        /// </summary>
        public bool VerifyConnection()
        {
            // Five checks in order; any failure returns false at once, while the missing-handler
            // step only warns.
            PanelLogger.LogToBridgeConnectionLog("Starting step-by-step connection verification", "VerifyConnection", "VERIFY");

            // Step 1: Verify WebView exists
            if (_webView == null)
            {
                // No view means Initialize has not run or the panel was cleared.
                PanelLogger.LogToBridgeConnectionLog("Step 1 FAILED - WebView is null", "VerifyConnection", "VERIFY");
                return false;
            }
            PanelLogger.LogToBridgeConnectionLog("Step 1 PASSED - WebView exists", "VerifyConnection", "VERIFY");

            // Step 2: Verify WebView has URL set
            if (_webView.Url == null || string.IsNullOrEmpty(_webView.Url.ToString()))
            {
                // An unset URL means navigation has not happened yet.
                PanelLogger.LogToBridgeConnectionLog("Step 2 FAILED - WebView URL is not set", "VerifyConnection", "VERIFY");
                return false;
            }
            PanelLogger.LogToBridgeConnectionLog($"Step 2 PASSED - WebView URL is set: {_webView.Url}", "VerifyConnection", "VERIFY");

            // Step 3: Verify JavaScript bridge code is injected by checking for window.external
            try
            {
                // This checks window.external.invoke. The injected bridge defines
                // window.__mironoBridge__ and never sets window.external.invoke, so the check
                // follows from what the page itself provides.
                var bridgeCheck = _webView.ExecuteScript("typeof window.external !== 'undefined' && typeof window.external.invoke === 'function' ? 'true' : 'false'");
                // Any result other than exactly true fails the check.
                if (bridgeCheck != "true")
                {
                    PanelLogger.LogToBridgeConnectionLog("Step 3 FAILED - JavaScript bridge code not injected", "VerifyConnection", "VERIFY");
                    return false;
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogToBridgeConnectionLog($"Step 3 FAILED - Error checking bridge injection: {ex.Message}", "VerifyConnection", "VERIFY");
                return false;
            }
            PanelLogger.LogToBridgeConnectionLog("Step 3 PASSED - JavaScript bridge code is injected", "VerifyConnection", "VERIFY");

            // Step 4: Check if we detected a message handler
            if (string.IsNullOrEmpty(_activeMessageHandler))
            {
                // A missing handler name is only a warning; verification continues.
                PanelLogger.LogToBridgeConnectionLog("Step 4 WARNING - No active message handler detected", "VerifyConnection", "VERIFY");
            }
            else
            {
                PanelLogger.LogToBridgeConnectionLog($"Step 4 PASSED - Active message handler: {_activeMessageHandler}", "VerifyConnection", "VERIFY");
            }

            // Step 5: Test message sending (send a test message)
            try
            {
                // A Request-type message sent to the page: onMessage ignores types other than
                // response and event, and while not ready SendToJsAsync drops it.
                var testMessage = new BridgeMessage
                {
                    Type = MironoMessageType.Request,
                    RequestId = "test-verify",
                    Command = "console.log",
                    Payload = new { level = "info", message = "Connection verification test" }
                };
                
                PanelLogger.LogToBridgeConnectionLog("Step 5 - Sending test message", "VerifyConnection", "VERIFY");
                // Fire and forget for verification
                _ = SendToJsAsync(testMessage);
                // SendToJsAsync catches its own errors, so this step reports success whenever the
                // call returns.
                PanelLogger.LogToBridgeConnectionLog("Step 5 PASSED - Test message sent successfully", "VerifyConnection", "VERIFY");
            }
            catch (Exception ex)
            {
                PanelLogger.LogToBridgeConnectionLog($"Step 5 FAILED - Error sending test message: {ex.Message}", "VerifyConnection", "VERIFY");
                return false;
            }

            // True reflects the checks above only; it is not a round trip through the page.
            PanelLogger.LogToBridgeConnectionLog("All verification steps completed successfully", "VerifyConnection", "VERIFY");
            return true;
        }

        /// <summary>
        /// Updates connection state and logs the change.
        /// </summary>
        private void UpdateConnectionState(ConnectionState newState, string? reason = null)
        {
            // Changes and logs only on a real change; it takes no lock, so callers that need
            // consistency hold _lock around it.
            if (_connectionState != newState)
            {
                var oldState = _connectionState;
                _connectionState = newState;
                var reasonText = reason != null ? $" (Reason: {reason})" : "";
                PanelLogger.LogToBridgeConnectionLog($"Connection state changed: {oldState} → {newState}{reasonText}", "StateChange", "CONNECTION");
            }
        }

        /// <summary>
        /// Starts periodic health checks to ensure bridge code remains injected.
        /// </summary>
        private async Task StartPeriodicHealthChecks()
        {
            // Wait a bit after initial injection before starting health checks
            await Task.Delay(5000);

            // The loop runs while ready; after a 5 s start delay each pass waits 300000 ms, so the
            // first check comes about 305 s after injection. It ends the first time IsReady is
            // false at the loop test, and each successful DocumentLoaded injection starts one such
            // loop.
            while (IsReady && _webView != null)
            {
                try
                {
                    await Task.Delay(300000); // 5 minutes

                    // Check if we're still ready (might have changed)
                    if (_webView != null && IsReady)
                    {
                        try
                        {
                            // The script returns the string 'true' or 'false';
                            // ExecuteScriptDirectAsync reports true when the result contains true,
                            // so a missing onMessage yields false.
                            var checkScript = "(function(){ return (window.__mironoBridge__ && typeof window.__mironoBridge__.onMessage === 'function') ? 'true' : 'false'; })()";

                            if (await ExecuteScriptDirectAsync(checkScript))
                            {
                                PanelLogger.LogToBridgeConnectionLog("Health check PASSED - Bridge code is present", "HealthCheck", "DIAGNOSTIC");
                            }
                            else
                            {
                                // ReinjectBridge is called from this background loop; it moves the
                                // injection to the UI thread itself.
                                PanelLogger.LogToBridgeConnectionLog($"Health check FAILED - Bridge code not detected, attempting re-injection", "HealthCheck", "WARN");
                                // Try to re-inject
                                ReinjectBridge();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed check is logged and the loop continues with the next
                            // interval.
                            PanelLogger.LogToBridgeConnectionLog($"Health check ERROR: {ex.Message}", "HealthCheck", "ERROR");
                        }
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogToBridgeConnectionLog($"Error in periodic health check: {ex.Message}", "HealthCheck", "ERROR");
                }
            }
        }

        /// <summary>
        /// Re-injects the JavaScript bridge code if it's missing (recovery mechanism).
        /// </summary>
        public void ReinjectBridge()
        {
            // Forces readiness and queues the bridge script again; the health check and the
            // OAuth-return timer call it.
            if (_webView == null)
            {
                PanelLogger.LogToBridgeConnectionLog("Cannot re-inject bridge - WebView is null", "ReinjectBridge", "ERROR");
                PanelLogger.LogWarn("RhinoBridge: Cannot re-inject bridge - WebView is null");
                return;
            }

            // Prevent recursive/duplicate re-injections
            lock (_lock)
            {
                // Shares the guard with the other injection paths, so it does nothing while
                // another attempt is running.
                if (_isCurrentlyInjecting)
                {
                    PanelLogger.LogDebug($"ReinjectBridge: Injection already in progress, skipping");
                    return;
                }
                _isCurrentlyInjecting = true;
            }

            PanelLogger.LogToBridgeConnectionLog("Re-injecting JavaScript bridge code", "ReinjectBridge", "INIT");
            PanelLogger.LogInfo("RhinoBridge: Re-injecting JavaScript bridge code");
            DiagnosticsLog.BridgeReinjected("bridge not detected in page context");

            try
            {
                // Mark ready BEFORE execution so the script queue accepts the injection
                lock (_lock)
                {
                    // Ready is set before the script is queued, because ExecuteScript refuses
                    // scripts while IsReady is false.
                    _isReady = true;
                    _lastReadyTime = DateTime.Now; // Track when we became ready
                }

                // Cleared here and set again on the UI thread just before queuing.
                _bridgeCodeInjected = false; // Reset flag to allow re-injection

                // Re-inject on UI thread
                Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
                {
                    try
                    {
                        _bridgeCodeInjected = true; // Mark as injected
                        // True here means the script was queued, not that it ran.
                        if (ExecuteScript(GetJavaScriptBridgeCode()))
                        {
                            PanelLogger.LogToBridgeConnectionLog("Bridge code re-injected successfully", "ReinjectBridge", "INIT");
                            PanelLogger.LogInfo("RhinoBridge: Bridge code re-injected successfully");
                        }
                        else
                        {
                            PanelLogger.LogToBridgeConnectionLog("Bridge code re-injection may have failed (check logs)", "ReinjectBridge", "WARN");
                            PanelLogger.LogWarn("RhinoBridge: Bridge code re-injection may have failed (check logs)");
                            // A refused script clears the flag so a later path can inject.
                            _bridgeCodeInjected = false; // Reset on failure
                        }
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogToBridgeConnectionLog($"Error in UI thread re-injection: {ex.Message}, Type: {ex.GetType().Name}", "ReinjectBridge", "ERROR");
                        PanelLogger.LogError($"RhinoBridge: Error re-injecting bridge code on UI thread: {ex.Message}");
                        _bridgeCodeInjected = false; // Reset on error
                    }
                    finally
                    {
                        // Always reset the injection flag
                        lock (_lock)
                        {
                            // Cleared once the script is queued, before it has run.
                            _isCurrentlyInjecting = false;
                        }
                    }
                }));
            }
            catch (Exception ex)
            {
                // Reached only if scheduling the UI-thread work fails; the guard is released here
                // instead.
                lock (_lock)
                {
                    _isCurrentlyInjecting = false;
                }
                PanelLogger.LogToBridgeConnectionLog($"Error re-injecting bridge code: {ex.Message}", "ReinjectBridge", "ERROR");
                PanelLogger.LogError($"RhinoBridge: Error re-injecting bridge code: {ex.Message}");
                if (ex.StackTrace != null)
                {
                    PanelLogger.LogError($"RhinoBridge: Stack trace: {ex.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Processes queued scripts asynchronously, one at a time.
        /// This prevents blocking the UI thread for user interactions.
        /// </summary>
        private async Task ProcessScriptQueueAsync()
        {
            // Two gates against parallel drains: the volatile flag as a quick check, then a
            // non-blocking semaphore wait, so at most one loop runs and other callers return at
            // once.
            if (_isProcessingQueue)
            {
                return; // Another thread is already processing
            }

            // Acquire semaphore to ensure only one queue processor runs at a time
            if (!await _queueSemaphore.WaitAsync(0))
            {
                return; // Already processing, skip
            }

            try
            {
                // Set after the semaphore is taken, so the quick check above is only a hint.
                _isProcessingQueue = true;

                // The loop dequeues until empty, including scripts enqueued while it runs.
                while (_scriptQueue.TryDequeue(out var scriptTask))
                {
                    try
                    {
                        // Time spent queued, logged for diagnosis.
                        var queueTime = (DateTime.Now - scriptTask.QueueTime).TotalMilliseconds;
                        PanelLogger.LogDebug($"RhinoBridge: Processing queued script (queued {queueTime:F0}ms ago, queue size: {_scriptQueue.Count})");
                        
                        // Execute script
                        var success = await ExecuteScriptDirectAsync(scriptTask.Script);
                        
                        // Complete the task
                        scriptTask.CompletionSource.SetResult(success);
                        
                        // Yield between scripts to allow UI interactions
                        if (_scriptQueue.Count > 0)
                        {
                            // Task.Delay(0) completes immediately, so scripts run back to back.
                            await Task.Delay(0); // 0ms = back-to-back, allows UI thread to breathe
                        }
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogError($"RhinoBridge: Error processing queued script: {ex.Message}");
                        // A failing script still completes its task with false, and the loop goes
                        // on with the next.
                        scriptTask.CompletionSource.SetResult(false);
                    }
                }
            }
            finally
            {
                // Flag and semaphore are released even if the loop throws, so a later
                // ExecuteScript can start a new drain.
                _isProcessingQueue = false;
                _queueSemaphore.Release();
            }
        }

        /// <summary>
        /// Execute the actual script execution on the UI thread.
        /// </summary>
        private async Task<bool> ExecuteScriptDirectAsync(string script)
        {
            // Snapshot under lock — crash guard must use same lock as browser crash detection
            Microsoft.Web.WebView2.Core.CoreWebView2? coreWebView2Snapshot;
            bool crashedSnapshot;
            // Both values are read in one lock, so a crash recorded between them cannot pair an
            // old core with the new crash state.
            lock (_lock) 
            { 
                coreWebView2Snapshot = _coreWebView2;
                crashedSnapshot = _isBrowserCrashed;
            }

            // After a crash no script is attempted until Initialize clears the flag.
            if (crashedSnapshot)
            {
                PanelLogger.LogWarn("RhinoBridge: ExecuteScriptDirect skipped — browser process has crashed");
                return false;
            }

            // No CoreWebView2 (URL-only mode or before host object setup): run through the Eto WebView
            if (coreWebView2Snapshot == null)
            {
                // No core: Eto's ExecuteScript runs on the UI thread.
                // RunContinuationsAsynchronously keeps the awaiting code from continuing inline on
                // the UI thread when the result is set.
                var etoTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
                {
                    try
                    {
                        var view = _webView;
                        if (view == null || view.IsDisposed)
                        {
                            etoTcs.TrySetResult(false);
                            return;
                        }
                        // Success is an empty result, 'null', or any text containing true;
                        // example: the health check's 'false' counts as failure whether or not it
                        // comes back quoted.
                        var etoResult = view.ExecuteScript(script);
                        etoTcs.TrySetResult(string.IsNullOrWhiteSpace(etoResult) || etoResult.Contains("true") || etoResult == "null");
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogWarn($"RhinoBridge: ExecuteScriptDirect (Eto) failed: {ex.Message}");
                        etoTcs.TrySetResult(false);
                    }
                }));
                // Completes when the UI-thread action has set the result.
                return await etoTcs.Task;
            }
            
            // Completed by the ExecuteScriptAsync continuation or by a failure on either thread.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            try
            {
                // Use ExecuteScriptAsync for non-blocking execution from thread pool
                Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() => 
                {
                    // SAFELY get reference under lock
                    Microsoft.Web.WebView2.Core.CoreWebView2? core;
                    bool isCrashed;
                    // Read again on the UI thread, since a crash may have been recorded after the
                    // snapshot was taken.
                    lock (_lock) 
                    { 
                        core = _coreWebView2; 
                        isCrashed = _isBrowserCrashed;
                    }

                    if (isCrashed || core == null)
                    {
                        tcs.TrySetResult(false);
                        return;
                    }

                    try
                    {
                        // ExecuteScriptAsync returns the script's value as JSON, so a JavaScript
                        // string 'true' arrives as quoted text and undefined arrives as null; both
                        // count as success below.
                        core.ExecuteScriptAsync(script)
                            .ContinueWith(t =>
                            {
                                if (t.IsFaulted)
                                {
                                    // Only an InvalidOperationException whose message mentions a
                                    // crashed or invalid browser is treated as a crash; other
                                    // failures just return false.
                                    var ex = t.Exception?.InnerException;
                                    // Detect browser crash gracefully instead of throwing
                                    if (ex is System.InvalidOperationException ioEx && 
                                        (ioEx.Message.Contains("browser process crashed") || ioEx.Message.Contains("no longer valid")))
                                    {
                                        // The crash state is set under _lock so snapshot readers
                                        // see the core and the flag change together.
                                        lock (_lock)
                                        {
                                            _isBrowserCrashed = true;
                                            _isReady = false;
                                            _coreWebView2 = null;
                                        }
                                        PanelLogger.LogError("RhinoBridge: ExecuteScriptAsync — browser crashed: " + ioEx.Message);
                                    }
                                    else
                                    {
                                        PanelLogger.LogWarn($"RhinoBridge: ExecuteScriptDirect failed: {ex?.Message}");
                                    }
                                    // Every fault, crash or not, reports false to the caller.
                                    tcs.TrySetResult(false);
                                }
                                else
                                {
                                    var resultStr = t.Result;
                                    // "null" result from WebView2 ExecuteScriptAsync = script executed
                                    // but returned undefined/null in JS context (benign for fire-and-forget).
                                    // Only "false" explicitly means the script ran but reported failure.
                                    var isSuccess = resultStr != null && (resultStr.Contains("true") || resultStr == "null" || string.IsNullOrWhiteSpace(resultStr));
                                    // A quoted "false" here comes from the page returning the
                                    // JavaScript string 'false', which the bridge's send script
                                    // does when window.__mironoBridge__ or its onMessage is absent;
                                    // any other falsy result stays unlogged.
                                    if (!isSuccess && resultStr == "\"false\"")
                                    {
                                        // Explicit false = bridge not found in page context
                                        PanelLogger.LogWarn($"RhinoBridge: ExecuteScriptDirect — script returned false (bridge not in page)");
                                    }
                                    // A result that is null in C# counts as failure, since the
                                    // test requires a non-null string first.
                                    tcs.TrySetResult(isSuccess);
                                }
                            }, TaskScheduler.Default);
                    }
                    catch (Exception ex)
                    {
                        // A synchronous throw from ExecuteScriptAsync also resolves the task with
                        // false.
                        PanelLogger.LogWarn($"RhinoBridge: ExecuteScriptDirect invoke failed: {ex.Message}");
                        tcs.TrySetResult(false);
                    }
                }));

            }
            catch (Exception ex)
            {
                // If InvokeOnUiThread itself fails, the task is resolved with false so the await
                // below still completes.
                PanelLogger.LogWarn($"RhinoBridge: ExecuteScriptDirect marshal failed: {ex.Message}");
                tcs.TrySetResult(false);
            }

            // Awaited off the UI thread; the result arrives once the UI-thread call and its
            // continuation have run.
            return await tcs.Task;
        }
    }
}
