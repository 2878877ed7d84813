using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Normero.Core.Observability.Sinks;

/// <summary>
/// Captures Signals into a thread-safe list for inspection. Used by unit
/// tests; also handy during development for snapshot assertions.
/// </summary>
public sealed class InMemorySink : ISink
{
    private readonly List<Signal> _signals = new();
    private readonly object _lock = new();

    /// <inheritdoc />
    public void Emit(Signal signal)
    {
        lock (_lock)
        {
            _signals.Add(signal);
        }
    }

    /// <summary>Clear the buffer and return the captured signals in arrival order.</summary>
    public IReadOnlyList<Signal> Drain()
    {
        lock (_lock)
        {
            // Copy and clear under one lock so no signal is lost or returned twice between them.
            var copy = _signals.ToArray();
            _signals.Clear();
            return copy;
        }
    }

    /// <summary>Snapshot the captured signals without clearing.</summary>
    public IReadOnlyList<Signal> Snapshot()
    {
        lock (_lock)
        {
            return _signals.ToArray();
        }
    }

    /// <summary>Count of currently buffered signals.</summary>
    public int Count
    {
        get
        {
            lock (_lock)
            {
                return _signals.Count;
            }
        }
    }

    /// <inheritdoc />
    public Task FlushAsync(CancellationToken ct) => Task.CompletedTask;

    /// <inheritdoc />
    public ValueTask DisposeAsync() => default;
}
