/*
 * Checks every command outside a fixed public list against the current authentication state, then
 * runs the wrapped handler and writes an audit entry. When the session has expired, it starts a
 * token refresh if none is running and waits up to 15 seconds before deciding. A rejected command
 * gets an AuthorizationErrorResponse value instead of an exception. Handler exceptions are audited
 * and then rethrown. Public commands skip both the check and the audit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Normero.Core.Domain.Models;
using Normero.Core.Infrastructure.Services;
namespace Normero.Core.Infrastructure.Routing;
public class AuthorizationMiddleware
{
    /// <summary>
    /// Lookup ignores case, so 'GetVersion' and 'getversion' both skip authorization and auditing.
    /// </summary>
    private static readonly HashSet<string> _publicCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "login", "logout", "getAuthStatus", "getAuthInitStatus", "validateToken", "getAccessToken", "getApiKey", "getAuthConfig", "getVersion", "getUpdateStatus", "semantickeys", "requestareaupdate", "requestsemanticupdate", "setheatmapinspect", "checkoptix", "getallsceneobjects", "getlocation" };
    public async Task<object> ExecuteAsync(string command, object payload, Func<Task<object>> next)
    {
        // The timer runs until the handler finishes, so audited durations cover the auth check
        // plus the handler.
        Stopwatch authTimer = Stopwatch.StartNew();
        try
        {
            object result;
            if (!_publicCommands.Contains(command))
            {
                try
                {
                    // Set only when a refresh completes during this call; when set, the
                    // user-context lookup below is skipped too.
                    bool tokenRefreshed = false;
                    if (!TokenValidationService.Instance.IsAuthenticated)
                    {
                        // True means a session existed but its token expired, which selects the
                        // refresh path and the TokenExpired flag in the error.
                        bool wasAuthenticated = TokenValidationService.Instance.HasExpiredSession;
                        if (wasAuthenticated)
                        {
                            TokenRefreshGate.TriggerRefreshIfIdle();
                            // Waits up to fifteen seconds; on timeout, or if the refresh leaves
                            // the service unauthenticated, the request is rejected as expired.
                            bool refreshCompleted = await TokenRefreshGate.WaitForRefreshAsync(TimeSpan.FromSeconds(15.0)).ConfigureAwait(continueOnCapturedContext: false);
                            if (refreshCompleted && TokenValidationService.Instance.IsAuthenticated)
                            {
                                PanelLogger.LogDebug("AuthorizationMiddleware: Token refreshed while holding '" + command + "' — proceeding");
                                tokenRefreshed = true;
                            }
                        }
                        if (!tokenRefreshed)
                        {
                            string errorMessage = (wasAuthenticated ? "Unauthorized: Token expired, refreshing..." : "Unauthorized: Authentication required");
                            PanelLogger.LogWarn("AuthorizationMiddleware: Blocked command '" + command + "' - " + errorMessage);
                            // Blocked requests are audited under the fixed id 'anonymous' because
                            // no user is known.
                            TryAuditLog("anonymous", command, payload, success: false, authTimer.ElapsedMilliseconds, errorMessage);
                            return new AuthorizationErrorResponse
                            {
                                Success = false,
                                Error = errorMessage,
                                RequiresAuthentication = true,
                                TokenExpired = wasAuthenticated
                            };
                        }
                    }
                    if (!tokenRefreshed)
                    {
                        UserContext user = TokenValidationService.Instance.GetCurrentUser();
                        // Being authenticated without a user object is still a rejection, and
                        // TokenExpired stays unset.
                        if (user == null)
                        {
                            string errorMessage2 = "Unauthorized: User context not available";
                            PanelLogger.LogWarn("AuthorizationMiddleware: Blocked command '" + command + "' - " + errorMessage2);
                            TryAuditLog("anonymous", command, payload, success: false, authTimer.ElapsedMilliseconds, errorMessage2);
                            return new AuthorizationErrorResponse
                            {
                                Success = false,
                                Error = errorMessage2,
                                RequiresAuthentication = true
                            };
                        }
                        PanelLogger.LogDebug($"AuthorizationMiddleware: Command '{command}' authorized for user '{user.Email}'");
                    }
                }
                catch (Exception ex)
                {
                    // A failure inside the check itself becomes a generic error response instead
                    // of propagating, and it is not audited.
                    authTimer.Stop();
                    PanelLogger.LogWarn("AuthorizationMiddleware: Auth check failed for '" + command + "' (non-fatal): " + ex.Message);
                    return new AuthorizationErrorResponse
                    {
                        Success = false,
                        Error = "Authorization check failed. Please try again.",
                        RequiresAuthentication = true
                    };
                }
            }
            // Reached only when the check passed or the command is public; an exception from here
            // goes to the outer catch.
            result = await next();
            authTimer.Stop();
            try
            {
                // The success audit needs a current user; if none is returned, no entry is
                // written.
                if (!_publicCommands.Contains(command))
                {
                    UserContext user2 = TokenValidationService.Instance.GetCurrentUser();
                    if (user2 != null)
                    {
                        TryAuditLog(user2.UserId, command, payload, success: true, authTimer.ElapsedMilliseconds);
                    }
                }
            }
            catch (Exception ex2)
            {
                PanelLogger.LogWarn("AuthorizationMiddleware: Audit log failed (non-fatal): " + ex2.Message);
            }
            return result;
        }
        catch (Exception ex3)
        {
            // On handler failure, audit the exception message when a user is known and ignore any
            // audit error, then rethrow the original exception unchanged.
            authTimer.Stop();
            try
            {
                if (!_publicCommands.Contains(command))
                {
                    UserContext user3 = TokenValidationService.Instance.GetCurrentUser();
                    if (user3 != null)
                    {
                        TryAuditLog(user3.UserId, command, payload, success: false, authTimer.ElapsedMilliseconds, ex3.Message);
                    }
                }
            }
            catch
            {
            }
            throw;
        }
    }
    /// <summary>
    /// Wraps AuditService so that an audit failure is logged as a warning and never changes the
    /// command's outcome.
    /// </summary>
    private static void TryAuditLog(string userId, string command, object payload, bool success, long durationMs, string error = null)
    {
        try
        {
            AuditService.Instance.LogCommand(userId, command, payload, success, durationMs, error);
        }
        catch (Exception ex)
        {
            PanelLogger.LogWarn("AuthorizationMiddleware: AuditService.LogCommand failed: " + ex.Message);
        }
    }
    /// <summary>
    /// Returned in place of the handler result when a command is rejected; TokenExpired is true
    /// only on the expired-session path.
    /// </summary>
    public class AuthorizationErrorResponse
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public bool RequiresAuthentication { get; set; }
        public bool TokenExpired { get; set; }
    }
}
