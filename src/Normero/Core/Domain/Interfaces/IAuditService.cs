using System.Threading.Tasks;

namespace Normero.Core.Domain.Interfaces;

/// <summary>
/// Service for diagnostic audit logging.
///
/// Design principles:
/// - NON-BLOCKING: Writes happen in background thread
/// - SILENT: Errors are logged but never surface to user
/// - BEST-EFFORT: Queue with time or size limit, drop oldest if full
/// - FUTURE-PROOF: Semantic changes instrumented now, logged later when SQL ready
///
/// This service provides visibility into which feature is running when crashes occur.
/// We do NOT replace Log4Net - this is application-level activity tracking.
/// </summary>
public interface IAuditService
{
    /// <summary>
    /// Initialize audit service. Call once during add-in startup.
    /// </summary>
    Task InitializeAsync();

    /// <summary>
    /// Flush all pending audit events synchronously on shutdown.
    /// Flushes audit events and diagnostics. Limited to 3 seconds.
    /// </summary>
    Task FlushAllAsync();
}
