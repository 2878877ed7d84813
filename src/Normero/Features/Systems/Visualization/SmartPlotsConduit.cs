/*
 * Keeps per-superplot display data for a Rhino viewport and draws it: plot outlines with cached
 * area, centroid, fill mesh and oriented box, subdivision lines, road lanes, junction patches and
 * aggregate metrics. Setters copy incoming geometry outside the lock, swap it into the
 * dictionaries under _dataLock and dispose what they replace. Lane edges, end caps and hatch lines
 * are flattened into draw caches whenever lanes, lane visibility or line-type settings change, so
 * draw callbacks only copy references. PostDrawObjects draws shaded meshes, DrawOverlay draws
 * lines, outlines and labels, and CalculateBoundingBox widens the view bounds; each one snapshots
 * under the lock and draws outside it.
 */
using Normero.Core.Infrastructure.Diagnostics;
using Normero.Features.Systems.Core;
using Normero.Features.Urban.Services;

using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Normero.Features.Systems.Visualization;

/// <summary>
/// A single instance is shared through Instance. Geometry handed in is duplicated, so callers keep
/// ownership of their own objects, and the conduit disposes its copies when they are replaced or
/// cleared.
/// </summary>
public class SmartPlotsConduit : DisplayConduit
{
	/// <summary>
	/// Created lazily by Instance while holding _lock.
	/// </summary>
	private static SmartPlotsConduit _instance;
	private static readonly object _lock = new();
	/// <summary>
	/// Keyed by superplot id. Each list is replaced as a whole by SetPlotsForSuperplot.
	/// SetPlotComputeMetrics and AssignPlotIds change properties on the items in place, under
	/// _dataLock.
	/// </summary>
	private readonly Dictionary<Guid, List<PlotDisplayItem>> _superplotPlots = new();
	private readonly Dictionary<Guid, List<LineCurve>> _subdivisionLines = new();
	private readonly Dictionary<Guid, SuperplotAggregateMetrics> _aggregateMetrics = new();
	/// <summary>
	/// Guards the five per-superplot dictionaries, the three lane draw caches and
	/// _hatchEnabledTypes.
	/// </summary>
	private readonly object _dataLock = new();
	private readonly Dictionary<Guid, List<RoadLaneDisplayItem>> _roadLanes = new();
	private readonly Dictionary<Guid, List<Mesh>> _junctionPatches = new();
	public static readonly Color[] SuperplotPalette =
	[
		Color.FromArgb(120, 99, 102, 241), Color.FromArgb(120, 59, 130, 246),
		Color.FromArgb(120, 16, 185, 129), Color.FromArgb(120, 245, 158, 11),
		Color.FromArgb(120, 139, 92, 246), Color.FromArgb(120, 244, 63, 94),
		Color.FromArgb(120, 20, 184, 166), Color.FromArgb(120, 249, 115, 22),
		Color.FromArgb(120, 168, 85, 247)
	];
	/// <summary>
	/// Every lane edge and end cap uses this color. The lane type's style only sets thickness and
	/// pattern.
	/// </summary>
	private static readonly Color s_laneBoundaryColor = Color.FromArgb(160, 255, 255, 255);
	/// <summary>
	/// Fallback plot fill, used when the active color mode has no color for a plot yet.
	/// </summary>
	private static readonly DisplayMaterial FillMaterial =
		new(Color.FromArgb(55, 230, 225, 240)) { Transparency = 0.78, Shine = 0.0 };
	private static readonly DisplayMaterial FillMaterialSelected =
		new(Color.FromArgb(90, 255, 240, 160)) { Transparency = 0.65, Shine = 0.0 };
	/// <summary>
	/// Outlines are drawn at width 2 in EdgeColor. Selected plots get a second pass at width 4 in
	/// EdgeColorSelected on top.
	/// </summary>
	private static readonly Color EdgeColor = Color.FromArgb(210, 55, 80, 160);
	private static readonly Color EdgeColorSelected = Color.FromArgb(255, 255, 200, 40);
	private static readonly Color EdgeColorSubdiv = Color.FromArgb(200, 255, 140, 0);

	/// <summary>
	/// Lane thickness and hidden state are baked into the draw caches, so a line-type settings
	/// change must rebuild them.
	/// </summary>
	private SmartPlotsConduit()
	{
		ConduitLineTypeSettings.OnSettingsChanged += OnLineTypeSettingsChanged;
	}

	/// <summary>
	/// Takes _dataLock because RebuildLaneDrawCache reads _roadLanes and swaps the caches.
	/// </summary>
	private void OnLineTypeSettingsChanged()
	{
		lock (_dataLock)
		{
			RebuildLaneDrawCache();
		}
	}

	/// <summary>
	/// The lock makes concurrent first calls end up with one shared instance.
	/// </summary>
	public static SmartPlotsConduit Instance
	{
		get
		{
			lock (_lock)
			{
				return _instance ??= new SmartPlotsConduit();
			}
		}
	}

	/// <summary>
	/// Thickness is fixed when the cache is rebuilt. LaneTypeId is kept so DrawOverlay can look up
	/// the line pattern when it draws.
	/// </summary>
	private readonly struct EdgeDrawCall
	{
		public readonly Curve Curve;
		public readonly Color Color;
		public readonly int Thickness;
		public readonly string LaneTypeId;
		public EdgeDrawCall(Curve c, Color col, int t, string laneTypeId) { Curve = c; Color = col; Thickness = t; LaneTypeId = laneTypeId; }
	}
	/// <summary>
	/// A straight segment joining the matching ends of a lane's left and right edges, which closes
	/// the lane outline at both ends.
	/// </summary>
	private readonly struct CapDrawCall
	{
		public readonly Point3d A, B;
		public readonly Color Color;
		public CapDrawCall(Point3d a, Point3d b, Color col) { A = a; B = b; Color = col; }
	}
	/// <summary>
	/// The caches are never changed after they are assigned, only replaced with new lists. This
	/// lets DrawOverlay take the reference under the lock and iterate it without the lock.
	/// </summary>
	private List<EdgeDrawCall> _laneEdgeDrawCache = [];
	private List<CapDrawCall> _laneCapDrawCache = [];
	/// <summary>
	/// One clipped hatch segment lying inside a lane's boundary.
	/// </summary>
	private readonly struct HatchDrawCall
	{
		public readonly Point3d A, B;
		public readonly Color Color;
		public readonly int Thickness;
		public HatchDrawCall(Point3d a, Point3d b, Color col, int t) { A = a; B = b; Color = col; Thickness = t; }
	}
	private List<HatchDrawCall> _laneHatchDrawCache = [];
	/// <summary>
	/// Lane types that got hatch lines in the last rebuild. PostDrawObjects skips the shaded fill
	/// for these types, so the hatch takes the place of the fill. Matching ignores case.
	/// </summary>
	private HashSet<string> _hatchEnabledTypes = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// When false, the lane caches stay empty and lane fills, junction patches and lane bounds are
	/// left out of drawing.
	/// </summary>
	private bool _showRoadLanes = false;
	/// <summary>
	/// Controls both the oriented-box polylines and the subdivision lines in DrawOverlay. It is
	/// read at draw time, so changing it needs no rebuild.
	/// </summary>
	private bool _showObb = false;
	/// <summary>
	/// Read and written only under _enableLock, so repeated enable or disable calls don't touch
	/// Enabled again.
	/// </summary>
	private bool _isConduitEnabled = false; // tracks whether conduit is active

	public enum PlotColorMode { Default, Density, Typology, Quality }
	/// <summary>
	/// Chooses which precomputed fill color PostDrawObjects uses for unselected plots. Default uses
	/// the plot's DisplayColor.
	/// </summary>
	private PlotColorMode _colorMode = PlotColorMode.Typology;
	public PlotColorMode ColorMode { get => _colorMode; set => _colorMode = value; }

	/// <summary>
	/// The Cached* values, FillMesh and ObbPolyline are filled in by SetPlotsForSuperplot.
	/// CachedPropertiesValid stays false when the area computation failed. In that case labels are
	/// skipped and AssignPlotIds ignores the plot.
	/// </summary>
	public class PlotDisplayItem
	{
		public Curve Geometry { get; set; }
		public UrbanMetrics Metrics { get; set; }
		public bool IsSelected { get; set; }
		public Color DisplayColor { get; set; } = Color.FromArgb(180, 0, 200, 255);
		public double CachedArea { get; set; }
		public double CachedPerimeter { get; set; }
		public Point3d CachedCentroid { get; set; }
		public bool CachedPropertiesValid { get; set; }
		public Mesh FillMesh { get; set; }
		public Guid PlotId { get; set; }
		public Dictionary<string, object> PresetParameters { get; set; }
		public Guid SourceSuperplotId { get; set; }
		public Curve FrontEdge { get; set; }
		public PlotComputeMetrics ComputeMetrics { get; set; }
		public Polyline ObbPolyline { get; set; }
		/// <summary>
		/// These three stay null until SetPlotComputeMetrics finds the plot's PlotId. A null color
		/// makes the fill fall back to FillMaterial.
		/// </summary>
		public Color? DensityFillColor { get; set; }
		public Color? TypologyFillColor { get; set; }
		public Color? QualityFillColor { get; set; }
	}

