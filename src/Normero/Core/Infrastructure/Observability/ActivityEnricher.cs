using System.Diagnostics;
using Normero.Core.Observability;

namespace Normero.Core.Infrastructure.Observability;

/// <summary>
/// Signal enricher: a signal that carries no trace ids gets those of the activity current
/// where it is emitted. Installed once per process; a second Install does nothing.
/// </summary>
public static class ActivityEnricher
{
    private static readonly object _lock = new object();
    private static bool _installed;

    public static void Install()
    {
        lock (_lock)
        {
            if (_installed)
            {
                return;
            }
            Runtime.AddEnricher(Enrich);
            _installed = true;
        }
    }

    public static Signal Enrich(Signal signal)
    {
        var current = Activity.Current;
        if (signal.Ids is not null || current is null)
        {
            return signal;
        }
        return signal with
        {
            Ids = new SpanIds(
                current.TraceId.ToHexString(),
                current.SpanId.ToHexString(),
                current.ParentSpanId == default ? null : current.ParentSpanId.ToHexString())
        };
    }
}
