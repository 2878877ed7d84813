using System.Threading;
using System.Threading.Tasks;

namespace Normero.Core.Observability.Sinks
{
    /// <summary>
    /// One consumer of emitted signals.
    /// </summary>
    public interface ISink
    {
        /// <summary>
        /// Emit returns void; SpillSink drops a signal rather than throwing from here.
        /// </summary>
        void Emit(Signal signal);
        Task FlushAsync(CancellationToken ct);
        ValueTask DisposeAsync();
    }
}
