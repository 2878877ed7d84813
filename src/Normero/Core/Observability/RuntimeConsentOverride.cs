using System.Threading;

namespace Normero.Core.Observability
{
    /// <summary>
    /// Runtime consent overrides set by ConsentDialog before telemetry starts.
    /// These prevent the ordering problem where TelemetryInitializer.Initialize()
    /// reads SessionContext.Consent before the user has seen the consent dialog.
    /// 
    /// Set these BEFORE calling TelemetryInitializer.Initialize().
    /// </summary>
    public static class RuntimeConsentOverride
    {
        // Using int for Interlocked — 0=not set, 1=true, -1=false
        private static volatile int _telemetry  = 0; // 0=not set
        /// <summary>
        /// Each flag is tri-state: 0 means no override and the session value wins; 1 forces allow;
        /// -1 forces deny.
        /// </summary>
        private static volatile int _mlEvents   = 0;
        private static volatile int _crashUpload = 0;

        /// <summary>
        /// Overrides only affect readers that resolve after this call, so set them before telemetry
        /// initialization reads consent.
        /// </summary>
        public static void SetTelemetry(bool allow)
            => Interlocked.Exchange(ref _telemetry, allow ? 1 : -1);

        public static void SetMlEvents(bool allow)
            => Interlocked.Exchange(ref _mlEvents, allow ? 1 : -1);

        public static void SetCrashUpload(bool allow)
            => Interlocked.Exchange(ref _crashUpload, allow ? 1 : -1);

        /// <summary>Clear all overrides.</summary>
        public static void Clear()
        {
            // Returns every flag to 0, so each resolver falls back to its session value again.
            Interlocked.Exchange(ref _telemetry,   0);
            Interlocked.Exchange(ref _mlEvents,    0);
            Interlocked.Exchange(ref _crashUpload, 0);
        }

        // Resolvers — return override if set, fall back to the session value
        public static bool ResolveTelemetry(bool sessionValue)
        {
            // Read the volatile field once, so the check and the result use the same value even if
            // another thread changes it.
            int v = _telemetry;
            return v == 0 ? sessionValue : v == 1;
        }

        public static bool ResolveMlEvents(bool sessionValue)
        {
            int v = _mlEvents;
            return v == 0 ? sessionValue : v == 1;
        }

        public static bool ResolveCrashUpload(bool sessionValue)
        {
            int v = _crashUpload;
            return v == 0 ? sessionValue : v == 1;
        }
    }
}
