using Normero.Core.Domain.Interfaces;

namespace Normero.Adapter.Rhino.Infrastructure
{
    /// <summary>
    /// Service locator for the Rhino-side services, set by the plug-in at load
    /// (same pattern as ServiceLocator).
    /// </summary>
    public static class AdapterLocator
    {
        /// <summary>
        /// Document state service (baking geometry with semantics, bulk writes).
        /// Initialized in NormeRoPlugIn.OnLoad.
        /// </summary>
        public static IDocumentStateService? DocumentState { get; set; }

        /// <summary>
        /// Systems orchestrator (looks up a running system by id).
        /// Initialized in NormeRoPlugIn.OnLoad.
        /// </summary>
        public static ISystemsOrchestrator? SystemsOrchestrator { get; set; }
    }
}
