using Normero.Core.Infrastructure.Services;
using Rhino;
using Rhino.Geometry;
using Normero.Core.Domain.Context;
using Normero.Features.Systems.Context;
using Normero.Core.Domain.Infrastructure;
using Normero.Features.Systems.Services;
using Normero.Adapter.Rhino.Infrastructure;
using Normero.Features.Urban.Context;
using Normero.Features.Acoustics.Services;

namespace Normero.Features.Acoustics.Handlers;

/// <summary>
/// Carries no fields; the request type alone selects the clear operation.
/// </summary>
public class ClearAcousticsRequest { }

/// <summary>
/// Error is meant to be read only when Success is false.
/// </summary>
public class ClearAcousticsResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}
