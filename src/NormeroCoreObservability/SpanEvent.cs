/*
 * Describes a named event at a Unix-nanosecond time within a span, with optional attributes.
 */
using System.Collections.Generic;

namespace Normero.Core.Observability;

public sealed record SpanEvent(
    string Name,
    long UnixNs,
    IReadOnlyDictionary<string, object?>? Attrs);
