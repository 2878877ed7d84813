/*
 * Highlights one segment of each selected curve whose semantic preset marks it as a U or L shape
 * with a custom opening side, then draws an arrowhead at that segment's midpoint pointing away
 * from the curve's area centroid. SetEnabled creates one shared conduit on first use and toggles
 * its Enabled flag under a lock, while the static _enabled flag gates both overrides.
 * CalculateBoundingBox and DrawForeground repeat the same selection filter and edge lookup, so the
 * box Rhino is given covers each highlighted edge.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Semantic.Core;
using Rhino;
using Rhino.Geometry;

namespace Normero.Features.Systems.Visualization;

/// <summary>
/// Display conduit that draws the opening edge of selected U/L shape profiles: colored cyan
/// and an outward arrow when opening_side is custom. Used to visualize shape correction and open edge.
/// </summary>
public class OpeningEdgeConduit : Rhino.Display.DisplayConduit
{
    /// <summary>
    /// Created lazily and kept for the process; disabling only clears its Enabled flag.
    /// </summary>
    private static OpeningEdgeConduit? _instance;
    private static bool _enabled;
    private static readonly object _lock = new();

    /// <summary>Cyan highlight for the opening edge.</summary>
    private static readonly Color EdgeColor = Color.FromArgb(220, 0, 180, 255);

    /// <summary>Arrow color (opposite to opening, pointing outward).</summary>
    private static readonly Color ArrowColor = Color.FromArgb(255, 255, 200, 0);

    /// <summary>
    /// Arrow length in world units; the wing offsets below are fractions of it.
    /// </summary>
    private const double ArrowSize = 1.0;

    private OpeningEdgeConduit() { }

    public static void SetEnabled(bool enabled)
    {
        lock (_lock)
        {
            // Returning on an unchanged state avoids a second log line.
            if (_enabled == enabled) return;
            _enabled = enabled;
            if (enabled)
            {
                // Reuses the existing conduit, so enabling again does not create a second one.
                _instance ??= new OpeningEdgeConduit();
                _instance.Enabled = true;
                PanelLogger.LogInfo("OpeningEdgeConduit: Enabled");
            }
            else
            {
                if (_instance != null)
                    _instance.Enabled = false;
                PanelLogger.LogInfo("OpeningEdgeConduit: Disabled");
            }
        }
    }

    /// <summary>
    /// Read without the lock; it reflects the last value SetEnabled stored.
    /// </summary>
    public static bool IsEnabled => _enabled;

    /// <summary>
    /// Preset type and mode passed to GetPresetData for every selected object.
    /// </summary>
    private const string PresetType = "urban";
    private const string Mode = "2d";

    private static string GetStringParam(IReadOnlyDictionary<string, object>? @params, string key)
    {
        // A missing dictionary, key or value yields "", which fails the shape check below.
        if (@params == null || !@params.TryGetValue(key, out var v)) return "";
        return v?.ToString() ?? "";
    }

    /// <summary>
    /// Normalizes numbers to int: a double 2.6 rounds to 3, a string "4" parses to 4, anything else
    /// gives 0, so the first segment is used.
    /// </summary>
    private static int GetIntParam(IReadOnlyDictionary<string, object>? @params, string key)
    {
        if (@params == null || !@params.TryGetValue(key, out var v)) return 0;
        if (v is int i) return i;
        if (v is long l) return (int)l;
        if (v is double d) return (int)System.Math.Round(d);
        if (v is float f) return (int)System.Math.Round(f);
        if (int.TryParse(v?.ToString(), out var p)) return p;
        return 0;
    }

    protected override void CalculateBoundingBox(Rhino.Display.CalculateBoundingBoxEventArgs e)
    {
        if (!_enabled) return;
        try
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            var selected = doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false);
            // Nothing selected means this conduit adds nothing to the box.
            if (selected == null || !selected.Any()) return;

            var provider = SemanticContext.Instance;
            foreach (var obj in selected)
            {
                if (obj?.Geometry is not Curve crv) continue;
                var data = provider.GetPresetData(obj.Id, PresetType, Mode);
                if (data?.Params == null) continue;
                var shape = GetStringParam(data.Params, "shape");
                var openingSide = GetStringParam(data.Params, "opening_side");
                // The shape match is case-sensitive, while opening_side is compared ignoring case.
                if (shape != "U" && shape != "L") continue;
                if (!string.Equals(openingSide, "custom", StringComparison.OrdinalIgnoreCase)) continue;

                var edges = crv.DuplicateSegments();
                if (edges == null || edges.Length == 0) continue;
                // Clamps into range: index 7 on a curve with 4 segments picks segment 3, and -1
                // picks segment 0.
                var edgeIndex = System.Math.Clamp(GetIntParam(data.Params, "opening_edge_index"), 0, edges.Length - 1);
                var edge = edges[edgeIndex];
                if (edge == null || !edge.IsValid) continue;

                var bbox = edge.GetBoundingBox(accurate: true);
                if (bbox.IsValid)
                    e.IncludeBoundingBox(bbox);
            }
        }
        catch (Exception ex)
        {
            // One exception ends the rest of this pass, and only its message is logged.
            PanelLogger.LogDebug("OpeningEdgeConduit CalculateBoundingBox: " + ex.Message);
        }
    }

    protected override void DrawForeground(Rhino.Display.DrawEventArgs e)
    {
        if (!_enabled) return;

        try
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            var selected = doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false);
            if (selected == null || !selected.Any()) return;

            var provider = SemanticContext.Instance;
            var display = e.Display;

            foreach (var obj in selected)
            {
                if (obj?.Geometry is not Curve crv) continue;
                var data = provider.GetPresetData(obj.Id, PresetType, Mode);
                if (data?.Params == null) continue;
                var shape = GetStringParam(data.Params, "shape");
                var openingSide = GetStringParam(data.Params, "opening_side");
                if (shape != "U" && shape != "L") continue;
                if (!string.Equals(openingSide, "custom", StringComparison.OrdinalIgnoreCase)) continue;

                var edges = crv.DuplicateSegments();
                if (edges == null || edges.Length == 0) continue;
                var edgeIndex = System.Math.Clamp(GetIntParam(data.Params, "opening_edge_index"), 0, edges.Length - 1);
                var edge = edges[edgeIndex];
                if (edge == null || !edge.IsValid) continue;

                // Highlight the opening edge
                display.DrawCurve(edge, EdgeColor, 3);

                // Draw arrow pointing outward (opposite to opening direction)
                var midPt = edge.PointAtNormalizedLength(0.5);
                // Takes the tangent at the domain midpoint, while midPt is the arc-length
                // midpoint; on a line segment both are the same point.
                var midT = edge.Domain.ParameterAt(0.5);
                var edgeTangent = edge.TangentAt(midT);
                edgeTangent.Unitize();

                // Compute gives null for a curve without an area; midPt is then used, toCenter is
                // zero and the perpendicular is never flipped.
                var amp = AreaMassProperties.Compute(crv);
                var center = amp?.Centroid ?? midPt;
                var toCenter = center - midPt;
                toCenter.Unitize();
                // Rotates the tangent 90 degrees in the XY plane, so the arrow ignores Z.
                var perpOutward = new Vector3d(-edgeTangent.Y, edgeTangent.X, 0);
                // A positive dot product means the perpendicular points toward the centroid, so it
                // is flipped outward.
                if (perpOutward * toCenter > 0) perpOutward.Reverse();
                perpOutward.Unitize();

                // With midPt at the origin, tangent (1,0,0) and outward (0,-1,0), the tip is
                // (0,-1) and the wings are (0.25,0.3) and (-0.25,0.3).
                var arrowEnd = midPt + perpOutward * ArrowSize;
                var wingLeft = midPt - perpOutward * ArrowSize * 0.3 + edgeTangent * ArrowSize * 0.25;
                var wingRight = midPt - perpOutward * ArrowSize * 0.3 - edgeTangent * ArrowSize * 0.25;

                // Each wing is drawn as a line from the tip, giving an open chevron without a
                // shaft.
                display.DrawLine(new Line(arrowEnd, wingLeft), ArrowColor, 2);
                display.DrawLine(new Line(arrowEnd, wingRight), ArrowColor, 2);
            }
        }
        catch (Exception ex)
        {
            PanelLogger.LogDebug("OpeningEdgeConduit DrawForeground: " + ex.Message);
        }
    }
}
