/*
 * Connects the webview's sign-in flow to the shared services reached through ServiceLocator. At
 * construction it reads auth_config.json from the plugin folder, or else from the application-data
 * folder, and caches it. It hands the tenant, client and authority values to the token-validation
 * service and the vault URL to the key-vault service. It then waits for the panel's webview to
 * become ready and pushes authConfigLoaded and authInitialized at most once, queued through the
 * selection coordinator when one exists or sent straight over the bridge otherwise. The public
 * Handle methods answer webview requests and turn exceptions into failure responses instead of
 * throwing. Successful validation and logout also push authStateChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Domain.Models;
using Normero.Core.Domain.Services;
using Rhino;
using Newtonsoft.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Normero.Features.Authentication.Handlers
{
    /// <summary>
    /// Handles authentication requests from the webview
    /// </summary>
    public class AuthenticationHandler
    {
        /// <summary>
        /// Outbound channel to the webview, used only by the three direct-send helpers below.
        /// </summary>
        private readonly IBridge _bridge;
        /// <summary>
        /// Supplies the webview-ready signal: the handler subscribes to WebViewReady and reads
        /// IsWebViewReady once, during construction.
        /// </summary>
        private readonly IPanelStateManager _stateManager;
        /// <summary>
        /// Assigned only during construction. It stays null when the file is absent, when reading
        /// or parsing throws, or when the JSON is the literal null. The deferred events and
        /// HandleGetAuthConfigAsync read it without re-reading the file.
        /// </summary>
        private AuthConfig? _cachedConfig;
        /// <summary>
        /// Once true, this instance sends no more deferred auth events. It is set before sending,
        /// so a send that fails is not retried on a later ready event.
        /// </summary>
        private bool _authEventsSent = false;

        /// <summary>
        /// The config must be loaded before DeferAuthEventsUntilReady runs, because a webview that
        /// is already ready gets its events at once and those events read _cachedConfig.
        /// </summary>
        public AuthenticationHandler(IBridge bridge, IPanelStateManager stateManager)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
            
            // Initialize TokenValidationService so ServiceLocator has it available for other handlers
            try
            {
                // A missing file only logs and returns. An unreadable file or malformed JSON
                // throws, is logged here, and leaves the handler usable but without config.
                InitializeTokenValidationService();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"AuthenticationHandler: Initialization warning: {ex.Message}");
            }
            
            // Defer auth events until panel is ready
            DeferAuthEventsUntilReady();
        }

        /// <summary>
        /// Returns the plugin-folder path only when the file exists there; the application-data
        /// path is returned without checking that it exists, so the caller must test it. Example:
        /// with C:\Plugins\N\N.dll and C:\Plugins\N\auth_config.json present, that file's path is
        /// returned; otherwise the path points into a Normero folder under the roaming
        /// application-data directory.
        /// </summary>
        private static string GetAuthConfigPath()
        {
            // Try plugin directory first
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            // Location is an empty string for assemblies loaded from memory, which sends the
            // lookup straight to the fallback.
            if (!string.IsNullOrEmpty(assemblyLocation))
            {
                var pluginDir = Path.GetDirectoryName(assemblyLocation);
                if (!string.IsNullOrEmpty(pluginDir))
                {
                    var configPath = Path.Combine(pluginDir, "auth_config.json");
                    if (File.Exists(configPath))
                    {
                        return configPath;
                    }
                }
            }

            // Fall back to %APPDATA%\Normero\auth_config.json
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Normero",
                "auth_config.json");
        }

        /// <summary>
        /// Initialize services that depend on authenticated identity in a background task.
        /// </summary>
        private async Task InitializeAuthenticatedServicesAsync(UserContext user)
        {
            // Runs after a successful token validation. A missing service becomes
            // Task.CompletedTask, so its await does nothing instead of dereferencing null. Each
            // service has its own catch, so an audit failure does not stop session setup.
            try
            {
                // Each service call is wrapped in its own try-catch.
                try
                {
                    await (ServiceLocator.Audit?.InitializeAsync() ?? Task.CompletedTask).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"AuthenticationHandler: AuditService initialization failed (non-fatal): {ex.Message}");
                }

                try
                {
                    // Ending comes before starting so that a session left from an earlier login is
                    // closed before the new user's session opens. All three calls share this try,
                    // so if initializing or ending throws, no new session starts.
                    await (ServiceLocator.UserActivity?.InitializeAsync() ?? Task.CompletedTask).ConfigureAwait(false);
                    
                    // End any stale local session and start a clean one
                    await (ServiceLocator.UserActivity?.EndSessionAsync() ?? Task.CompletedTask).ConfigureAwait(false);
                    await (ServiceLocator.UserActivity?.StartSessionAsync(user) ?? Task.CompletedTask).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"AuthenticationHandler: UserActivityService initialization failed (non-fatal): {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                // Outer catch for any unexpected error in this background task
                RhinoApp.WriteLine($"AuthenticationHandler: Background service initialization failed (non-fatal): {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Initialize TokenValidationService with auth config from auth_config.json
        /// </summary>
        private void InitializeTokenValidationService()
        {
            // Only existence is checked; GetAuthConfigPath may return a path that does not exist.
            var configPath = GetAuthConfigPath();

            if (!File.Exists(configPath))
            {
                RhinoApp.WriteLine($"AuthenticationHandler: No auth config found at {configPath} (auth disabled)");
                // Returning here leaves _cachedConfig null and the token-validation service
                // uninitialized. The webview then gets no authConfigLoaded event and a failed
                // HandleGetAuthConfigAsync.
                return;
            }

            RhinoApp.WriteLine($"AuthenticationHandler: Loading auth config from {configPath}");
            
            var configJson = File.ReadAllText(configPath);
            
            // Uses System.Text.Json with default options, so JSON keys must match the AuthConfig
            // property names case-sensitively. Keys that don't match leave the empty-string
            // defaults.
            _cachedConfig = JsonSerializer.Deserialize<AuthConfig>(configJson);
            
            // Set config in TokenValidationService via ServiceLocator
            if (_cachedConfig != null)
            {
                // Skipped silently when no token-validation service is registered; the config is
                // still cached and still sent to the webview.
                ServiceLocator.TokenValidation?.Initialize(_cachedConfig.TenantId, _cachedConfig.ClientId, _cachedConfig.Authority);

                // Configure Key Vault URL if present in config
                if (!string.IsNullOrEmpty(_cachedConfig.KeyVaultUrl))
                {
                    // An empty or missing KeyVaultUrl leaves the key-vault service unconfigured.
                    ServiceLocator.KeyVault?.Configure(_cachedConfig.KeyVaultUrl);
                }
            }
        }

        /// <summary>
        /// Defer auth events until panel is ready (webview has loaded and handler is responsive)
        /// </summary>
        private void DeferAuthEventsUntilReady()
        {
            // Subscribe to WebView ready event
            _stateManager.WebViewReady += OnWebViewReady;
            
            // If already ready, send events immediately
            if (_stateManager.IsWebViewReady && !_authEventsSent)
            {
                // The handler subscribes before this check, so a ready transition between the two
                // steps is not lost. If both paths fire, the flag in SendDeferredAuthEvents lets
                // only one through.
                SendDeferredAuthEvents();
            }
        }

        private void OnWebViewReady(object? sender, EventArgs e)
        {
            // Unlocked early exit; SendDeferredAuthEvents repeats this check under its lock.
            if (_authEventsSent)
                return;

            SendDeferredAuthEvents();
        }

        private void SendDeferredAuthEvents()
        {
            // Makes the check and the set one atomic step, so the constructor path and the
            // WebViewReady callback cannot both proceed.
            lock (this)
            {
                if (_authEventsSent)
                    return;
                
                _authEventsSent = true;
            }

            try
            {
                // Queue auth events through the selection coordinator when available.
                var selectionCoordinator = ServiceLocator.SelectionCoordinator;
                // With a coordinator, the events are queued config first, then authInitialized.
                // Without one, they go over the bridge in the same order.
                if (selectionCoordinator is not null)
                {
                    // Queue config event first, then authInitialized.
                    if (_cachedConfig != null)
                    {
                        var configPayload = new
                        {
                            clientId = _cachedConfig.ClientId,
                            authority = _cachedConfig.Authority,
                            tenantId = _cachedConfig.TenantId
                        };
                        selectionCoordinator.QueueEvent("authConfigLoaded", configPayload);
                    }

                    // Null until a token has been validated, which gives isAuthenticated false and
                    // user null.
                    var user = ServiceLocator.TokenValidation?.GetCurrentUser();
                    // Same shape as the payload in SendAuthInitializedEvent: null roles become an
                    // empty list, and tokenExpiration uses the round-trip "o" format (ISO 8601).
                    var initPayload = new
                    {
                        isAuthenticated = user != null,
                        user = user != null
                            ? new
                            {
                                userId = user.UserId,
                                email = user.Email,
                                name = user.Name,
                                roles = user.Roles ?? new List<string>(),
                                tokenExpiration = user.TokenExpiration.ToString("o"),
                                tenantId = user.TenantId
                            }
                            : null
                    };
                    selectionCoordinator.QueueEvent("authInitialized", initPayload);
                }
                else
                {
                    // Fallback: direct send (selection coordinator not available)
                    if (_cachedConfig != null)
                        SendAuthConfigEvent(_cachedConfig);
                    // Each direct send has its own catch, so a failed config send does not block
                    // this one.
                    SendAuthInitializedEvent();
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"AuthenticationHandler: Error sending deferred auth events: {ex.Message}");
            }
        }

        /// <summary>
        /// Send authInitialized event to webview with current auth state
        /// </summary>
        private void SendAuthInitializedEvent()
        {
            try
            {
                var user = ServiceLocator.TokenValidation?.GetCurrentUser();
                var payload = new
                {
                    isAuthenticated = user != null,
                    user = user != null
                        ? new
                        {
                            userId = user.UserId,
                            email = user.Email,
                            name = user.Name,
                            roles = user.Roles ?? new List<string>(),
                            tokenExpiration = user.TokenExpiration.ToString("o"),
                            tenantId = user.TenantId
                        }
                        : null
                };
                // The returned task is not awaited. The log line follows at once, and this catch
                // sees only exceptions thrown before the task is returned.
                _bridge.SendMessageAsync("authInitialized", payload);
                RhinoApp.WriteLine($"AuthenticationHandler: Sent authInitialized event (authenticated={user != null})");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"AuthenticationHandler: Error sending authInitialized event: {ex.Message}");
            }
        }

        /// <summary>
        /// Send authConfigLoaded event to webview with config data
        /// </summary>
        private void SendAuthConfigEvent(AuthConfig config)
        {
            try
            {
                var payload = new
                {
                    clientId = config.ClientId,
                    authority = config.Authority,
                    tenantId = config.TenantId
                };
                _bridge.SendMessageAsync("authConfigLoaded", payload);
                RhinoApp.WriteLine("AuthenticationHandler: Sent authConfigLoaded event");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"AuthenticationHandler: Error sending authConfigLoaded event: {ex.Message}");
            }
        }

        /// <summary>
        /// Send authStateChanged event when auth state changes
        /// </summary>
        private void SendAuthStateChangedEvent(bool isAuthenticated, UserContext? user)
        {
            try
            {
                // isAuthenticated comes from the parameter, not from user. Logout passes false
                // with null; validation passes true with the validated user.
                var payload = new
                {
                    isAuthenticated,
                    user = user != null
                        ? new
                        {
                            userId = user.UserId,
                            email = user.Email,
                            name = user.Name,
                            roles = user.Roles ?? new List<string>(),
                            tokenExpiration = user.TokenExpiration.ToString("o"),
                            tenantId = user.TenantId
                        }
                        : null
                };
                _bridge.SendMessageAsync("authStateChanged", payload);
                RhinoApp.WriteLine($"AuthenticationHandler: Sent authStateChanged event (authenticated={isAuthenticated})");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"AuthenticationHandler: Error sending authStateChanged event: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles token validation from webview
        /// </summary>
        public async Task<ValidateTokenResponse> HandleValidateTokenAsync(ValidateTokenRequest request)
        {
            try
            {
                RhinoApp.WriteLine("AuthenticationHandler: Validating token from browser...");

                // Reports failure without looking at the token.
                if (ServiceLocator.TokenValidation == null)
                {
                    return new ValidateTokenResponse
                    {
                        Success = false,
                        Error = "Auth service unavailable"
                    };
                }

                // Success needs both a true flag and a non-null user; a true flag with no user
                // falls to the failure branch.
                var (isValid, user, error) = await ServiceLocator.TokenValidation.ValidateTokenAsync(request.Token);

                if (isValid && user != null)
                {
                    RhinoApp.WriteLine($"AuthenticationHandler: Token validated for {user.Email}");
                    
                    // Send auth state changed event
                    SendAuthStateChangedEvent(true, user);

                    // Initialize services with authenticated identity (audit, etc.) in background
                    // Run this async so it doesn't block token validation response
                    // Report if it doesn't finish within the safety timeout
                    var initTask = InitializeAuthenticatedServicesAsync(user);
                    // The timeout only logs. It does not cancel initialization, which keeps
                    // running past 10 seconds.
                    var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10));
                    // Task.WhenAny completes with whichever task finishes first, so comparing
                    // t.Result with timeoutTask shows whether 10 seconds passed before
                    // initialization ended. The continuation is discarded, and the response below
                    // returns without waiting for it.
                    _ = Task.WhenAny(initTask, timeoutTask).ContinueWith(t =>
                    {
                        if (t.Result == timeoutTask)
                            RhinoApp.WriteLine("AuthenticationHandler: Warning - service initialization timed out after 10s");
                    }, TaskContinuationOptions.None);

                    return new ValidateTokenResponse
                    {
                        Success = true,
                        User = UserInfoFromContext(user)
                    };
                }
                else
                {
                    // A null error from the service becomes the generic message.
                    return new ValidateTokenResponse
                    {
                        Success = false,
                        Error = error ?? "Token validation failed"
                    };
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"AuthenticationHandler: Validation error: {ex.Message}");
                // The exception message goes back to the webview without truncation.
                return new ValidateTokenResponse
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Handles current authentication status requests from webview
        /// </summary>
        public Task<GetAuthStatusResponse> HandleGetAuthStatusAsync(GetAuthStatusRequest request)
        {
            try
            {
                // Answered at once from the service's current user; any exception reports
                // unauthenticated instead of failing.
                var user = ServiceLocator.TokenValidation?.GetCurrentUser();
                return Task.FromResult(new GetAuthStatusResponse
                {
                    IsAuthenticated = user != null,
                    User = user != null ? UserInfoFromContext(user) : null
                });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"AuthenticationHandler: Get status error: {ex.Message}");
                return Task.FromResult(new GetAuthStatusResponse
                {
                    IsAuthenticated = false,
                    User = null
                });
            }
        }

        /// <summary>
        /// Handles auth initialization status requests from webview
        /// </summary>
        public Task<GetAuthInitStatusResponse> HandleGetAuthInitStatusAsync(GetAuthInitStatusRequest request)
        {
            try
            {
                var user = ServiceLocator.TokenValidation?.GetCurrentUser();
                return Task.FromResult(new GetAuthInitStatusResponse
                {
                    IsInitComplete = true, // AuthenticationHandler doesn't have async auth, so init is always complete
                    IsAuthenticated = user != null,
                    User = user != null ? UserInfoFromContext(user) : null
                });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"AuthenticationHandler: Get init status error: {ex.Message}");
                return Task.FromResult(new GetAuthInitStatusResponse
                {
                    IsInitComplete = true, // On error, consider it complete to avoid hanging
                    IsAuthenticated = false,
                    User = null
                });
            }
        }

        /// <summary>
        /// Handle logout request
        /// </summary>
        public async Task<LogoutResponse> HandleLogoutAsync(LogoutRequest request)
        {
            try
            {
                // End the current user activity session
                try
                {
                    // The session is ended first, and its failure tolerated, so Logout and the
                    // state-change event still happen.
                    await (ServiceLocator.UserActivity?.EndSessionAsync() ?? Task.CompletedTask).ConfigureAwait(false);
                }
                catch (Exception sessionEx)
                {
                    RhinoApp.WriteLine($"AuthenticationHandler: Error ending session (non-fatal): {sessionEx.Message}");
                }

                // With no token-validation service this does nothing, yet the state event is still
                // sent and Success is true.
                ServiceLocator.TokenValidation?.Logout();
                
                // Send auth state changed event
                SendAuthStateChangedEvent(false, null);
                
                return new LogoutResponse { Success = true };
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"AuthenticationHandler: Logout error: {ex.Message}");
                return new LogoutResponse 
                { 
                    Success = false, 
                    Error = ex.Message 
                };
            }
        }

        /// <summary>
        /// Handles access token request from webview
        /// </summary>
        public Task<GetAccessTokenResponse> HandleGetAccessTokenAsync(GetAccessTokenRequest request)
        {
            try
            {
                var token = ServiceLocator.TokenValidation?.GetAccessToken();
                
                // Null and empty tokens both count as unavailable.
                if (!string.IsNullOrEmpty(token))
                {
                    return Task.FromResult(new GetAccessTokenResponse
                    {
                        Success = true,
                        AccessToken = token
                    });
                }
                else
                {
                    return Task.FromResult(new GetAccessTokenResponse
                    {
                        Success = false,
                        Error = "No valid access token available"
                    });
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"AuthenticationHandler: Get access token error: {ex.Message}");
                return Task.FromResult(new GetAccessTokenResponse
                {
                    Success = false,
                    Error = ex.Message
                });
            }
        }

        /// <summary>
        /// Handles API key request from webview — backend fetches from Key Vault using the user's access token.
        /// </summary>
        public async Task<GetApiKeyResponse> HandleGetApiKeyAsync(GetApiKeyRequest request)
        {
            try
            {
                string? apiKey = null;
                try
                {
                    // Lower-casing makes the match case-insensitive, so "OpenAI" selects the
                    // second arm. A null or unknown name yields null without calling the vault.
                    // KvToken is passed on unchanged and may be null.
                    var keyName = request.KeyName?.ToLower();
                    var token = request.KvToken;
                    var keyVault = ServiceLocator.KeyVault;
                    apiKey = keyVault == null ? null : keyName switch
                    {
                        "replicate" => await keyVault.GetReplicateApiKeyAsync(token),
                        "openai" => await keyVault.GetOpenAIApiKeyAsync(token),
                        "mapbox" => await keyVault.GetMapboxAccessTokenAsync(token),
                        _ => null
                    };
                }
                catch (Exception innerEx)
                {
                    // Failures inside the vault calls are cut to 200 characters before crossing
                    // the bridge.
                    RhinoApp.WriteLine($"AuthenticationHandler: Get API key inner error: {innerEx.Message}");
                    return new GetApiKeyResponse 
                    { 
                        Success = false, 
                        Error = TruncateForBridge(innerEx.Message, 200) 
                    };
                }

                if (!string.IsNullOrEmpty(apiKey))
                {
                    // Logs only the key name, never the key value.
                    RhinoApp.WriteLine($"AuthenticationHandler: Retrieved {request.KeyName} key from Key Vault");
            return new GetApiKeyResponse
            {
                Success = true,
                ApiKey = apiKey
            };
                }

                // Key not available — surface the real reason (auth error, 403, config issue, etc.)
                var kvError = ServiceLocator.KeyVault?.GetLastError();
                // When no key came back, the vault's last recorded error is preferred; otherwise a
                // generic message names the key. Example: KeyName "foo" hits the default arm and,
                // with no recorded error, gives "API key 'foo' not found or not configured in Key
                // Vault".
                var errorMsg = !string.IsNullOrEmpty(kvError)
                    ? kvError
                    : $"API key '{request.KeyName}' not found or not configured in Key Vault";

                RhinoApp.WriteLine($"AuthenticationHandler: Key '{request.KeyName}' — {errorMsg}");
                return new GetApiKeyResponse
                {
                    Success = false,
                    Error = TruncateForBridge(errorMsg, 200)
                };
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"AuthenticationHandler: Get API key error: {ex.Message}");
                return new GetApiKeyResponse
                {
                    Success = false,
                    Error = TruncateForBridge(ex.Message ?? "API key request failed.", 200)
                };
            }
        }

        /// <summary>
        /// Unlike the event payloads, which send tokenExpiration as an "o" string, this keeps it as
        /// a DateTime. Null roles become an empty list.
        /// </summary>
        private static UserInfo UserInfoFromContext(UserContext user)
        {
            return new UserInfo
            {
                UserId = user.UserId,
                Email = user.Email,
                Name = user.Name,
                Roles = user.Roles ?? new List<string>(),
                TokenExpiration = user.TokenExpiration,
                TenantId = user.TenantId
            };
        }

        /// <summary>Truncates a string for safe transmission over the .NET ↔ JS bridge.</summary>
        private static string TruncateForBridge(string s, int maxLen)
        {
            // Null or empty input becomes "Unknown error", so a failure response never carries an
            // empty error.
            if (string.IsNullOrEmpty(s)) return "Unknown error";
            // Example: a 250-character message becomes its first 200 characters plus "…", 201
            // characters in all. A 200-character message is returned unchanged.
            return s.Length <= maxLen ? s : s.Substring(0, maxLen) + "…";
        }

        /// <summary>
        /// Handles auth config request from webview — returns config from cached data
        /// </summary>
        public Task<GetAuthConfigResponse> HandleGetAuthConfigAsync(GetAuthConfigRequest request)
        {
            // Serves only the config cached at construction; a file created later is not picked up
            // by this instance.
            if (_cachedConfig != null)
            {
                return Task.FromResult(new GetAuthConfigResponse
                {
                    Success = true,
                    ClientId = _cachedConfig.ClientId,
                    Authority = _cachedConfig.Authority,
                    TenantId = _cachedConfig.TenantId
                });
            }

            return Task.FromResult(new GetAuthConfigResponse
            {
                Success = false,
                Error = "Auth config not loaded. Check auth_config.json exists."
            });
        }
    }

    // Request/Response models
    public class ValidateTokenRequest
    {
        /// <summary>
        /// Passed unchanged to the token-validation service.
        /// </summary>
        public string Token { get; set; } = string.Empty;
    }

    /// <summary>
    /// On success, User is set; on failure, Error is set.
    /// </summary>
    public class ValidateTokenResponse
    {
        public bool Success { get; set; }
        public UserInfo? User { get; set; }
        public string? Error { get; set; }
    }

    public class GetAuthStatusRequest
    {
    }

    public class GetAuthStatusResponse
    {
        public bool IsAuthenticated { get; set; }
        public UserInfo? User { get; set; }
    }

    public class GetAuthInitStatusRequest
    {
    }

    public class GetAuthInitStatusResponse
    {
        public bool IsInitComplete { get; set; }
        public bool IsAuthenticated { get; set; }
        /// <summary>
        /// User is null whenever IsAuthenticated is false.
        /// </summary>
        public UserInfo? User { get; set; }
    }

    public class LogoutRequest
    {
    }

    public class LogoutResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Response-side copy of the validated user, built by UserInfoFromContext.
    /// </summary>
    public class UserInfo
    {
        public string UserId { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public List<string> Roles { get; set; } = new();
        /// <summary>
        /// Kept as a DateTime here, whereas the pushed events carry it as an "o"-formatted string.
        /// </summary>
        public DateTime TokenExpiration { get; set; }
        public string TenantId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Authentication configuration from auth_config.json
    /// </summary>
    public class AuthConfig
    {
        /// <summary>
        /// These names must match the auth_config.json keys exactly under the default deserializer
        /// options used above; missing keys stay empty strings.
        /// </summary>
        public string TenantId { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public string Authority { get; set; } = string.Empty;
        /// <summary>
        /// Optional: an empty value leaves the key-vault service unconfigured.
        /// </summary>
        public string KeyVaultUrl { get; set; } = string.Empty;
    }

    public class GetAccessTokenRequest
    {
    }

    public class GetAccessTokenResponse
    {
        /// <summary>
        /// AccessToken is set only when Success is true.
        /// </summary>
        public bool Success { get; set; }
        public string? AccessToken { get; set; }
        public string? Error { get; set; }
    }

    public class GetApiKeyRequest
    {
        /// <summary>
        /// Compared case-insensitively against the three names the handler knows; any other name
        /// yields a failure response.
        /// </summary>
        public string KeyName { get; set; } = string.Empty;
        /// <summary>Access token for Key Vault.</summary>
        public string? KvToken { get; set; }
    }

    public class GetApiKeyResponse
    {
        /// <summary>
        /// ApiKey is set only on success. Error is at most 200 characters plus an ellipsis.
        /// </summary>
        public bool Success { get; set; }
        public string? ApiKey { get; set; }
        public string? Error { get; set; }
    }

    public class GetAuthConfigRequest
    {
    }

    public class GetAuthConfigResponse
    {
        /// <summary>
        /// False only when no config was cached; the three config fields are then null.
        /// </summary>
        public bool Success { get; set; }
        public string? ClientId { get; set; }
        public string? Authority { get; set; }
        public string? TenantId { get; set; }
        public string? Error { get; set; }
    }
}