	/// <summary>
	/// A lane strip between two edge curves. FillMesh is built by SetRoadLanes and stays null when
	/// either edge is missing or meshing fails.
	/// </summary>
	public class RoadLaneDisplayItem
	{
		public Guid RoadId { get; set; }
		public string LaneTypeId { get; set; } = "";
		public Curve LeftEdge { get; set; }
		public Curve RightEdge { get; set; }
		public Color FillColor { get; set; }
		public double Width { get; set; }
		public Mesh FillMesh { get; set; }
	}

	/// <summary>
	/// All copying, meshing and measuring happens before the lock, so draw callbacks are not held
	/// up by it. ComputeMetrics and the three mode colors are not copied from the input. They stay
	/// null until SetPlotComputeMetrics runs.
	/// </summary>
	public void SetPlotsForSuperplot(Guid superplotId, IEnumerable<PlotDisplayItem> plots)
	{
		var newItems = new List<PlotDisplayItem>();
		foreach (var p in plots)
		{
			// Items with no geometry, or whose duplicate fails, are dropped, so the stored list
			// can be shorter than the input.
			if (p.Geometry is not null)
			{
				var dup = p.Geometry.DuplicateCurve();
				if (dup is not null)
				{
					// PresetParameters gets a new dictionary holding the same values. FrontEdge is
					// duplicated like Geometry.
					var item = new PlotDisplayItem
					{
						Geometry = dup,
						Metrics = p.Metrics,
						DisplayColor = p.DisplayColor,
						IsSelected = p.IsSelected,
						CachedPropertiesValid = false,
						PlotId = p.PlotId,
						PresetParameters = p.PresetParameters != null ? new Dictionary<string, object>(p.PresetParameters) : null,
						SourceSuperplotId = p.SourceSuperplotId,
						FrontEdge = p.FrontEdge?.DuplicateCurve()
					};
					// Each derived property has its own try block. A failure leaves only that
					// property at its default and still keeps the item.
					try
					{
						// Compute returns null for curves it cannot treat as a closed planar
						// region. CachedPropertiesValid then stays false and area, perimeter and
						// centroid stay at zero.
						var amp = AreaMassProperties.Compute(dup);
						if (amp is not null)
						{
							item.CachedArea = amp.Area;
							item.CachedCentroid = amp.Centroid;
							item.CachedPerimeter = dup.GetLength();
							item.CachedPropertiesValid = true;
						}
					}
					catch { }

					try
					{
						// Only closed, valid, planar outlines get a fill mesh. Plots without one
						// are not shaded and cannot be hit by HitTestRay.
						if (dup.IsClosed && dup.IsValid && dup.IsPlanar())
						{
							var mSettings = MeshingParameters.FastRenderMesh;
							// Uses a 0.01 tolerance to build the planar surface, and only the
							// first resulting brep is meshed.
							var breps = Brep.CreatePlanarBreps(dup, 0.01);
							if (breps is not null && breps.Length > 0)
							{
								var meshes = Mesh.CreateFromBrep(breps[0], mSettings);
								if (meshes is not null && meshes.Length > 0)
								{
									// Meshing one brep can give several meshes. They are joined so
									// each plot holds one fill mesh.
									var combined = new Mesh();
									foreach (var m in meshes) combined.Append(m);
									combined.Compact();
									item.FillMesh = combined;
								}
							}
						}
					}
					catch { }

					try
					{
						var pts = new List<Point3d>();
						// Polyline outlines give their vertices directly, including the repeated
						// closing point. Other curves are sampled at 49 parameters, 48 equal
						// segments counted with both ends.
						if (dup.TryGetPolyline(out var pline))
						{
							for (int i = 0; i < pline.Count; i++) pts.Add(pline[i]);
						}
						else
						{
							var divs = dup.DivideByCount(48, true);
							if (divs is not null)
								foreach (var t in divs) pts.Add(dup.PointAt(t));
						}

						// Fewer than three points cannot enclose an area, so such a plot gets no
						// oriented box.
						if (pts.Count >= 3)
						{
							var xs = new double[pts.Count];
							var ys = new double[pts.Count];
							for (int i = 0; i < pts.Count; i++) { xs[i] = pts[i].X; ys[i] = pts[i].Y; }

							// The box is computed in XY only. It is then placed flat at the
							// centroid Z, or at the first sample's Z when the area properties
							// failed.
							var obb = OrientedBoundingBox.Compute(xs, ys);
							if (obb.CornersX != null && obb.CornersX.Length == 4)
							{
								double z = item.CachedPropertiesValid ? item.CachedCentroid.Z : pts[0].Z;
								// Five points, with the first corner repeated, so the polyline
								// draws as a closed loop.
								item.ObbPolyline = new Polyline(new[]
								{
									new Point3d(obb.CornersX[0], obb.CornersY[0], z),
									new Point3d(obb.CornersX[1], obb.CornersY[1], z),
									new Point3d(obb.CornersX[2], obb.CornersY[2], z),
									new Point3d(obb.CornersX[3], obb.CornersY[3], z),
									new Point3d(obb.CornersX[0], obb.CornersY[0], z) // Close polyline
								});
							}
						}
					}
					catch { }

					newItems.Add(item);
				}
			}
		}

		lock (_dataLock)
		{
			// The old items' geometry and fill meshes for this superplot are disposed, and then
			// the new list takes their place.
			if (_superplotPlots.TryGetValue(superplotId, out var existing))
			{
				foreach (var item in existing)
				{
					item.Geometry?.Dispose();
					item.FillMesh?.Dispose();
				}
			}
			_superplotPlots[superplotId] = newItems;
		}
	}

	/// <summary>
	/// Lines are duplicated under the lock. Null or invalid lines are dropped. Passing null removes
	/// the superplot's entry after disposing its old lines.
	/// </summary>
	public void SetSubdivisionLines(Guid superplotId, IEnumerable<LineCurve> lines)
	{
		lock (_dataLock)
		{
			if (_subdivisionLines.TryGetValue(superplotId, out var old))
			{
				foreach (var l in old) l?.Dispose();
			}
			if (lines != null)
			{
				var duped = new List<LineCurve>();
				foreach (var l in lines)
				{
					if (l != null && l.IsValid)
						duped.Add((LineCurve)l.DuplicateCurve());
				}
				_subdivisionLines[superplotId] = duped;
			}
			else
			{
				_subdivisionLines.Remove(superplotId);
			}
		}
	}

	/// <summary>
	/// Samples both edges at divisions + 1 equal arc-length steps. Vertices are stored in pairs,
	/// left then right. With 32 divisions that gives 66 vertices and 32 quads. Both edges must run
	/// the same way, or the quads cross over. Returns null if either edge or the finished mesh is
	/// invalid.
	/// </summary>
	private static Mesh BuildLaneFillMesh(Curve left, Curve right, int divisions = 32)
	{
		if (!left.IsValid || !right.IsValid) return null;
		var mesh = new Mesh();
		for (int i = 0; i <= divisions; i++)
		{
			double t = (double)i / divisions;
			mesh.Vertices.Add(left.PointAtNormalizedLength(t));
			mesh.Vertices.Add(right.PointAtNormalizedLength(t));
		}
		for (int i = 0; i < divisions; i++)
		{
			// Quad i joins left i (2i), right i (2i+1), right i+1 (2i+3) and left i+1 (2i+2). For
			// i = 0 that is 0, 1, 3, 2, a loop around the strip.
			int lo = i * 2, lo1 = lo + 1, lo2 = lo1 + 1, lo3 = lo1 + 2;
			mesh.Faces.AddFace(lo, lo1, lo3, lo2);
		}
		mesh.Normals.ComputeNormals();
		mesh.Compact();
		if (!mesh.IsValid) return null;
		return mesh;
	}

