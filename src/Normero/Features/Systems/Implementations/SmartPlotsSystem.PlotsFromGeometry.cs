/*
 * Turns the current Rhino selection into axis-aligned plot rectangles. Selected objects are first
 * read on the UI thread into id, bounding-box centre and bounding box. The centres are then
 * grouped greedily in the XY plane within clusterRadius, and each group's boxes are unioned. For
 * each group with a valid box, a closed rectangle at Z=0 is built, with area, perimeter and shape
 * metrics attached as plot semantics, and handed to the document state service for baking. The
 * result is the number of items that come back with a non-empty object id, after a redraw on the
 * UI thread.
 */
#pragma warning disable CA1416 // Rhino.Display.RhinoView and UI APIs are Windows-only in Rhino 8

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Normero.Adapter.Rhino.Infrastructure;
using Normero.Core.Domain.Models;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Systems.Core;
using Normero.Features.Semantic.Core;
using Normero.Features.Urban.Contracts;
using Newtonsoft.Json;
using Rhino;
using Rhino.Geometry;

namespace Normero.Features.Systems.Implementations
{
    public partial class SmartPlotsSystem : ISystem
    {
        /// <summary>
        /// Creates plots from the currently selected Rhino geometry (curves/surfaces/extrusions),
        /// clusters them into blocks, unions the bounding boxes per block, and bakes axis-aligned
        /// plot rectangles with plot semantics.
        /// </summary>
        public async Task<int> CreatePlotsFromGeometryAsync(double clusterRadius = 5.0)
        {
            // Without an active document nothing is read or baked, and the result is 0.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return 0;

            var selected = new List<(Guid id, Point3d centroid, BoundingBox bbox)>();
            // Document objects are read inside RunOnUiThread. The list is filled in the lambda and
            // only read after the await finishes.
            await RunOnUiThread(() =>
            {
                var selection = doc.Objects.GetSelectedObjects(false, false);
                var selList = selection.ToList();
                foreach (var obj in selList)
                {
                    if (obj == null)
                        continue;
                    Guid id;
                    // Reading Id can throw, so an object whose id can't be read is skipped instead
                    // of aborting the whole selection.
                    try
                    {
                        id = obj.Id;
                    }
                    catch
                    {
                        continue;
                    }
                    // Objects with null or invalid geometry, or with an invalid bounding box, are
                    // dropped before clustering.
                    var geometry = RhinoObjectGeometryHelper.GetTransformedGeometry(obj);
                    if (geometry == null || !RhinoObjectGeometryHelper.IsValidGeometry(geometry))
                        continue;
                    var bbox = geometry.GetBoundingBox(true);
                    if (!bbox.IsValid)
                        continue;
                    // The "centroid" is the centre of the bounding box, not a mass centroid. For
                    // example, a box from (0,0,0) to (10,4,2) gives (5,2,1).
                    var centroid = (bbox.Min + bbox.Max) * 0.5;
                    selected.Add((id, centroid, bbox));
                }
            });

            if (selected.Count == 0)
            {
                PanelLogger.LogInfo("CreatePlotsFromGeometryAsync: No valid selected objects found.");
                return 0;
            }

            // Cluster by centroid distance (simple greedy)
            var clusterIndexById = new Dictionary<Guid, int>();
            var clusterCentroids = new List<Point3d>();
            var clusterCounts = new List<int>();
            int nextClusterIndex = 0;
            // Squared distances are compared, which avoids a square root. A radius of 5 gives r2 =
            // 25.
            double r2 = clusterRadius * clusterRadius;
            foreach (var (id, centroid, _) in selected)
            {
                int found = -1;
                double minDist2 = double.MaxValue;
                for (int i = 0; i < clusterCentroids.Count; i++)
                {
                    // Only X and Y count, so objects stacked at different heights still fall into
                    // one cluster.
                    double d = (centroid.X - clusterCentroids[i].X) * (centroid.X - clusterCentroids[i].X)
                             + (centroid.Y - clusterCentroids[i].Y) * (centroid.Y - clusterCentroids[i].Y);
                    // The comparison is strict, so a centre exactly clusterRadius away starts a
                    // new cluster. When several clusters are in range, the nearest one wins.
                    // Because cluster centres move as members join, the selection order can change
                    // the grouping.
                    if (d < r2 && d < minDist2)
                    {
                        minDist2 = d;
                        found = i;
                    }
                }
                if (found < 0)
                {
                    // nextClusterIndex always equals clusterCentroids.Count here, so it is the
                    // index of the centroid about to be added.
                    int idx = nextClusterIndex++;
                    found = idx;
                    clusterCentroids.Add(centroid);
                    // The count starts at 0 and is raised to 1 at the shared increment below,
                    // which covers both branches.
                    clusterCounts.Add(0);
                }
                else
                {
                    int n = clusterCounts[found];
                    var cur = clusterCentroids[found];
                    // This is a running mean. A cluster at (0,0) with n=1 that takes in (4,2)
                    // moves to (2,1). Z is set to 0, which is harmless because distances ignore Z.
                    clusterCentroids[found] = new Point3d((cur.X * n + centroid.X) / (n + 1), (cur.Y * n + centroid.Y) / (n + 1), 0);
                }
                clusterCounts[found]++;
                clusterIndexById[id] = found;
            }

            // Per cluster bbox union
            var clusterBboxes = new BoundingBox[nextClusterIndex];
            // Unset is not valid, so the first box of each cluster replaces it instead of being
            // unioned with it.
            for (int i = 0; i < nextClusterIndex; i++)
                clusterBboxes[i] = BoundingBox.Unset;
            foreach (var (id, _, bbox) in selected)
            {
                int idx = clusterIndexById[id];
                clusterBboxes[idx] = clusterBboxes[idx].IsValid ? BoundingBox.Union(clusterBboxes[idx], bbox) : bbox;
            }

            var now = DateTime.UtcNow;
            string computedAt = now.ToString("o");
            var baked = 0;
            // Construir itens primeiro
            var itemsToBake = new List<GeometryWithSemantics>();
            for (int i = 0; i < nextClusterIndex; i++)
            {
                if (!clusterBboxes[i].IsValid)
                    continue;
                // Retângulo axis-aligned
                var bbox = clusterBboxes[i];
                // The rectangle flattens the union box onto Z=0. The fifth point repeats the first
                // so that the polyline closes.
                var pts = new[]
                {
                    new Point3d(bbox.Min.X, bbox.Min.Y, 0),
                    new Point3d(bbox.Max.X, bbox.Min.Y, 0),
                    new Point3d(bbox.Max.X, bbox.Max.Y, 0),
                    new Point3d(bbox.Min.X, bbox.Max.Y, 0),
                    new Point3d(bbox.Min.X, bbox.Min.Y, 0)
                };
                var plotCurve = new PolylineCurve(pts);
                if (!plotCurve.IsValid || !plotCurve.IsClosed)
                    continue;
                // This is the factor that converts meters into model units, for example 1000 for a
                // millimeter model. It is passed to CalculateMetrics as toM.
                double toM = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
                // Metrics are computed on the plot outline alone, with empty curve and id lists
                // and a tolerance of 0.01.
                var metrics = UrbanContext.Instance.CalculateMetrics(plotCurve, new System.Collections.Generic.List<Curve>(), new System.Collections.Generic.List<Guid>(), 0.01, toM);
                // Numeric parameters are rounded. If the area computation or the metrics come back
                // null, the values fall back to 0 or an empty string.
                var semantics = new PresetData
                {
                    PresetId = "plots",
                    CategoryId = "urban",
                    SubCategory = "2d",
                    Params = new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "area", Math.Round(AreaMassProperties.Compute(plotCurve)?.Area ?? 0, 2) },
                        { "perimeter", Math.Round(plotCurve.GetLength(), 2) },
                        { "compactness", Math.Round(metrics?.Compactness ?? 0, 4) },
                        { "aspect_ratio", Math.Round(metrics?.AspectRatio ?? 0, 2) },
                        { "orientation", metrics?.Orientation.ToString() ?? "" },
                        { "position", metrics?.Position.ToString() ?? "" }
                    },
                    Meta = new PresetMetadata
                    {
                        GeneratedBy = new SystemProvenance
                        {
                            System = "smart_plots_from_geo",
                            Version = "1.0",
                            ComputedAt = computedAt,
                            Sources = new Dictionary<string, object>()
                        }
                    }
                };
                itemsToBake.Add(new GeometryWithSemantics
                {
                    Geometry = plotCurve,
                    Semantics = semantics
                });
            }

            // If no cluster gave a valid closed rectangle, the method returns before calling the
            // bake service or redrawing.
            if (itemsToBake.Count == 0)
                return 0;

            // Usar serviço de domínio (sem UI)
            await AdapterLocator.DocumentState.BakeGeometryWithSemanticsAsync(itemsToBake);
            // Only items whose ObjectId was set to a non-empty Guid count as baked. This count can
            // be smaller than itemsToBake.Count.
            baked = itemsToBake.Count(item => item.ObjectId != Guid.Empty);

            await RunOnUiThread(() =>
            {
                // Redraw is turned back on for the active view before the redraw is requested.
                var view = doc.Views?.ActiveView;
                if (view != null)
                    view.RedrawEnabled = true;
                doc.Views?.Redraw();
            });
            // The cluster count logged here includes clusters that were skipped for an invalid box
            // or curve.
            PanelLogger.LogInfo($"CreatePlotsFromGeometryAsync: Baked {baked} plots from {selected.Count} selected objects in {nextClusterIndex} clusters.");
            return baked;
        }
    }
}
