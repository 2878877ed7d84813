using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Normero.Core.Observability.Sinks;

/// <summary>
/// Broadcast Signals to every wrapped sink. A failure in one sink does not
/// stop delivery to the others.
/// </summary>
public sealed class CompositeSink : ISink
{
    private readonly ISink[] _sinks;

    /// <summary>
    /// A null params array yields an empty broadcast set rather than a null field.
    /// </summary>
    public CompositeSink(params ISink[] sinks) =>
        _sinks = sinks ?? Array.Empty<ISink>();

    public CompositeSink(IEnumerable<ISink> sinks)
    {
        // Copies the sequence once so later changes to the caller's collection do not affect
        // delivery.
        var list = new List<ISink>();
        foreach (var s in sinks)
        {
            list.Add(s);
        }
        _sinks = list.ToArray();
    }

    /// <inheritdoc />
    public void Emit(Signal signal)
    {
        foreach (var sink in _sinks)
        {
            try
            {
                sink.Emit(signal);
            }
            catch
            {
                // A one-sink failure must not hide signals from the others.
            }
        }
    }

    /// <inheritdoc />
    public async Task FlushAsync(CancellationToken ct)
    {
        foreach (var sink in _sinks)
        {
            try
            {
                // Sinks are flushed one after another; a failing or cancelled sink does not stop
                // the remaining ones.
                await sink.FlushAsync(ct).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        foreach (var sink in _sinks)
        {
            try
            {
                await sink.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }
}
