/*
 * Times an action with a stopwatch and logs a warning when it takes 2 ms or longer.
 */
using System;
using System.Diagnostics;
using Normero.Core.Infrastructure.Services;

namespace Normero.Core.Infrastructure.Diagnostics
{
    public static class ConduitPerformanceLogger
    {
        private const double LogThresholdMs = 2.0;

        public static void Measure(string conduitName, string phase, Action action)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                action();
            }
            finally
            {
                sw.Stop();
                // The check runs in `finally`, so a slow action that throws is still logged, and
                // its exception still propagates to the caller.
                if (sw.Elapsed.TotalMilliseconds >= LogThresholdMs)
                {
                    PanelLogger.LogWarn($"[ConduitPerf] {conduitName}.{phase}: {sw.Elapsed.TotalMilliseconds:F2}ms (threshold={LogThresholdMs}ms)");
                }
            }
        }
    }
}