	/// <summary>
	/// Edges are copied and meshed before the lock. A lane is kept even when an edge is null or
	/// meshing fails; it just has no fill.
	/// </summary>
	public void SetRoadLanes(Guid superplotId, List<RoadLaneDisplayItem> lanes)
	{
		var newItems = new List<RoadLaneDisplayItem>();
		foreach (var l in lanes)
		{
			var left = l.LeftEdge?.DuplicateCurve();
			var right = l.RightEdge?.DuplicateCurve();

			Mesh mesh = null;
			if (left is not null && left.IsValid && right is not null && right.IsValid)
			{
				try { mesh = BuildLaneFillMesh(left, right); }
				catch { }
			}

			newItems.Add(new RoadLaneDisplayItem
			{
				RoadId = l.RoadId,
				LaneTypeId = l.LaneTypeId,
				LeftEdge = left,
				RightEdge = right,
				FillColor = l.FillColor,
				Width = l.Width,
				FillMesh = mesh
			});
		}

		lock (_dataLock)
		{
			// Old edges and meshes for this superplot are disposed. Then the new list is stored
			// and the flat caches are rebuilt from every superplot's lanes.
			if (_roadLanes.TryGetValue(superplotId, out var existing))
			{
				foreach (var old in existing)
				{
					old.LeftEdge?.Dispose();
					old.RightEdge?.Dispose();
					old.FillMesh?.Dispose();
				}
			}
			_roadLanes[superplotId] = newItems;

			// Rebuild flat draw cache
			RebuildLaneDrawCache();
		}
	}

	/// <summary>
	/// The cache is rebuilt before the lock is released, so the overlay cache no longer refers to
	/// the removed edges. The removed curves and meshes are disposed after the lock is released.
	/// </summary>
	public void ClearRoadLanes(Guid superplotId)
	{
		List<RoadLaneDisplayItem> toDispose = null;
		lock (_dataLock)
		{
			if (_roadLanes.TryGetValue(superplotId, out toDispose))
			{
				_roadLanes.Remove(superplotId);
			}

			// Rebuild flat draw cache
			RebuildLaneDrawCache();
		}

		if (toDispose != null)
		{
			foreach (var lane in toDispose)
			{
				lane.LeftEdge?.Dispose();
				lane.RightEdge?.Dispose();
				lane.FillMesh?.Dispose();
			}
		}
	}

	/// <summary>
	/// Hiding lanes empties the caches and showing them refills them, so a rebuild is needed.
	/// </summary>
	public void SetShowRoadLanes(bool show)
	{
		_showRoadLanes = show;
		lock (_dataLock)
		{
			RebuildLaneDrawCache();
		}
	}

	public void SetShowObb(bool show)
	{
		_showObb = show;
	}

	/// <summary>
	/// Precomputes flat draw caches from _roadLanes when data/visibility/line settings change.
	/// Must be called under _dataLock; never from the draw callbacks.
	/// </summary>
	private void RebuildLaneDrawCache()
	{
		// New lists are built and assigned at the end, so readers see either the whole old set or
		// the whole new set. This relies on the caller holding _dataLock.
		var edges = new List<EdgeDrawCall>();
		var caps = new List<CapDrawCall>();

		if (_showRoadLanes)
		{
			foreach (var laneList in _roadLanes.Values)
			{
				foreach (var lane in laneList)
				{
					bool hasLeft = lane.LeftEdge != null && lane.LeftEdge.IsValid;
					bool hasRight = lane.RightEdge != null && lane.RightEdge.IsValid;

					var style = ConduitLineTypeSettings.GetStyle(lane.LaneTypeId);
					int thickness = style.Thickness;

					// Lanes styled Hidden get no edges or caps. They can still get hatch lines,
					// and their fill is not affected.
					if (style.Pattern != ConduitLineTypeSettings.LinePattern.Hidden)
					{
						if (hasLeft) edges.Add(new EdgeDrawCall(lane.LeftEdge, s_laneBoundaryColor, thickness, lane.LaneTypeId));
						if (hasRight) edges.Add(new EdgeDrawCall(lane.RightEdge, s_laneBoundaryColor, thickness, lane.LaneTypeId));
						// Caps need both edges, because they join the edges' start points and
						// their end points.
						if (hasLeft && hasRight)
						{
							caps.Add(new CapDrawCall(lane.LeftEdge.PointAtStart, lane.RightEdge.PointAtStart, s_laneBoundaryColor));
							caps.Add(new CapDrawCall(lane.LeftEdge.PointAtEnd, lane.RightEdge.PointAtEnd, s_laneBoundaryColor));
						}
					}
				}
			}
		}

		// A second pass for hatches. A lane is hatched only when its hatch style is enabled, its
		// pattern is not None and both edges are valid.
		var hatches = new List<HatchDrawCall>();
		var hatchTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		if (_showRoadLanes)
		{
			foreach (var laneList in _roadLanes.Values)
			{
				foreach (var lane in laneList)
				{
					var hatch = ConduitLineTypeSettings.GetHatchStyle(lane.LaneTypeId);
					if (!hatch.Enabled || hatch.Pattern == ConduitLineTypeSettings.HatchPattern.None) continue;

					bool hasLeft = lane.LeftEdge != null && lane.LeftEdge.IsValid;
					bool hasRight = lane.RightEdge != null && lane.RightEdge.IsValid;
					if (!hasLeft || !hasRight) continue;

					hatchTypes.Add(lane.LaneTypeId);
					// Raises the lane fill's alpha by 40, capped at 255, so hatch lines stand out
					// from the fill. For example, alpha 120 becomes 160 and 230 becomes 255.
					var hatchColor = Color.FromArgb(Math.Min(255, lane.FillColor.A + 40), lane.FillColor.R, lane.FillColor.G, lane.FillColor.B);
					GenerateHatchLines(lane.LeftEdge, lane.RightEdge, hatch, hatchColor, hatches);
				}
			}
		}

		_laneEdgeDrawCache = edges;
		_laneCapDrawCache = caps;
		_laneHatchDrawCache = hatches;
		_hatchEnabledTypes = hatchTypes;
	}

	public void SetJunctionPatches(Guid superplotId, List<Mesh> patches)
	{
		// Patches are duplicated before the lock. PostDrawObjects reads them directly, so no cache
		// needs rebuilding.
		var duped = patches.Select(m => m.DuplicateMesh()).ToList();
		lock (_dataLock)
		{
			if (_junctionPatches.TryGetValue(superplotId, out var old))
			{
				foreach (var m in old) m?.Dispose();
			}
			_junctionPatches[superplotId] = duped;
		}
	}

	/// <summary>
	/// Removes the entry under the lock and disposes the meshes after releasing it.
	/// </summary>
	public void ClearJunctionPatches(Guid superplotId)
	{
		List<Mesh> toDispose = null;
		lock (_dataLock)
		{
			if (_junctionPatches.TryGetValue(superplotId, out toDispose))
			{
				_junctionPatches.Remove(superplotId);
			}
		}

		if (toDispose != null)
		{
			foreach (var m in toDispose) m?.Dispose();
		}
	}

	/// <summary>
	/// Removes every kind of data stored for one superplot, including its aggregate metrics. The
	/// lane cache is rebuilt while still locked, and all geometry is disposed after the lock is
	/// released.
	/// </summary>
	public void ClearPlotsForSuperplot(Guid superplotId)
	{
		List<PlotDisplayItem> plots = null;
		List<LineCurve> lines = null;
		List<RoadLaneDisplayItem> lanes = null;
		List<Mesh> patches = null;
		lock (_dataLock)
		{
			if (_superplotPlots.TryGetValue(superplotId, out plots))
				_superplotPlots.Remove(superplotId);
			if (_subdivisionLines.TryGetValue(superplotId, out lines))
				_subdivisionLines.Remove(superplotId);
			if (_roadLanes.TryGetValue(superplotId, out lanes))
				_roadLanes.Remove(superplotId);
			if (_junctionPatches.TryGetValue(superplotId, out patches))
				_junctionPatches.Remove(superplotId);
			_aggregateMetrics.Remove(superplotId);

			RebuildLaneDrawCache();
		}

		if (plots != null)
		{
			foreach (var plot in plots)
			{
				plot.Geometry?.Dispose();
				plot.FillMesh?.Dispose();
			}
		}
		if (lines != null)
		{
			foreach (var l in lines) l?.Dispose();
		}
		if (lanes != null)
		{
			foreach (var lane in lanes)
			{
				lane.LeftEdge?.Dispose();
				lane.RightEdge?.Dispose();
				lane.FillMesh?.Dispose();
			}
		}
		if (patches != null)
		{
			foreach (var m in patches) m?.Dispose();
		}
	}

