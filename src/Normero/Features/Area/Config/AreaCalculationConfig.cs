namespace Normero.Features.Area.Config
{
    /// <summary>
    /// Configuration constants for area calculation and selection control
    /// </summary>
    public static class AreaCalculationConfig
    {
        /// <summary>
        /// Enable detailed logging of area calculations (for debugging)
        /// </summary>
        public static bool EnableDebugMode = false;

        /// <summary>
        /// Enable file logging (can write to Normero folder or log file)
        /// </summary>
        public static bool EnableFileLogging = false;

        /// <summary>
        /// Maximum number of objects that can be selected at once
        /// Prevents hanging on huge selections
        /// </summary>
        public static int MaxSelectionSize = 3000;

        /// <summary>
        /// Warning threshold - show confirmation if this many objects selected
        /// </summary>
        public static int WarningSelectionSize = 500;

        /// <summary>
        /// Minimum object size (mm) - skip objects smaller than this
        /// </summary>
        public static double MinObjectSize = 0.05; // ~50 microns

        /// <summary>
        /// Batch size for processing objects - commit every N objects
        /// Larger batches = faster for small objects, but slower memory release
        /// </summary>
        public static int BatchSize = 25;

        /// <summary>
        /// Enable profile cache per object - caches FlatCoverageRect + level count
        /// between pipeline phases (TagPanel, Export) for the same object
        /// </summary>
        public static bool EnablePerObjectCache = true;

        /// <summary>
        /// Threshold for parallel processing - use multiple cores if >= this many faces
        /// </summary>
        public static int ParallelFaceThreshold = 50;
    }
}
