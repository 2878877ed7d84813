/*
 * Answers the panel's clustering requests. A run request checks for an active Rhino document,
 * stores the request's config, awaits ClusterGraphHandler.Instance to do the compute, and reshapes
 * its result into a response keyed by object id. Get and set requests only read or replace one
 * static config shared by every instance, so whichever of run or set wrote last decides what get
 * returns. Each handler catches every exception and reports it as a Success = false response
 * instead of throwing. The constructor also publishes the new instance through the static Instance
 * property so other handlers can reach it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Clustering;
using Rhino;
using Rhino.Geometry;

namespace Normero.Features.Semantic.Handlers
{
    /// <summary>
    /// Handler for clustering analysis requests from iframe/panel.
    /// Delegates computing to ClusterGraphHandler.ensurecomputed (single unified owner).
    /// </summary>
    public class ClusteringHandler
    {
        private readonly IBridge _bridge;
        private readonly IPanelStateManager _stateManager;
        /// <summary>
        /// Static, so it is shared by all instances. It is written by HandleRunClusteringAsync and
        /// HandleSetClusteringConfigAsync and read by HandleGetClusteringConfigAsync. It holds a
        /// default config until one of the writers runs.
        /// </summary>
        private static ClusterConfig _currentConfig = new ClusterConfig();

        /// <summary>
        /// Singleton instance for accessing from other handlers (ie ApplyTagHandler).
        /// </summary>
        private static ClusteringHandler _instance;
        /// <summary>
        /// Points at the most recently constructed handler, because each constructor overwrites it.
        /// It is null until the first constructor runs.
        /// </summary>
        public static ClusteringHandler Instance => _instance;

        public ClusteringHandler(IBridge bridge, IPanelStateManager stateManager)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
            _instance = this;
        }

        /// <summary>
        /// Handle run:clustering request — delegates to ClusterGraphHandler.ensurecomputed.
        /// </summary>
        public async Task<RunClusteringResponse> HandleRunClusteringAsync(RunClusteringRequest request)
        {
            PanelLogger.LogInfo("ClusteringHandler: HandleRunClusteringAsync — delegating to ClusterGraphHandler.ensurecomputed");
            // Wall-clock start time. The reported duration therefore includes the awaited compute.
            var methodStartTime = DateTime.Now;

            try
            {
                // With no open document the method returns before the stored config is replaced or
                // any compute starts.
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    return new RunClusteringResponse
                    {
                        Success = false,
                        Error = "No active Rhino document",
                        Message = "Please open a Rhino document before running clustering analysis"
                    };
                }

                // Use the provided config or the defaults
                _currentConfig = request.Config ?? new ClusterConfig();

                // Delegate to ClusterGraphHandler which owns all compute logic
                var computeResult = await ClusterGraphHandler.Instance
                    .HandleEnsureComputedInternalAsync(doc, request.Config, null, request.ObjectIds, 16);

                // Measured after the await, so it covers the whole delegated compute and not only
                // this method's own work.
                var durationMs = (DateTime.Now - methodStartTime).TotalMilliseconds;

                // ObjectCount is the graph node count.
                return new RunClusteringResponse
                {
                    Success = computeResult.Success,
                    Error = computeResult.Error,
                    Message = computeResult.Message,
                    ClusterAssignments = computeResult.ClusterAssignments?.ToDictionary(a => a.Key, a => new ClusterInfo { ClusterId = a.Value }) ?? new(),
                    ObjectCount = computeResult.GraphNodeCount,
                    ClusterCount = computeResult.ClusterCount,
                    DurationMs = durationMs,
                    OptiXAnalysisRan = computeResult.Success && !computeResult.NeedsOptiX
                };
            }
            catch (Exception ex)
            {
                // On failure the duration runs up to the point the exception was caught.
                var durationMs = (DateTime.Now - methodStartTime).TotalMilliseconds;
                PanelLogger.LogError($"ClusteringHandler: Error: {ex.Message}");

                return new RunClusteringResponse
                {
                    Success = false,
                    Error = ex.Message,
                    Message = $"Clustering analysis failed: {ex.Message}",
                    DurationMs = durationMs
                };
            }
        }

        /// <summary>
        /// Handle get:clustering:config request.
        /// </summary>
        public async Task<GetClusteringConfigResponse> HandleGetClusteringConfigAsync(GetClusteringConfigRequest request)
        {
            try
            {
                PanelLogger.LogInfo("ClusteringHandler: HandleGetClusteringConfigAsync CALLED");

                // Return current configuration
                await Task.Delay(1); // Dummy delay for consistency

                // Returns whatever config the last run or set stored, or the default config if
                // neither has run.
                return new GetClusteringConfigResponse
                {
                    Success = true,
                    Config = _currentConfig
                };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ClusteringHandler: Error getting clustering config: {ex.Message}");
                // The failure response still carries a fresh default config, so Config is not null
                // for the caller.
                return new GetClusteringConfigResponse { Success = false, Error = ex.Message, Config = new ClusterConfig() };
            }
        }

        /// <summary>
        /// Handle set:clustering:config request.
        /// </summary>
        public async Task<SetClusteringConfigResponse> HandleSetClusteringConfigAsync(SetClusteringConfigRequest request)
        {
            try
            {
                PanelLogger.LogInfo("ClusteringHandler: HandleSetClusteringConfigAsync CALLED");
                // These lines read request.Config before the stored config is replaced below.
                PanelLogger.LogInfo($"  Algorithm: {request.Config.Algorithm}");
                PanelLogger.LogInfo($"  DBSCAN Epsilon: {request.Config.DbscanEpsilon}");
                PanelLogger.LogInfo($"  DBSCAN MinPoints: {request.Config.DbscanMinPoints}");

                await Task.Delay(1); // Dummy delay for consistency

                // Update current configuration
                _currentConfig = request.Config ?? new ClusterConfig();

                // No validation is done. The new config is what get returns from now on, until a
                // later run request replaces it with its own config.
                return new SetClusteringConfigResponse
                {
                    Success = true,
                    Message = "Clustering configuration updated successfully"
                };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ClusteringHandler: Error setting clustering config: {ex.Message}");
                return new SetClusteringConfigResponse { Success = false, Error = ex.Message, Message = $"Failed to update clustering configuration: {ex.Message}" };
            }
        }

        /// <summary>
        /// Request to run clustering analysis.
        /// </summary>
        public class RunClusteringRequest
        {
            /// <summary>
            /// Passed unchanged to the compute call as the set of objects to cluster.
            /// </summary>
            public List<Guid> ObjectIds { get; set; }
            /// <summary>
            /// Starts as a default instance, so a request that omits Config still carries defaults.
            /// </summary>
            public ClusterConfig Config { get; set; } = new ClusterConfig();
            public bool RunOptiXIfNeeded { get; set; } = true;
        }

        /// <summary>
        /// Response from clustering analysis.
        /// </summary>
        public class RunClusteringResponse
        {
            public bool Success { get; set; }
            public string Error { get; set; }
            public string Message { get; set; }
            /// <summary>
            /// Starts empty. The run handler also substitutes an empty dictionary when the compute
            /// returns no assignments.
            /// </summary>
            public Dictionary<Guid, ClusterInfo> ClusterAssignments { get; set; } = new Dictionary<Guid, ClusterInfo>();
            public int ObjectCount { get; set; }
            public int ClusterCount { get; set; }
            public double DurationMs { get; set; }
            /// <summary>
            /// True only when the compute succeeded and did not report NeedsOptiX.
            /// </summary>
            public bool OptiXAnalysisRan { get; set; }
        }

        /// <summary>
        /// Information about a cluster assignment.
        /// </summary>
        public class ClusterInfo
        {
            /// <summary>
            /// The run handler fills only ClusterId. ClusterType stays "Unknown", AverageHeight
            /// stays null and ObjectCount stays 0.
            /// </summary>
            public int ClusterId { get; set; }
            public string ClusterType { get; set; } = "Unknown";
            public double? AverageHeight { get; set; }
            public int ObjectCount { get; set; }
        }

        /// <summary>
        /// Request to get clustering configuration.
        /// </summary>
        public class GetClusteringConfigRequest
        {
        }

        /// <summary>
        /// Response containing clustering configuration.
        /// </summary>
        public class GetClusteringConfigResponse
        {
            public bool Success { get; set; }
            public string Error { get; set; }
            /// <summary>
            /// Defaults to a new config, so a response never starts with a null Config.
            /// </summary>
            public ClusterConfig Config { get; set; } = new ClusterConfig();
        }

        /// <summary>
        /// Request to set clustering configuration.
        /// </summary>
        public class SetClusteringConfigRequest
        {
            public ClusterConfig Config { get; set; } = new ClusterConfig();
        }

        /// <summary>
        /// Response to set clustering configuration.
        /// </summary>
        public class SetClusteringConfigResponse
        {
            public bool Success { get; set; }
            public string Error { get; set; }
            public string Message { get; set; }
        }
    }
}
