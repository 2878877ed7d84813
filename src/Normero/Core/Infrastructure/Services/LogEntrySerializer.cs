using System;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using Normero.Core.Observability;

namespace Normero.Core.Infrastructure.Services
{
    /// <summary>
    /// Writes the legacy line-log entries of PanelLogger as JSON lines
    /// ({ timestamp, level, component, message, context }), the shape LegacyLogEntryReader reads.
    /// </summary>
    public static class LogEntrySerializer
    {
        public static LegacyLogEntry Create(LogLevel level, string message, string? component = null, LegacyLogContext? context = null)
        {
            return new LegacyLogEntry
            {
                Timestamp = Now(),
                Level = level.ToString(),
                Component = component,
                Message = message ?? string.Empty,
                Context = context
            };
        }

        /// <summary>
        /// Entry for the specialized logs (timeouts, bridge connection, acoustics, ...): DEBUG level,
        /// with the thread id, operation and phase in its context.
        /// </summary>
        public static LegacyLogEntry CreateSpecialized(string message, string? operation, string? phase)
        {
            return Create(LogLevel.DEBUG, message, null, new LegacyLogContext
            {
                ThreadId = Thread.CurrentThread.ManagedThreadId,
                Operation = operation,
                Phase = phase
            });
        }

        /// <summary>
        /// One line of JSON; the wire names and the dropping of null fields come from the
        /// attributes on LegacyLogEntry and LegacyLogContext.
        /// </summary>
        public static string ToJsonLine(LegacyLogEntry entry)
        {
            return JsonSerializer.Serialize(entry);
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }
    }
}
