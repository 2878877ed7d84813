using System.Threading;
using System.Threading.Tasks;

namespace Normero.Core.Observability.Sinks;

/// <summary>
/// Discards all Signals.
/// </summary>
public sealed class NullSink : ISink
{
    /// <summary>Shared singleton — NullSink carries no state.</summary>
    public static readonly NullSink Instance = new();

    /// <summary>
    /// Private so the shared Instance is the only NullSink.
    /// </summary>
    private NullSink()
    {
    }

    /// <inheritdoc />
    public void Emit(Signal signal)
    {
    }

    /// <inheritdoc />
    public Task FlushAsync(CancellationToken ct) => Task.CompletedTask;

    /// <inheritdoc />
    public ValueTask DisposeAsync() => default;
}
