namespace Normero.Core.Observability
{
    /// <summary>
    /// Shared classification helper for the launcher's soft-kill marker.
    /// </summary>
    public static class LauncherKillMarker
    {
        /// <summary>Bare filename of the flag the launcher writes on hard kill.</summary>
        public const string KillFlagFile = ".launcher_killed.flag";
    }
}
