using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using Rhino;
using Normero.Core.Domain.Models;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Bridge;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Normero.Core.Infrastructure.Services
{
    /// <summary>
    /// Service to validate Microsoft Entra ID JWT tokens
    /// Minimal authentication - just validates token signature and expiration
    /// </summary>
    public class TokenValidationService : ITokenValidationService
    {
        /// <summary>
        /// Created by Initialize; a null value is what ValidateTokenAsync reads as "Service not
        /// initialized".
        /// </summary>
        private ConfigurationManager<OpenIdConnectConfiguration>? _configManager;
        private string? _tenantId;
        private string? _clientId;
        private string? _authority;

        private string? _currentToken;
        private UserContext? _currentUser;
        /// <summary>
        /// MinValue makes every expiry check fail until a token has been validated, so no user
        /// counts as signed in before then.
        /// </summary>
        private DateTime _tokenExpiration = DateTime.MinValue;
        /// <summary>
        /// Guards the token, user and expiry so that readers never see a user paired with another
        /// token's expiry.
        /// </summary>
        private readonly object _authLock = new object();

        /// <summary>
        /// Lazy gives one shared instance, built on first use, so every caller sees the same
        /// session state.
        /// </summary>
        private static readonly Lazy<TokenValidationService> _instance =
            new Lazy<TokenValidationService>(() => new TokenValidationService());

        public static TokenValidationService Instance => _instance.Value;

        private TokenValidationService()
        {
            // IdentityModel configuration manager handles HTTP internally
        }

        /// <summary>
        /// Must run before any validation, because both validation methods reject calls while the
        /// tenant, client or configuration manager is unset. Calling it again replaces the
        /// configuration manager and its cached keys.
        /// </summary>
        public void Initialize(string tenantId, string clientId, string authority)
        {
            _tenantId = tenantId;
            _clientId = clientId;
            _authority = string.IsNullOrEmpty(authority) ? $"https://login.microsoftonline.com/{tenantId}" : authority.TrimEnd('/');
            // Microsoft Entra ID configuration endpoint
            var configEndpoint = $"{_authority}/v2.0/.well-known/openid-configuration";

            // Initialize configuration manager with explicit document retriever
            var documentRetriever = new OpenIdConnectConfigurationRetriever();
            // The manager caches the discovery document and signing keys, so after the first fetch
            // later validations do not have to go to the network.
            // HTTPS stays required for the metadata and keys, except from a sign-in server on this machine.
            _configManager = new ConfigurationManager<OpenIdConnectConfiguration>(
                configEndpoint,
                documentRetriever,
                new HttpDocumentRetriever { RequireHttps = !new Uri(configEndpoint).IsLoopback });

            RhinoApp.WriteLine("TokenValidationService: Initialized for browser-based auth");

            // Pre-fetch signing keys in background so first auth validation is instant
            _ = Task.Run(async () =>
            {
                // A failed pre-fetch is only logged; the next validation fetches the keys again
                // through the same manager and reports any error to its caller.
                try
                {
                    await _configManager.GetConfigurationAsync().ConfigureAwait(false);
                    RhinoApp.WriteLine("TokenValidationService: Signing keys pre-fetched");
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"TokenValidationService: Pre-fetch signing keys failed (non-fatal): {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Validate Microsoft Entra ID token from browser
        /// Token must be provided by browser after OAuth flow
        /// </summary>
        public async Task<(bool isValid, UserContext? user, string? error)> ValidateTokenAsync(string token)
        {
            // Wrap entire method in try-catch to find where exception escapes
            try
            {
                RhinoApp.WriteLine("TokenValidationService: ValidateTokenAsync called");

                // Checked here and again in the internal method so that an uninitialized service
                // returns an error tuple rather than throwing.
                if (_configManager == null || string.IsNullOrEmpty(_tenantId) || string.IsNullOrEmpty(_clientId))
                {
                    return (false, null, "Service not initialized");
                }

                if (string.IsNullOrEmpty(token))
                {
                    RhinoApp.WriteLine("TokenValidationService: Token is null or empty");
                    return (false, null, "Token is empty");
                }

                RhinoApp.WriteLine($"TokenValidationService: Token length = {token.Length}");

                // Any exception that escapes the internal method is caught below, so callers
                // always get a tuple and never an exception.
                return await ValidateTokenInternalAsync(token);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"TokenValidationService: OUTER EXCEPTION: {ex.GetType().Name}: {ex.Message}");
                if (ex.InnerException != null)
                {
                    RhinoApp.WriteLine($"TokenValidationService: INNER: {ex.InnerException.Message}");
                }
                return (false, null, $"Token validation failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns (success, user, error), with the user set only on success. Only a successful
        /// result replaces the stored session; a failure leaves the previous user and token in
        /// place.
        /// </summary>
        private async Task<(bool success, UserContext? user, string? error)> ValidateTokenInternalAsync(string token)
        {
            var totalSw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                if (_configManager == null || string.IsNullOrEmpty(_tenantId) || string.IsNullOrEmpty(_clientId))
                {
                    return (false, null, "Service not initialized");
                }

                // Get Microsoft's public signing keys
                PanelLogger.LogInfo($"TokenValidationService: Fetching signing keys from Microsoft (network)... threadId={System.Threading.Thread.CurrentThread.ManagedThreadId}");
                var configSw = System.Diagnostics.Stopwatch.StartNew();
                OpenIdConnectConfiguration config;
                try
                {
                    // The fetch is not cancelled on timeout; it keeps running and can still fill
                    // the manager's cache for a later call.
                    var configTask = _configManager.GetConfigurationAsync();
                    var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10));
                    // WhenAny returns whichever task finishes first, so a hung fetch costs the
                    // caller at most 10 seconds.
                    if (await Task.WhenAny(configTask, timeoutTask) == timeoutTask)
                    {
                        configSw.Stop();
                        PanelLogger.LogWarn($"TokenValidationService: TIMEOUT fetching signing keys (10s) after {configSw.ElapsedMilliseconds}ms");
                        return (false, null, "Timeout fetching signing keys. Check network.");
                    }
                    // Awaiting the finished task here rethrows any fetch failure into the catch
                    // below.
                    config = await configTask;
                    configSw.Stop();
                    PanelLogger.LogInfo($"TokenValidationService: Signing keys fetched in {configSw.ElapsedMilliseconds}ms (network), count={config.SigningKeys.Count}");
                }
                catch (Exception configEx)
                {
                    configSw.Stop();
                    PanelLogger.LogWarn($"TokenValidationService: ERROR fetching config after {configSw.ElapsedMilliseconds}ms: {configEx.Message}");
                    return (false, null, $"Failed to fetch signing keys: {configEx.Message}");
                }

                // With an empty key set no signature could be checked, so the call fails early
                // with a network hint instead of a signing-key error.
                if (config.SigningKeys.Count == 0)
                {
                    RhinoApp.WriteLine("TokenValidationService: WARNING - No signing keys in configuration");
                    return (false, null, "No signing keys available from Microsoft. Check network connectivity.");
                }

                // Both issuer forms are accepted because tokens for the same tenant can carry
                // either the v2.0 issuer or the sts.windows.net issuer. Lifetime checks allow 5
                // minutes of skew, so a token is still accepted up to 5 minutes after its exp.
                var validationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidIssuers = new[]
                    {
                        $"{_authority}/v2.0",
                        $"https://sts.windows.net/{_tenantId}/"
                    },
                    ValidateAudience = true,
                    ValidAudience = _clientId,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKeys = config.SigningKeys,
                    ClockSkew = TimeSpan.FromMinutes(5)
                };

                // Validate the JWT token
                var jwtSw = System.Diagnostics.Stopwatch.StartNew();
                // Claims keep their token names (oid, roles, tid), which the lookups below use.
                var handler = new JwtSecurityTokenHandler { MapInboundClaims = false };
                // Log token audience for debugging
                var jwtToken = handler.ReadJwtToken(token);
                // ReadJwtToken only decodes the token without checking it, so this audience is
                // logged even for tokens that fail validation below.
                RhinoApp.WriteLine($"TokenValidationService: Token audience (aud): {jwtToken.Audiences.FirstOrDefault() ?? "none"}");
                RhinoApp.WriteLine($"TokenValidationService: Expected audience: {_clientId}");
                
                // Throws on a bad signature, issuer, audience or lifetime. An expired token goes
                // to its own catch and returns "Token expired".
                var principal = handler.ValidateToken(token, validationParameters, out var validatedToken);
                jwtSw.Stop();
                PanelLogger.LogInfo($"TokenValidationService: JWT validation (local) took {jwtSw.ElapsedMilliseconds}ms");

                if (!(validatedToken is JwtSecurityToken jwtSecurityToken))
                {
                    return (false, null, "Invalid token format");
                }

                // Extract claims
                var email = principal.FindFirst("preferred_username")?.Value
                    ?? principal.FindFirst("email")?.Value
                    ?? principal.FindFirst("upn")?.Value;

                // Falls back to the email and then to "Unknown", so the name is never null.
                var displayName = principal.FindFirst("name")?.Value
                    ?? email
                    ?? "Unknown";

                // Uses the first claim present, in order oid, sub, email, then "unknown". This
                // value becomes the table partition key in UserActivityService, so changing the
                // order splits one user's activity records.
                var objectId = principal.FindFirst("oid")?.Value
                    ?? principal.FindFirst("sub")?.Value
                    ?? email
                    ?? "unknown";

                // Falls back to the configured tenant when the token has no tid claim.
                var tenantId = principal.FindFirst("tid")?.Value ?? _tenantId ?? string.Empty;

                // Extract roles from token claims
                var roles = new List<string>();
                foreach (var roleClaim in principal.FindAll("roles"))
                {
                    // Empty role values are skipped, so Roles holds only non-empty strings.
                    if (!string.IsNullOrEmpty(roleClaim.Value))
                        roles.Add(roleClaim.Value);
                }

                // The email fallback keeps Email non-null even when the token has none of the
                // three email claims.
                var user = new UserContext
                {
                    UserId = objectId,
                    Email = email ?? "unknown@unknown.com",
                    Name = displayName,
                    TokenExpiration = jwtSecurityToken.ValidTo,
                    TenantId = tenantId,
                    Roles = roles
                };

                // Store in memory
                lock (_authLock)
                {
                    // All three fields are set under one lock, so readers see the new token and
                    // its expiry together. ValidTo is in UTC, which matches the DateTime.UtcNow
                    // checks.
                    _currentToken = token;
                    _currentUser = user;
                    _tokenExpiration = jwtSecurityToken.ValidTo;
                }

                // Signal any waiters that a refresh completed
                TokenRefreshGate.SignalRefreshComplete();

                totalSw.Stop();
                PanelLogger.LogInfo($"TokenValidationService: Validated token for {user.Email} in {totalSw.ElapsedMilliseconds}ms total");
                return (true, user, null);
            }
            catch (SecurityTokenExpiredException)
            {
                return (false, null, "Token expired");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"TokenValidationService: Validation error: {ex.Message}");
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// Get current authenticated user
        /// </summary>
        public UserContext? GetCurrentUser()
        {
            // The expiry check uses the stored ValidTo with no skew, so this reports null as soon
            // as exp passes, even though validation would still accept the token for 5 more
            // minutes.
            lock (_authLock)
            {
                // Inside the last 10 minutes a refresh is requested on every call, so repeated
                // calls queue repeated requests until a new token arrives.
                if (_currentUser != null && DateTime.UtcNow < _tokenExpiration)
                {
                    // Token is still valid - check if it's about to expire
                    if (_currentUser.IsTokenExpiringSoon(10))
                    {
                        RequestTokenRefreshFromBrowser();
                    }
                    return _currentUser;
                }

                // Token expired — request a new one from the browser
                if (_currentUser != null && _currentToken != null)
                {
                    PanelLogger.LogWarn($"TokenValidationService: Token expired at {_tokenExpiration:O} (now={DateTime.UtcNow:O}), requesting refresh");
                    RequestTokenRefreshFromBrowser();
                }

                return null;
            }
        }

        /// <summary>
        /// Get the current validated token for API calls, or null when it has expired.
        /// </summary>
        public string? GetAccessToken()
        {
            lock (_authLock)
            {
                // Follows the same expiry rule as GetCurrentUser, so callers never receive a token
                // past its stored ValidTo.
                if (!string.IsNullOrEmpty(_currentToken) && DateTime.UtcNow < _tokenExpiration)
                {
                    // Token is valid - check if it's about to expire
                    if (_currentUser != null && _currentUser.IsTokenExpiringSoon(10))
                    {
                        RequestTokenRefreshFromBrowser();
                    }
                    return _currentToken;
                }
                return null;
            }
        }

        /// <summary>
        /// Request the panel to deliver a fresh token.
        /// Public so token-requiring services can attempt one refresh
        /// before they start their retry/backoff loop.
        /// </summary>
        public void RequestBrowserRefresh()
        {
            RequestTokenRefreshFromBrowser();
        }

        /// <summary>
        /// Send a "requestTokenRefresh" event to the panel via the bridge queue.
        /// </summary>
        private void RequestTokenRefreshFromBrowser()
        {
            // Failures are only logged, so a refresh request never breaks the property or getter
            // that triggered it.
            try
            {
                // Use the SelectionEventCoordinator's send queue to push token refresh request
                var sendQueue = SelectionEventCoordinator.Instance?.SendQueue;
                // When the coordinator or its queue is absent, the request is dropped without any
                // log entry.
                if (sendQueue != null)
                {
                    RhinoApp.WriteLine("TokenValidationService: Requesting token refresh from browser (token expiring soon)");
                    sendQueue.QueueEvent("requestTokenRefresh", new { });
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"TokenValidationService: Failed to request token refresh: {ex.Message}");
            }
        }

        /// <summary>
        /// True when a non-expired token + user exist (sign-in confirmed LIVE).
        /// </summary>
        public bool IsAuthenticated => GetCurrentUser() != null;

        /// <summary>
        /// True when a previously-signed-in user exists but their token has
        /// lapsed.
        /// </summary>
        public bool HasExpiredSession
        {
            get
            {
                lock (_authLock)
                {
                    // True only after an earlier sign-in whose expiry has passed; this tells a
                    // lapsed session apart from never signing in.
                    return _currentUser != null && _currentToken != null && DateTime.UtcNow >= _tokenExpiration;
                }
            }
        }

        /// <summary>
        /// Logout - clear current session
        /// </summary>
        public void Logout()
        {
            // Resets expiry to MinValue so that both getters and HasExpiredSession report no
            // session.
            lock (_authLock)
            {
                _currentToken = null;
                _currentUser = null;
                _tokenExpiration = DateTime.MinValue;
            }
            RhinoApp.WriteLine("TokenValidationService: User logged out");
        }
    }
}
