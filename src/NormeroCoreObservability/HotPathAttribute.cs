namespace Normero.Core.Observability
{
    /// <summary>
    /// Marker for methods / types on hot paths. PII a hot path:
    ///
    /// * Logger musí zachytit summary (count, ms), ne per-item content.
    /// * Span-per-item na hot path = PII leak + noise; místo toho <c>Diag.Histogram</c> nebo
    ///   <c>Span.SetAttribute("cells.visited", n)</c> na outer span.
    /// * Trace.RootSpan per request je v pořádku, Trace.Span per item ne.
    ///
    /// Atribut je informační.
    /// </summary>
    [System.AttributeUsage(
        System.AttributeTargets.Method | System.AttributeTargets.Class | System.AttributeTargets.Struct,
        AllowMultiple = false,
        Inherited = true)]
    public sealed class HotPathAttribute : System.Attribute
    {
    }
}