	/// <summary>
	/// Takes the stored lists out and empties the plot, subdivision and lane dictionaries and the
	/// three lane caches under the lock. Their geometry is disposed after the lock is released.
	/// </summary>
	public void ClearAll()
	{
		List<List<PlotDisplayItem>> plotLists;
		List<List<LineCurve>> lineLists;
		List<List<RoadLaneDisplayItem>> laneLists;
		lock (_dataLock)
		{
			plotLists = _superplotPlots.Values.ToList();
			_superplotPlots.Clear();
			lineLists = _subdivisionLines.Values.ToList();
			_subdivisionLines.Clear();
			laneLists = _roadLanes.Values.ToList();
			_roadLanes.Clear();
			_laneEdgeDrawCache = [];
			_laneCapDrawCache = [];
			_laneHatchDrawCache = [];
		}

		foreach (var plots in plotLists)
		{
			foreach (var plot in plots)
			{
				plot.Geometry?.Dispose();
				plot.FillMesh?.Dispose();
			}
		}
		foreach (var lines in lineLists)
		{
			foreach (var l in lines) l?.Dispose();
		}
		foreach (var lanes in laneLists)
		{
			foreach (var lane in lanes)
			{
				lane.LeftEdge?.Dispose();
				lane.RightEdge?.Dispose();
			}
		}
	}

	/// <summary>
	/// The returned list is new, but its items are the live display items the conduit keeps.
	/// </summary>
	public IReadOnlyList<PlotDisplayItem> GetAllPlots()
	{
		lock (_dataLock)
		{
			return _superplotPlots.Values.SelectMany(x => x).ToList();
		}
	}

	private static Color GetLaneColor(string laneTypeId) => laneTypeId switch
	{
		"sidewalk" => Color.FromArgb(120, 180, 180, 180),
		"drive-lane" => Color.FromArgb(100, 60, 60, 60),
		"bike-lane" => Color.FromArgb(120, 0, 180, 0),
		"parking" => Color.FromArgb(120, 200, 100, 100),
		"bus-lane" => Color.FromArgb(120, 255, 200, 0),
		"tree" => Color.FromArgb(120, 34, 139, 34),
		"median" => Color.FromArgb(120, 100, 100, 100),
		_ => Color.FromArgb(100, 128, 128, 128)
	};

	/// <summary>
	/// Draws a curve with the given pattern (dash-dot, dotted, double line).
	/// Projects pattern segments along the curve in 3D — no manual 2D space transforms.
	/// Called from DrawOverlay only; never from PostDrawObjects.
	/// </summary>
	private static void DrawPatternedCurve(DisplayPipeline display, Curve curve,
		Color color, int thickness, ConduitLineTypeSettings.LinePattern pattern)
	{
		// A pattern with no definition draws as a plain solid curve.
		if (!ConduitLineTypeSettings.PatternDefinitions.TryGetValue(pattern, out var def))
		{
			display.DrawCurve(curve, color, thickness);
			return;
		}

		// Pattern segment lengths are scaled by a fixed factor
		const double PATTERN_SCALE = 0.15;

		var dashes = def.Dashes;
		var gaps = def.Gaps;
		// An empty dash list or a zero-length cycle also draws solid. A zero-length curve draws
		// nothing.
		if (dashes.Length == 0) { display.DrawCurve(curve, color, thickness); return; }

		var curveLen = curve.GetLength();
		if (curveLen <= 0) return;

		// Build alternating sequence: [drawLen0, gapLen0, drawLen1, gapLen1, ...]
		int n = Math.Max(dashes.Length, gaps.Length);
		// Shorter dash or gap arrays are padded with their last value. For example, dashes [4, 1]
		// and gaps [2] give draw 0.6, gap 0.3, draw 0.15, gap 0.3, a cycle of 1.35.
		var sequence = new List<(double Len, bool Draw)>();
		for (int i = 0; i < n; i++)
		{
			double drawLen = i < dashes.Length ? dashes[i] * PATTERN_SCALE : dashes[dashes.Length - 1] * PATTERN_SCALE;
			double gapLen = i < gaps.Length ? gaps[i] * PATTERN_SCALE : gaps[gaps.Length - 1] * PATTERN_SCALE;
			sequence.Add((drawLen, true));
			sequence.Add((gapLen, false));
		}

		// Walk the curve: draw/skip segments in 3D along the actual curve geometry
		double totalCycle = 0;
		foreach (var s in sequence) totalCycle += s.Len;
		if (totalCycle <= 0) { display.DrawCurve(curve, color, thickness); return; }

		double currentLength = 0;
		int segIndex = 0;

		// Steps along the arc length and repeats the sequence using the index modulo its count.
		// The last step is clamped to the curve's end. Drawn pieces of 0.001 or less are skipped.
		while (currentLength < curveLen)
		{
			// Wrap around the sequence (cyclic pattern)
			var seg = sequence[segIndex % sequence.Count];
			double segLen = seg.Len;
			bool draw = seg.Draw;
			double segEnd = Math.Min(currentLength + segLen, curveLen);

			if (draw && segEnd > currentLength + 0.001)
			{
				// LengthParameter turns an arc length into a curve parameter, so Trim cuts out
				// exactly that stretch of the curve.
				if (curve.LengthParameter(currentLength, out double t0) &&
					curve.LengthParameter(segEnd, out double t1))
				{
					var subCurve = curve.Trim(t0, t1);
					if (subCurve != null && subCurve.IsValid)
						display.DrawCurve(subCurve, color, thickness);
				}
			}

			currentLength = segEnd;
			segIndex++;
		}
	}

	/// <summary>
	/// Generates hatch lines clipped to the lane quad boundary.
	/// Stores results in output as HatchDrawCall structs for cached draw-time rendering.
	/// </summary>
	private static void GenerateHatchLines(Curve left, Curve right, ConduitLineTypeSettings.LaneHatchStyle style,
		Color color, List<HatchDrawCall> output)
	{
		// Hatch spacing is the style's Scale, with a floor of 0.05 so a tiny or zero scale cannot
		// produce huge line counts.
		const int SUBDIVISIONS = 32;
		double scale = style.Scale;
		if (scale < 0.05) scale = 0.05;

		// maxDist is the XY diagonal of the box around both edges. Test lines run that far plus 1
		// both ways, which is enough to cross the lane anywhere.
		var bbox = left.GetBoundingBox(true);
		bbox.Union(right.GetBoundingBox(true));
		if (!bbox.IsValid) return;

		var min = bbox.Min;
		var max = bbox.Max;
		double bw = max.X - min.X, bh = max.Y - min.Y;
		double maxDist = Math.Sqrt(bw * bw + bh * bh);
		if (maxDist < 0.01) return;

		// Build lane quad boundary curve
		var leftPts = new Point3d[SUBDIVISIONS + 1];
		var rightPts = new Point3d[SUBDIVISIONS + 1];
		for (int i = 0; i <= SUBDIVISIONS; i++)
		{
			double t = (double)i / SUBDIVISIONS;
			leftPts[i] = left.PointAtNormalizedLength(t);
			rightPts[i] = right.PointAtNormalizedLength(t);
		}

		// The closed boundary runs forward along the left edge, back along the right edge, and
		// then to the first left point. That is 33 + 33 + 1 = 67 points.
		var boundaryPts = new List<Point3d>(leftPts.Length + rightPts.Length + 1);
		boundaryPts.AddRange(leftPts);
		for (int i = rightPts.Length - 1; i >= 0; i--) boundaryPts.Add(rightPts[i]);
		boundaryPts.Add(leftPts[0]);

		var boundaryPolyline = new Polyline(boundaryPts);
		var boundaryCurve = boundaryPolyline.ToPolylineCurve();
		if (boundaryCurve == null || !boundaryCurve.IsValid) return;

		var directions = GetHatchDirections(style.Pattern);
		// Hatch lines lie at the middle Z of the lane box. Intersections are found in 3D, so lines
		// only register where the boundary lies at that height within 0.01.
		double z = (min.Z + max.Z) * 0.5;
		var plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);

