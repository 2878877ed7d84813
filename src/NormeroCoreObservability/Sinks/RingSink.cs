using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Normero.Core.Observability.Sinks;

/// <summary>
/// Fixed-capacity in-memory buffer; drops the oldest signal on wrap.
/// Useful for last-N-events triage after crashes.
/// </summary>
public sealed class RingSink : ISink
{
    private readonly int _capacity;
    private readonly Queue<Signal> _buf;
    private readonly object _lock = new();

    /// <summary>
    /// A capacity of zero or less makes every Emit dequeue from an empty queue and throw.
    /// </summary>
    public RingSink(int capacity = 2048)
    {
        _capacity = capacity;
        _buf = new Queue<Signal>(capacity);
    }

    /// <inheritdoc />
    public void Emit(Signal signal)
    {
        lock (_lock)
        {
            // With capacity 3 and signals a,b,c, emitting d removes a, leaving b,c,d.
            if (_buf.Count >= _capacity)
            {
                _buf.Dequeue();
            }
            _buf.Enqueue(signal);
        }
    }

    /// <summary>Snapshot the buffered signals, oldest first.</summary>
    public IReadOnlyList<Signal> Snapshot()
    {
        lock (_lock)
        {
            return _buf.ToArray();
        }
    }

    /// <inheritdoc />
    public Task FlushAsync(CancellationToken ct) => Task.CompletedTask;

    /// <inheritdoc />
    public ValueTask DisposeAsync() => default;
}
