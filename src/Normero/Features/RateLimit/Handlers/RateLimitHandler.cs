/*
 * Answers webview requests about usage quotas by forwarding them to ServiceLocator.RateLimit and
 * emitting telemetry about each result. HandleCheckRateLimitAsync asks whether an operation may go
 * ahead and lets it through when the service is missing or throws. HandleRecordTokenUsageAsync
 * reports tokens consumed after a call. HandleGetUserLimitsAsync returns quotas and current usage.
 * Each method catches its own exceptions and returns Success false with an error text, so the
 * webview always gets a response object.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Domain.Models;
using Normero.Core.Domain.Services;

namespace Normero.Features.RateLimit.Handlers
{
    /// <summary>
    /// Handles rate limit check requests from the webview
    /// </summary>
    public class RateLimitHandler
    {
        private readonly IBridge _bridge;

        public RateLimitHandler(IBridge bridge)
        {
            _bridge = bridge;
        }

        /// <summary>
        /// Infers feature category from operation name for telemetry segmentation.
        /// </summary>
        private static string InferFeatureFromOperation(string operation)
        {
            if (string.IsNullOrEmpty(operation))
                return "Unknown";
            
            // Invariant lower-casing makes matching case-insensitive and independent of the
            // current culture.
            var opLower = operation.ToLowerInvariant();
            
            if (opLower.Contains("chat") || opLower.Contains("complet"))
                return "Chat";
            if (opLower.Contains("image") || opLower.Contains("replicate") || opLower.Contains("enhance"))
                return "Image";
            
            return "Chat"; // Default to Chat for token-based operations
        }

        /// <summary>
        /// Fails open: a missing service or an exception both yield IsAllowed true. Success tells a
        /// real check apart from the exception case.
        /// </summary>
        public async Task<CheckRateLimitResponse> HandleCheckRateLimitAsync(CheckRateLimitRequest request)
        {
            try
            {
                // Get rate limit service
                if (ServiceLocator.RateLimit == null)
                {
                    // If not authenticated or service unavailable, allow through
                    return new CheckRateLimitResponse 
                    { 
                        Success = true,
                        IsAllowed = true
                    };
                }

                // The service result supplies the decision and counters, which are copied into
                // both the telemetry and the response.
                var result = await ServiceLocator.RateLimit.CheckRateLimitAsync(request.UserId, request.Operation);

                // Emit observability signal — fire-and-forget
                var telemetryProps = new Dictionary<string, object?>
                {
                    { "operation", request.Operation },
                    { "isAllowed", result.IsAllowed },
                    { "reason", result.Reason },
                    { "code", result.Code },
                    { "retryAfter", (int?)result.RetryAfter?.TotalSeconds },
                    { "remainingCalls", result.RemainingCalls },
                    { "remainingTokens", result.RemainingTokens },
                    { "isUnlimited", result.IsUnlimited }
                };
                // Every completed check emits RateLimit.Check; a blocked one also emits
                // RateLimit.Blocked with the same properties. A null telemetry service skips both.
                ServiceLocator.Telemetry?.TrackEvent(
                    "RateLimit.Check", telemetryProps,
                    feature: "RateLimit", operation: "limits-check",
                    result: result.IsAllowed ? "Success" : "Fail");
                if (!result.IsAllowed)
                {
                    ServiceLocator.Telemetry?.TrackEvent(
                        "RateLimit.Blocked", telemetryProps,
                        feature: "RateLimit", operation: "limits-check",
                        result: "Fail");
                }

                // The int cast truncates RetryAfter to whole seconds, e.g. 90.7 s becomes 90, and
                // a null interval stays null. Callers should read IsAllowed for the decision;
                // Success only says the check ran.
                return new CheckRateLimitResponse
                {
                    Success = true,
                    IsAllowed = result.IsAllowed,
                    Reason = result.Reason,
                    RetryAfter = (int?)result.RetryAfter?.TotalSeconds,
                    RemainingCalls = result.RemainingCalls,
                    RemainingTokens = result.RemainingTokens,
                    Code = result.Code
                };
            }
            catch (Exception ex)
            {
                // On error, allow through to avoid blocking users
                return new CheckRateLimitResponse
                {
                    Success = false,
                    IsAllowed = true,
                    Error = $"Rate limit check failed: {ex.Message}"
                };
            }
        }

        public async Task<RecordTokenUsageResponse> HandleRecordTokenUsageAsync(RecordTokenUsageRequest request)
        {
            try
            {
                // The service is called only when present, by short-circuit. isUnlimited is true
                // only when the service reports unlimited, and it selects the telemetry code
                // below.
                var isUnlimited = ServiceLocator.RateLimit != null 
                    && await ServiceLocator.RateLimit.RecordTokenUsageAsync(request.UserId, request.TokensUsed);

                // Emit observability signal — fire-and-forget
                var telemetryProps = new Dictionary<string, object?>
                {
                    { "model", request.Model },
                    { "operation", request.Operation },
                    { "feature", InferFeatureFromOperation(request.Operation) },
                    { "provider", "OpenAI" },
                    { "meter", "tokens" },
                    { "code", isUnlimited ? "Unlimited" : "CreditsDeducted" }
                };
                // TokensUsed is passed both to the service and as the tokensUsed measurement.
                // Success is returned true whether or not a service recorded the usage.
                ServiceLocator.Telemetry?.TrackEvent(
                    "Usage.TokensCharged", telemetryProps,
                    tokensUsed: request.TokensUsed,
                    feature: "RateLimit", operation: request.Operation,
                    result: "Success");

                return new RecordTokenUsageResponse
                {
                    Success = true
                };
            }
            catch (Exception ex)
            {
                return new RecordTokenUsageResponse
                {
                    Success = false,
                    Error = $"Failed to record token usage: {ex.Message}"
                };
            }
        }

        public async Task<GetUserLimitsResponse> HandleGetUserLimitsAsync(GetUserLimitsRequest request)
        {
            try
            {
                // Unlike the check, a missing service here reports failure instead of a permissive
                // default.
                if (ServiceLocator.RateLimit == null)
                {
                    return new GetUserLimitsResponse
                    {
                        Success = false,
                        Error = "Rate limit service unavailable"
                    };
                }

                var usageData = await ServiceLocator.RateLimit.GetUserLimitsAndUsageAsync(request.UserId);

                // Copied field by field. TokenBalance is a long, while the other counters are
                // ints.
                return new GetUserLimitsResponse
                {
                    Success = true,
                    DailyApiCalls = usageData.DailyApiCalls,
                    DailyTokens = usageData.DailyTokens,
                    RateLimitPerMinute = usageData.RateLimitPerMinute,
                    CurrentApiCalls = usageData.CurrentApiCalls,
                    CurrentTokens = usageData.CurrentTokens,
                    IsUnlimited = usageData.IsUnlimited,
                    TokenBalance = usageData.TokenBalance
                };
            }
            catch (Exception ex)
            {
                return new GetUserLimitsResponse
                {
                    Success = false,
                    Error = $"Failed to get user limits: {ex.Message}"
                };
            }
        }

        #region Request/Response Models

        /// <summary>
        /// Request to check if user has quota remaining before AI API call
        /// </summary>
        public class CheckRateLimitRequest
        {
            public string UserId { get; set; } = string.Empty;
            public string Operation { get; set; } = string.Empty;
        }

        /// <summary>
        /// Response indicating whether the API call is allowed
        /// </summary>
        public class CheckRateLimitResponse
        {
            /// <summary>
            /// False only when the check threw; IsAllowed is still true in that case.
            /// </summary>
            public bool Success { get; set; }
            public bool IsAllowed { get; set; }
            public string? Reason { get; set; } // If blocked, why?
            public int? RetryAfter { get; set; } // Seconds until retry allowed
            public int RemainingCalls { get; set; } // API calls remaining today
            public int RemainingTokens { get; set; } // Tokens remaining today
            public string? Code { get; set; } // Status code
            public string? Error { get; set; }
        }

        /// <summary>
        /// Request to record actual token usage after API response
        /// </summary>
        public class RecordTokenUsageRequest
        {
            public string UserId { get; set; } = string.Empty;
            /// <summary>
            /// Tokens consumed by the finished call, passed as-is to the service and to telemetry.
            /// </summary>
            public int TokensUsed { get; set; }
            public string Operation { get; set; } = string.Empty;
            public string Model { get; set; } = string.Empty;
        }

        /// <summary>
        /// Response indicating token usage was recorded
        /// </summary>
        public class RecordTokenUsageResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
        }

        /// <summary>
        /// Request to get user's current rate limits and usage
        /// </summary>
        public class GetUserLimitsRequest
        {
            /// <summary>
            /// Passed unchanged to the service.
            /// </summary>
            public string UserId { get; set; } = string.Empty;
        }

        /// <summary>
        /// Response with user's rate limits and current usage
        /// </summary>
        public class GetUserLimitsResponse
        {
            /// <summary>
            /// On failure, the numeric fields keep their zero defaults and IsUnlimited stays false.
            /// </summary>
            public bool Success { get; set; }
            public int DailyApiCalls { get; set; }
            public int DailyTokens { get; set; }
            public int RateLimitPerMinute { get; set; }
            public int CurrentApiCalls { get; set; }
            public int CurrentTokens { get; set; }
            public bool IsUnlimited { get; set; }
            public long TokenBalance { get; set; }
            public string? Error { get; set; }
        }

        #endregion
    }
}
