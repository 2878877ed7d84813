/*
 * Exposes the noise-map display through IConduitProvider by forwarding to the static
 * NoiseMapConduit.Instance; Remove, Clear, Enable and Disable do nothing when no instance has been
 * created.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Normero.Core.Domain.Interfaces;

namespace Normero.Features.Acoustics.Visualization;

/// <summary>
/// IConduitProvider for acoustic heatmap (noise map) conduit.
/// Provides IConduitProvider access to NoiseMapConduit.
/// </summary>
public class NoiseMapConduitProvider : IConduitProvider
{
    public string ConduitId => "noise-map";
    /// <summary>
    /// Reports false while no conduit instance exists.
    /// </summary>
    public bool IsEnabled => NoiseMapConduit.Instance?.Enabled ?? false;

    public Task MaterializeAsync(IEnumerable<Guid> objectIds)
    {
        // Noise map is a display mode, not object-materialized.
        return Task.CompletedTask;
    }

    public void Remove(IEnumerable<Guid> objectIds)
    {
        NoiseMapConduit? c = NoiseMapConduit.Instance;
        // Nulls make UpdateMap swap in an empty mesh and drop the cached points, levels and grid
        // size; rays are kept, and unlike Clear no redraw is requested.
        c?.UpdateMap(null, null);
    }

    public void Clear()
    {
        NoiseMapConduit? c = NoiseMapConduit.Instance;
        if (c != null)
        {
            c.UpdateMap(null, null);
            Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
        }
    }

    public void Enable()
    {
        NoiseMapConduit? c = NoiseMapConduit.Instance;
        if (c != null)
        {
            c.Enabled = true;
            // Redraw so the viewports show the new Enabled state at once.
            Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
        }
    }

    public void Disable()
    {
        NoiseMapConduit? c = NoiseMapConduit.Instance;
        if (c != null)
        {
            c.Enabled = false;
            Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
        }
    }
}
