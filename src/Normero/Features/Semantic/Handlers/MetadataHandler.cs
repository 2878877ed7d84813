using System;
using System.Collections.Generic;

namespace Normero.Features.Semantic.Handlers
{
    /// <summary>
    /// Response from OptiX availability check.
    /// </summary>
    public class CheckOptiXResponse
    {
        public bool Available { get; set; }
        public string Error { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Request to run OptiX analysis on the scene.
    /// </summary>
    public class RunOptiXAnalysisRequest
    {
        /// <summary>
        /// Nothing in these classes says how a null list is treated.
        /// </summary>
        public List<Guid> ObjectIds { get; set; }
        /// <summary>
        /// Defaults to 16, the same count the clustering handler passes to its compute call.
        /// </summary>
        public int RaysPerObject { get; set; } = 16;
    }

    /// <summary>
    /// Response from OptiX analysis execution.
    /// </summary>
    public class RunOptiXAnalysisResponse
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public string Message { get; set; }
        public int ObjectCount { get; set; }
        public int FeatureCount { get; set; }
        public double DurationMs { get; set; }
    }
}