		foreach (var dirRaw in directions)
		{
			// perp is lineDir turned 90° in XY. Offsets along perp space the parallel hatch lines
			// apart.
			var lineDir = new Vector3d(dirRaw.X, dirRaw.Y, 0);
			lineDir.Unitize();
			var perp = new Vector3d(-lineDir.Y, lineDir.X, 0);

			// Projecting the four box corners onto perp gives the range of offsets that the hatch
			// lines must cover.
			double minPerp = double.MaxValue, maxPerp = double.MinValue;
			foreach (var c in new[] {
				new Point3d(min.X, min.Y, z), new Point3d(max.X, min.Y, z),
				new Point3d(max.X, max.Y, z), new Point3d(min.X, max.Y, z)
			})
			{
				double d = c.X * perp.X + c.Y * perp.Y;
				if (d < minPerp) minPerp = d;
				if (d > maxPerp) maxPerp = d;
			}

			// For example, an offset range of 10 with scale 0.5 gives count 21, and the loop then
			// makes 22 lines. A direction needing more than 2000 is skipped entirely.
			int count = (int)((maxPerp - minPerp) / scale) + 1;
			if (count > 2000) continue;

			for (int i = 0; i <= count; i++)
			{
				double offset = minPerp + i * scale;
				// along is the box centre projected onto lineDir. The origin's perp component is
				// therefore the offset, and its component along the line matches the box centre.
				double along = (min.X + max.X) * 0.5 * lineDir.X + (min.Y + max.Y) * 0.5 * lineDir.Y;
				var lineOrigin = new Point3d(perp.X * offset + lineDir.X * along, perp.Y * offset + lineDir.Y * along, z);
				// Each test line reaches maxDist + 1 both ways from its origin, which sits level
				// with the lane box centre along the hatch direction, so it crosses the whole
				// lane box.
				var lineStart = lineOrigin + lineDir * (maxDist + 1);
				var lineEnd = lineOrigin - lineDir * (maxDist + 1);
				var testLine = new LineCurve(lineStart, lineEnd);

				var events = Intersection.CurveCurve(testLine, boundaryCurve, 0.01, 0.01);
				// A line needs at least an entry and an exit point to give a segment inside the
				// lane.
				if (events == null || events.Count < 2) continue;

				// Hits are sorted along the line from lineEnd. Consecutive pairs are then treated
				// as in-out spans, so a trailing unpaired point is dropped.
				var pts = new List<Point3d>();
				foreach (var evt in events) pts.Add(evt.PointA);
				// Sort by projection onto line direction
				pts.Sort((a, b) =>
				{
					double pa = (a.X - lineEnd.X) * lineDir.X + (a.Y - lineEnd.Y) * lineDir.Y;
					double pb = (b.X - lineEnd.X) * lineDir.X + (b.Y - lineEnd.Y) * lineDir.Y;
					return pa.CompareTo(pb);
				});

				// Collect draw calls for each intersection pair
				for (int j = 0; j + 1 < pts.Count; j += 2)
				{
					output.Add(new HatchDrawCall(pts[j], pts[j + 1], color, 1));
				}
			}
		}
	}

	/// <summary>
	/// DiagonalDense uses the same direction as Diagonal, so its density comes only from Scale.
	/// Dots becomes a grid of horizontal and vertical lines. Any other pattern yields no directions
	/// and no lines.
	/// </summary>
	private static Vector3d[] GetHatchDirections(ConduitLineTypeSettings.HatchPattern pattern) => pattern switch
	{
		ConduitLineTypeSettings.HatchPattern.Diagonal => [new(1, 1, 0)],
		ConduitLineTypeSettings.HatchPattern.Cross => [new(1, 1, 0), new(1, -1, 0)],
		ConduitLineTypeSettings.HatchPattern.Horizontal => [new(1, 0, 0)],
		ConduitLineTypeSettings.HatchPattern.Vertical => [new(0, 1, 0)],
		ConduitLineTypeSettings.HatchPattern.DiagonalDense => [new(1, 1, 0)],
		ConduitLineTypeSettings.HatchPattern.Dots => [new(1, 0, 0), new(0, 1, 0)],
		_ => []
	};

	/// <summary>
	/// Replaced as a whole under _visibleLock. Keys are matched without regard to case.
	/// </summary>
	private HashSet<string> _visibleAttributes = new(StringComparer.OrdinalIgnoreCase);
	private readonly object _visibleLock = new();

	private readonly object _enableLock = new();

	/// <summary>Thread-safe Enable. Checks current state before changing.</summary>
	public void SafeEnable()
	{
		// Enabled is set only when the tracked state differs, and the lock keeps the check and the
		// set together.
		lock (_enableLock)
		{
			if (_isConduitEnabled) return;
			Enabled = true;
			_isConduitEnabled = true;
		}
	}

	/// <summary>Thread-safe Disable. Checks current state before changing.</summary>
	public void SafeDisable()
	{
		lock (_enableLock)
		{
			if (!_isConduitEnabled) return;
			Enabled = false;
			_isConduitEnabled = false;
		}
	}

	public void SetVisibleAttributes(IEnumerable<string> keys)
	{
		// A null argument keeps the current set. Blank keys are dropped and the rest are trimmed.
		// An empty set turns off all labels.
		if (keys == null) return;
		lock (_visibleLock)
		{
			_visibleAttributes = new HashSet<string>(
				keys.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()),
				StringComparer.OrdinalIgnoreCase);
		}
	}

	// Threshold for batched vs individual drawing
	private const int BATCH_DRAW_THRESHOLD = 100;
	private bool _skipLabelsInDynamicMode = true;

	public void SetSkipLabelsInDynamicMode(bool skip) => _skipLabelsInDynamicMode = skip;

	/// <summary>
	/// Queries all plots at a ray (for hit testing).
	/// Returns closest hit or default.
	/// </summary>
	public PlotHitResult HitTestRay(Line rayLine)
	{
		// The ray runs from From toward To. MeshRay returns a negative value on a miss, so dist >
		// 0 keeps only hits in front of the ray. The smallest value wins. Plots without a fill
		// mesh cannot be hit, and a miss returns default with Hit set to false.
		var ray = new Ray3d(rayLine.From, rayLine.To - rayLine.From);
		lock (_dataLock)
		{
			var closestDist = double.MaxValue;
			PlotDisplayItem closestPlot = null;

			foreach (var plots in _superplotPlots.Values)
			{
				foreach (var plot in plots)
				{
					if (plot?.FillMesh is not null && plot.FillMesh.IsValid)
					{
						var dist = Intersection.MeshRay(plot.FillMesh, ray);
						if (dist > 0 && dist < closestDist)
						{
							closestDist = dist;
							closestPlot = plot;
						}
					}
				}
			}

			if (closestPlot is null)
				return default;

			return new PlotHitResult
			{
				Hit = true,
				PlotId = closestPlot.PlotId,
				Metrics = closestPlot.ComputeMetrics
			};
		}
	}

	/// <summary>Gets metrics for a plot by ID, or null if not found.</summary>
	public PlotComputeMetrics GetPlotMetrics(Guid plotId)
	{
		// A linear search across all superplots. The first plot with a matching id wins.
		lock (_dataLock)
		{
			foreach (var plots in _superplotPlots.Values)
			{
				foreach (var plot in plots)
				{
					if (plot != null && plot.PlotId == plotId)
						return plot.ComputeMetrics;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// Batch-updates ComputeMetrics on PlotDisplayItems from a metrics dictionary
	/// and recomputes their fill colors.
	/// </summary>
	public void SetPlotComputeMetrics(Dictionary<Guid, PlotComputeMetrics> metricsMap)
	{
		// Plots whose PlotId is not in the map keep their earlier metrics and colors. Each match
		// gets all three mode colors recomputed at once.
		if (metricsMap == null || metricsMap.Count == 0)
			return;

		lock (_dataLock)
		{
			foreach (var plots in _superplotPlots.Values)
			{
				foreach (var plot in plots)
				{
					if (metricsMap.TryGetValue(plot.PlotId, out var metrics))
					{
						plot.ComputeMetrics = metrics;
						plot.DensityFillColor = FsiToColor(metrics.Fsi);
						plot.TypologyFillColor = TypologyToColor(metrics.Typology);
						plot.QualityFillColor = UrbanQualityScoreToColor(metrics.UrbanQualityScore);
					}
				}
			}
		}
	}

	public void SetSuperplotAggregateMetrics(Guid superplotId, SuperplotAggregateMetrics agg)
	{
		lock (_dataLock)
		{
			// A later call for the same superplot replaces the earlier value.
			_aggregateMetrics[superplotId] = agg;
		}
	}

	public void ClearSuperplotAggregateMetrics(Guid superplotId)
	{
		lock (_dataLock)
		{
			_aggregateMetrics.Remove(superplotId);
		}
	}

	/// <summary>Snapshot of aggregate metrics taken under lock.</summary>
	public Dictionary<Guid, SuperplotAggregateMetrics> GetAllAggregateMetrics()
	{
		lock (_dataLock)
		{
			// The dictionary is copied. The structs are value types, so callers get independent
			// copies.
			return new Dictionary<Guid, SuperplotAggregateMetrics>(_aggregateMetrics);
		}
	}

	/// <summary>Gets plot IDs for a specific superplot group.</summary>
	public List<Guid> GetPlotIdsForSuperplot(Guid superplotId)
	{
		// An unknown superplot gives an empty list, not null.
		lock (_dataLock)
		{
			if (!_superplotPlots.TryGetValue(superplotId, out var plots))
				return new List<Guid>();
			return plots.Select(p => p.PlotId).ToList();
		}
	}

	/// <summary>FSI (Floor Space Index) heatmap: blue (0.0) → green (0.5) → yellow (0.75) → red (1.0).
	/// Normalized against a 0–3.0 range; alpha 80 for translucent rendering.</summary>
	private static Color FsiToColor(double fsi)
	{
		// Clamp to 0–3.0 range, normalize to 0–1
		double t = Math.Max(0, Math.Min(1.0, fsi / 3.0));
		// FSI is clamped to 0–3 and scaled to t. For example, FSI 1.5 gives t = 0.5, pure green
		// (0, 255, 0). FSI 2.0 gives t ≈ 0.667 and f ≈ 0.667, so (170, 255, 0). FSI 3 or more
		// gives red, and a negative FSI gives blue.
		int r, g, b;
		if (t < 0.5)
		{
			// Blue → Green
			double f = t / 0.5;
			r = 0; g = (int)(255.0 * f); b = (int)(255.0 * (1.0 - f));
		}
		else if (t < 0.75)
		{
			// Green → Yellow
			double f = (t - 0.5) / 0.25;
			r = (int)(255.0 * f); g = 255; b = 0;
		}
		else
		{
			// Yellow → Red
			double f = (t - 0.75) / 0.25;
			r = 255; g = (int)(255.0 * (1.0 - f)); b = 0;
		}
		return Color.FromArgb(80, r, g, b);
	}

	/// <summary>Enclosure ratio (H/W) heatmap: sky blue (0) → green (1.0) → orange (2.0) → dark red (3.0+).</summary>
	private static Color EnclosureRatioToColor(double ratio)
	{
		int r, g, b;
		if (ratio <= 0)
		{ r = 100; g = 149; b = 237; } // cornflower blue — open
		else if (ratio < 1.0)
		{
			// Blue → Green
			double f = ratio / 1.0;
			r = 0; g = (int)(200.0 * f); b = (int)(200.0 * (1.0 - f));
		}
		else if (ratio <= 2.0)
		{ r = 0; g = 200; b = 0; } // green — comfortable
		else if (ratio < 3.0)
		{
			// Green → Orange
			double f = (ratio - 2.0) / 1.0;
			r = (int)(255.0 * f); g = (int)(200.0 * (1.0 - f * 0.5)); b = 0;
		}
		else
		{ r = 220; g = 50; b = 0; } // dark red — very enclosed
		return Color.FromArgb(80, r, g, b);
	}

	/// <summary>Urban Quality Score (0–100) heatmap: red (poor) → yellow (moderate) → green (good).</summary>
	private static Color UrbanQualityScoreToColor(double score)
	{
		// The score is clamped to 0–100. For example, score 45 gives t = 0.45 and f = 0.5, so
		// (110, 140, 0). Score 80 gives t = 0.8 and f = 0.5, so (40, 200, 40). Alpha is 85.
		double t = Math.Max(0, Math.Min(1.0, score / 100.0));
		int r, g, b;
		if (t < 0.3)
		{ double f = t / 0.3; r = 220; g = (int)(80.0 * f); b = 0; } // dark red → red
		else if (t < 0.6)
		{ double f = (t - 0.3) / 0.3; r = (int)(220.0 * (1.0 - f)); g = (int)(80.0 + 120.0 * f); b = 0; } // red → yellow
		else
		{ double f = (t - 0.6) / 0.4; r = (int)(80.0 * (1.0 - f)); g = 200; b = (int)(80.0 * f); } // yellow → green
		return Color.FromArgb(85, r, g, b);
	}

	/// <summary>Category color by Spacematrix typology: each class gets a distinct hue.</summary>
	private static Color TypologyToColor(SpacematrixTypology typology) => typology switch
	{
		SpacematrixTypology.Villa => Color.FromArgb(85, 120, 200, 120), // green
		SpacematrixTypology.Row => Color.FromArgb(85, 80, 180, 220), // cyan
		SpacematrixTypology.Slab => Color.FromArgb(85, 240, 200, 50), // yellow
		SpacematrixTypology.Tower => Color.FromArgb(85, 220, 60, 40),  // red-orange
		SpacematrixTypology.Court => Color.FromArgb(85, 180, 90, 200), // purple
		_ => Color.FromArgb(40, 140, 140, 140)                        // gray for Unclassified
	};

	/// <summary>
	/// Assigns PlotIds to cached plots whose centroid lies within tolerance of a given point.
	/// </summary>
	public void AssignPlotIds(Dictionary<Point3d, Guid> centroidToId, double tolerance = 1.0)
	{
		// Only plots with a valid cached centroid are considered. The first entry in the
		// dictionary's enumeration lying closer than tolerance sets the PlotId. Plots with no
		// match keep their current id, and two plots can get the same id.
		lock (_dataLock)
		{
			foreach (var plots in _superplotPlots.Values)
			{
				foreach (var item in plots)
				{
					if (!item.CachedPropertiesValid) continue;
					var centroid = item.CachedCentroid;
					foreach (var (pt, id) in centroidToId)
					{
						if (centroid.DistanceTo(pt) < tolerance)
						{
							item.PlotId = id;
							break;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Snapshot of all plot compute metrics, safe to read outside the conduit.
	/// </summary>
	public Dictionary<Guid, PlotComputeMetrics> GetComputeMetricsSnapshot()
	{
		// Plots with an empty id or no metrics are left out. When ids repeat, the later plot's
		// metrics replace the earlier one's.
		lock (_dataLock)
		{
			var result = new Dictionary<Guid, PlotComputeMetrics>();
			foreach (var plots in _superplotPlots.Values)
			{
				foreach (var item in plots)
				{
					if (item.ComputeMetrics != null && item.PlotId != Guid.Empty)
						result[item.PlotId] = item.ComputeMetrics;
				}
			}
			return result;
		}
	}

	// Draws junction patches, lane fills and plot fills
	protected override void PostDrawObjects(DrawEventArgs e)
	{
		// Drawn in the objects pass so that the outlines drawn later in DrawOverlay sit on top.
		// Order within the pass: junction patches, then lane fills, then plot fills.
		ConduitPerformanceLogger.Measure(nameof(SmartPlotsConduit), nameof(PostDrawObjects), () =>
		{
			List<PlotDisplayItem> plots;
			List<RoadLaneDisplayItem> lanes;
			List<Mesh> patches;
			HashSet<string> hatchEnabled;
			lock (_dataLock)
			{
				plots = _superplotPlots.Values.SelectMany(x => x).ToList();
				// Lanes and junction patches are drawn only while road lanes are shown.
				lanes = _showRoadLanes ? _roadLanes.Values.SelectMany(x => x).ToList() : [];
				patches = _showRoadLanes ? _junctionPatches.Values.SelectMany(x => x).ToList() : [];
				// The hatch set is copied so the fill check below needs no lock.
				hatchEnabled = new HashSet<string>(_hatchEnabledTypes, StringComparer.OrdinalIgnoreCase);
			}

			// Draw junction patches first (base layer — behind lane fill and boundaries)
			if (patches.Count > 0)
			{
				// One shared gray material for every patch in this frame.
				var junctionMat = new DisplayMaterial(Color.FromArgb(100, 80, 80, 80))
				{
					Transparency = 0.55,
					Shine = 0.0
				};
				foreach (var mesh in patches)
				{
					if (mesh is not null && mesh.IsValid)
					{
						try
						{
							e.Display.DrawMeshShaded(mesh, junctionMat);
						}
						catch { }
					}
				}
			}

			// Draw road lane fill (skip types with active hatch)
			foreach (var lane in lanes)
			{
				// Lane types listed in hatchEnabled are left unfilled, because their hatch lines
				// take the place of the fill.
				if (lane.FillMesh is not null && lane.FillMesh.IsValid && !hatchEnabled.Contains(lane.LaneTypeId))
				{
					try
					{
						// The lane color's own alpha is kept, and Transparency 0.55 is applied on
						// top of it.
						var mat = new DisplayMaterial(Color.FromArgb(lane.FillColor.A, lane.FillColor))
						{
							Transparency = 0.55,
							Shine = 0.0
						};
						e.Display.DrawMeshShaded(lane.FillMesh, mat);
					}
					catch { }
				}
			}

			// Draw plot fills at wireframe time so edges render on top
			foreach (var plot in plots)
			{
				if (plot.FillMesh is not null && plot.FillMesh.IsValid)
				{
					try
					{
						DisplayMaterial mat;
						// Selection takes priority over the color mode. A mode color that is still
						// null falls back to FillMaterial.
						if (plot.IsSelected)
							mat = FillMaterialSelected;
						else
						{
							var fillClr = _colorMode switch
							{
								PlotColorMode.Density => plot.DensityFillColor,
								PlotColorMode.Typology => plot.TypologyFillColor,
								PlotColorMode.Quality => plot.QualityFillColor,
								_ => (Color?)plot.DisplayColor
							};
							if (fillClr.HasValue)
								mat = new DisplayMaterial(Color.FromArgb(fillClr.Value.A, fillClr.Value))
								{
									Transparency = 0.65,
									Shine = 0.0
								};
							else
								mat = FillMaterial;
						}

						e.Display.DrawMeshShaded(plot.FillMesh, mat);
					}
					catch { }
				}
			}
		});
	}

	// Fast BBox estimation for rendering engine visual culling
	protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
	{
		// Plot outlines and subdivision lines always count toward the bounds. Lane edges count
		// only while lanes are shown. Geometry that fails to give a box is skipped.
		List<PlotDisplayItem> plots;
		List<LineCurve> lines;
		List<RoadLaneDisplayItem> lanes;
		lock (_dataLock)
		{
			plots = _superplotPlots.Values.SelectMany(x => x).ToList();
			lines = _subdivisionLines.Values.SelectMany(x => x).ToList();
			lanes = _showRoadLanes ? _roadLanes.Values.SelectMany(x => x).ToList() : [];
		}

		foreach (var plot in plots)
		{
			if (plot.Geometry is not null && plot.Geometry.IsValid)
			{
				try { e.IncludeBoundingBox(plot.Geometry.GetBoundingBox(true)); } catch { }
			}
		}
		foreach (var l in lines)
		{
			if (l is not null && l.IsValid)
			{
				try { e.IncludeBoundingBox(l.GetBoundingBox(true)); } catch { }
			}
		}
		foreach (var lane in lanes)
		{
			try
			{
				if (lane.LeftEdge is not null && lane.LeftEdge.IsValid)
					e.IncludeBoundingBox(lane.LeftEdge.GetBoundingBox(true));
				if (lane.RightEdge is not null && lane.RightEdge.IsValid)
					e.IncludeBoundingBox(lane.RightEdge.GetBoundingBox(true));
			}
			catch { }
		}
	}

	// Draws lane boundaries, hatches, outlines and labels on top of the scene
	protected override void DrawOverlay(DrawEventArgs e)
	{
		ConduitPerformanceLogger.Measure(nameof(SmartPlotsConduit), nameof(DrawOverlay), () =>
		{
			List<PlotDisplayItem> plots;
			List<LineCurve> lines;
			List<EdgeDrawCall> edgeCalls;
			List<CapDrawCall> capCalls;
			List<HatchDrawCall> hatchCalls;
			lock (_dataLock)
			{
				plots = _superplotPlots.Values.SelectMany(x => x).ToList();
				lines = _subdivisionLines.Values.SelectMany(x => x).ToList();
				// Cache references are taken as they are. They are never modified after
				// assignment, so they can be iterated without the lock.
				edgeCalls = _laneEdgeDrawCache;
				capCalls = _laneCapDrawCache;
				hatchCalls = _laneHatchDrawCache;
			}

			// --- LANE BOUNDARY EDGES + PATTERN BORDERS (OVERLAY — draws on top of everything) ---
			// Lane fill mesh drawn in PostDrawObjects (back layer); boundaries drawn here.
			if (edgeCalls.Count > 0)
			{
				foreach (var ec in edgeCalls)
				{
					try
					{
						// The pattern is looked up from the current settings at draw time, while
						// the thickness comes from the cache. Hidden lanes never reach the cache.
						var laneStyle = ConduitLineTypeSettings.GetStyle(ec.LaneTypeId);
						if (laneStyle.Pattern == ConduitLineTypeSettings.LinePattern.Solid)
						{
							e.Display.DrawCurve(ec.Curve, ec.Color, ec.Thickness);
						}
						else
						{
							DrawPatternedCurve(e.Display, ec.Curve, ec.Color, ec.Thickness, laneStyle.Pattern);
						}
					}
					catch { }
				}
				// Caps are drawn only when there are edge calls, since both come from the same
				// lanes.
				foreach (var cc in capCalls)
				{
					try { e.Display.DrawLine(cc.A, cc.B, cc.Color, 1); }
					catch { }
				}
			}

			// --- HATCH (materials/types) — OVERLAY, clipped to lane quad boundary ---
			if (hatchCalls.Count > 0)
			{
				foreach (var hc in hatchCalls)
				{
					try { e.Display.DrawLine(hc.A, hc.B, hc.Color, hc.Thickness); }
					catch { }
				}
			}

			// --- SUBDIVISION LINES (shown together with OBBs) ---
			if (_showObb)
			{
				// Subdivision lines share the oriented-box toggle and are drawn at width 2.
				foreach (var ln in lines)
				{
					if (ln is not null && ln.IsValid)
					{
						try { e.Display.DrawCurve(ln, Color.FromArgb(200, 255, 140, 0), 2); }
						catch { }
					}
				}
			}

			// With no plots this return also skips the superplot aggregate labels below.
			if (plots.Count == 0)
				return;

			// Take a local snapshot of visible attributes to avoid locking repeatedly while drawing
			HashSet<string> visible;
			lock (_visibleLock)
			{
				visible = new HashSet<string>(_visibleAttributes, StringComparer.OrdinalIgnoreCase);
			}

			// An empty attribute set means no labels are drawn for either plots or superplots.
			bool drawLabels = visible.Count > 0;

			// BATCH MODE: Draw without selection points for better performance
			if (plots.Count >= BATCH_DRAW_THRESHOLD)
			{
				DrawBatched(e, plots, visible, drawLabels);
			}
			else
			{
				// INDIVIDUAL MODE: Full features for fewer plots
				DrawIndividual(e, plots, visible, drawLabels);
			}

			// --- SUPERPLOT AGGREGATE LABELS (drawn once per superplot centroid, not per plot) ---
			Dictionary<Guid, SuperplotAggregateMetrics> aggMetrics;
			lock (_dataLock)
			{
				// Aggregates are copied under a second brief lock, separate from the earlier
				// snapshot.
				aggMetrics = new Dictionary<Guid, SuperplotAggregateMetrics>(_aggregateMetrics);
			}
			foreach (var agg in aggMetrics.Values)
			{
				// A centroid at the origin is treated as not set, and no label is drawn for it.
				if (agg.Centroid == Point3d.Origin) continue;
				try
				{
					var sb = new System.Text.StringBuilder();
					if (visible.Contains("grain_index")) sb.Append($"Grain: {agg.GrainIndex:F1} plt/ha  ");
					// Values formatted with P0 are ratios, so 0.42 shows as "42%". Each part ends
					// with two spaces, which Trim removes from the last one. An empty label draws
					// no dot.
					if (visible.Contains("frontage_density")) sb.Append($"Front: {agg.FrontageDensity:P0}  ");
					if (visible.Contains("eyes_on_street")) sb.Append($"EoS: {agg.EyesOnStreetRatio:P0}  ");
					if (visible.Contains("spatial_coherence")) sb.Append($"Coh: {agg.SpatialCoherence:F2}  ");
					if (visible.Contains("avg_frontage_width")) sb.Append($"AvgFront: {agg.AvgFrontageWidth:F1}m  ");
					if (visible.Contains("network_density")) sb.Append($"NetDen: {agg.NetworkDensity:F1} km/km²  ");
					if (visible.Contains("intersection_density")) sb.Append($"IntDen: {agg.IntersectionDensity:F1}/ha  ");
					if (visible.Contains("permeability_index")) sb.Append($"Perm: {agg.PermeabilityIndex:P0}  ");
					if (visible.Contains("urban_quality_score") && agg.AvgUrbanQualityScore > 0) sb.Append($"Quality: {agg.AvgUrbanQualityScore:F0}/100  ");
					if (visible.Contains("osr_band") && !string.IsNullOrEmpty(agg.ModalOsrBand)) sb.Append($"OSR: {agg.ModalOsrBand}  ");
					var label = sb.ToString().Trim();
					if (!string.IsNullOrEmpty(label))
						e.Display.DrawDot(agg.Centroid, label,
							Color.FromArgb(200, 40, 40, 80), Color.White);
				}
				catch { }
			}
		});
	}

	/// <summary>
	/// BATCH DRAWING: Minimal features for 100+ plots
	/// No selection points, no mesh fills for maximum performance
	/// </summary>
	private void DrawBatched(DrawEventArgs e, List<PlotDisplayItem> plots, HashSet<string> visible, bool drawLabels)
	{
		// Draw plot outlines and selected outlines (fill is drawn in PostDrawObjects)
		var drawCalls = new List<(Curve Geometry, Color Color)>(plots.Count);
		// All outlines are collected and drawn first, then selected outlines at width 4. This
		// keeps a selection highlight from being covered by a later plot's outline.
		var selectedCurves = new List<Curve>(plots.Count / 10); // Assume ~10% selected
		var labelCalls = drawLabels ? new List<(Point3d Point, string Text)>(plots.Count) : null;

		foreach (var p in plots)
		{
			if (p.Geometry is not null && p.Geometry.IsValid)
			{
				try
				{
					drawCalls.Add((p.Geometry, EdgeColor));
					if (p.IsSelected) selectedCurves.Add(p.Geometry);

					// Collect labels
					if (drawLabels && p.CachedPropertiesValid)
					{
						var attrs = GetAttributeLines(p, visible);
						if (attrs.Count > 0)
						{
							// Attributes are joined with a middle dot, for example "250m²·64m".
							var combined = string.Join("·", attrs);
							labelCalls?.Add((p.CachedCentroid, combined));
						}
					}
				}
				catch { }
			}
		}

		foreach (var (geo, clr) in drawCalls)
			e.Display.DrawCurve(geo, clr, 2);
		foreach (var geo in selectedCurves)
			e.Display.DrawCurve(geo, EdgeColorSelected, 4);

		// Draw OBB bounding boxes
		if (_showObb)
		{
			// Boxes are drawn for every plot that has one, even when its geometry is invalid.
			var obbColor = Color.FromArgb(200, 255, 200, 0);
			foreach (var p in plots)
			{
				if (p.ObbPolyline is not null)
					e.Display.DrawPolyline(p.ObbPolyline, obbColor, 1);
			}
		}

		// Draw labels (batched)
		if (labelCalls != null)
		{
			var txtCol = Color.White;
			var bgCol = Color.FromArgb(200, 40, 40, 40);
			foreach (var (pt, txt) in labelCalls)
				e.Display.DrawDot(pt, txt, txtCol, bgCol);
		}
	}

	/// <summary>
	/// INDIVIDUAL DRAWING: Per-plot outlines, selection, OBB and labels for fewer plots
	/// </summary>
	private void DrawIndividual(DrawEventArgs e, List<PlotDisplayItem> plots, HashSet<string> visible, bool drawLabels)
	{
		// Each plot is drawn completely before the next: outline, highlight, box, then label. A
		// later plot's outline can therefore cover part of an earlier plot's highlight along a
		// shared edge.
		foreach (var plot in plots)
		{
			if (plot.Geometry is not null && plot.Geometry.IsValid)
			{
				try
				{
					// Draw outline
					e.Display.DrawCurve(plot.Geometry, EdgeColor, 2);

					// Draw selection indicator
					if (plot.IsSelected)
					{
						e.Display.DrawCurve(plot.Geometry, EdgeColorSelected, 4);
					}

					// Draw OBB bounding box
					if (_showObb && plot.ObbPolyline is not null)
					{
						e.Display.DrawPolyline(plot.ObbPolyline, Color.FromArgb(200, 255, 200, 0), 1);
					}

					// Draw label
					if (drawLabels && plot.CachedPropertiesValid)
					{
						var attrs = GetAttributeLines(plot, visible);
						if (attrs.Count > 0)
						{
							var combined = string.Join("·", attrs);
							e.Display.DrawDot(
								plot.CachedCentroid,
								combined,
								Color.White,
								Color.FromArgb(200, 40, 40, 40));
						}
					}
				}
				catch { }
			}
		}
	}

	private static List<string> GetAttributeLines(PlotDisplayItem plot, HashSet<string> visible)
	{
		// Attributes are added in a fixed order, whatever order the visible set has. Area and
		// perimeter are read from the cache. With no Metrics, only those two can appear.
		var result = new List<string>();

		// Geometry attributes (always available from CachedArea/CachedPerimeter)
		if (visible.Contains("area")) result.Add($"{plot.CachedArea:F0}m²");
		if (visible.Contains("perimeter")) result.Add($"{plot.CachedPerimeter:F0}m");

		var m = plot.Metrics;
		if (m is null)
			return result;

		if (visible.Contains("compactness")) result.Add($"C:{m.Compactness:F2}");
		if (visible.Contains("aspect_ratio")) result.Add($"AR:{m.AspectRatio:F1}");
		if (visible.Contains("orientation")) result.Add($"{m.Orientation}");
		if (visible.Contains("position")) result.Add($"{m.Position}");
		if (visible.Contains("accessibility_score")) result.Add($"Acc:{m.AccessibilityScore:F1}");
		if (visible.Contains("corner_count")) result.Add($"{m.CornerCount}c");
		if (visible.Contains("frontage")) result.Add($"Fr:{m.Frontage:F0}m");
		if (visible.Contains("neighbor_count")) result.Add($"{m.NeighborCount}n");

		var cm = plot.ComputeMetrics;
		// Compute metrics appear only after SetPlotComputeMetrics has assigned them.
		if (cm is not null)
		{
			if (visible.Contains("gfa")) result.Add($"GFA:{cm.Gfa:F0}m²");
			if (visible.Contains("far")) result.Add($"FAR:{cm.Far:F2}");
			if (visible.Contains("coverage")) result.Add($"Cov:{cm.Coverage:F0}%");
			if (visible.Contains("building_height")) result.Add($"H:{cm.BuildingHeight}");
			if (visible.Contains("capacity_units")) result.Add($"U:{cm.CapacityUnits}");
			if (visible.Contains("fsi")) result.Add($"FSI: {cm.Fsi:F2}");
			if (visible.Contains("gsi")) result.Add($"GSI: {cm.Gsi:F2}");
			if (visible.Contains("osr")) result.Add($"OSR: {cm.Osr:F2}");
			if (visible.Contains("avg_floors")) result.Add($"L: {cm.AvgFloors:F1}");
			if (visible.Contains("enclosure_ratio")) result.Add($"H/W: {cm.EnclosureRatio:F2}");
			if (visible.Contains("pvr")) result.Add($"PVR: {cm.PassiveVolumeRatio:P0}");
			if (visible.Contains("solar_orientation_score")) result.Add($"Solar: {cm.SolarOrientationScore:P0}");
			// Flag-style entries show only when they carry information: lost space only when true,
			// typology only when classified, quality only above zero, and the OSR band only when
			// it is non-empty.
			if (visible.Contains("lost_space") && cm.IsLostSpace) result.Add("Lost Space");
			if (visible.Contains("typology_class") && cm.Typology != SpacematrixTypology.Unclassified)
				result.Add($"Type: {cm.Typology}");
			if (visible.Contains("urban_quality_score") && cm.UrbanQualityScore > 0)
				result.Add($"Quality: {cm.UrbanQualityScore:F0}/100");
			if (visible.Contains("osr_band") && !string.IsNullOrEmpty(cm.OsrBand))
				result.Add($"OSR: {cm.OsrBand}");
		}

		return result;
	}


	/// <summary>
	/// The default value, with Hit false and an empty PlotId, is what HitTestRay returns on a miss.
	/// </summary>
	public struct PlotHitResult
	{
		public bool Hit;
		public Guid PlotId;
		public PlotComputeMetrics Metrics;
	}

	/// <summary>
	/// Stored per superplot and labelled at Centroid. A centroid at the origin suppresses the
	/// label. TotalRoadLengthM and IntersectionCount are not shown in the labels.
	/// </summary>
	public struct SuperplotAggregateMetrics
	{
		public double GrainIndex;
		public double AvgFrontageWidth;
		public double FrontageDensity;
		public double EyesOnStreetRatio;
		public double SpatialCoherence;
		public double TotalRoadLengthM;
		public double NetworkDensity;
		public int IntersectionCount;
		public double IntersectionDensity;
		public double PermeabilityIndex;
		public double AvgUrbanQualityScore;
		public string ModalOsrBand;
		public Point3d Centroid;
	}
}
