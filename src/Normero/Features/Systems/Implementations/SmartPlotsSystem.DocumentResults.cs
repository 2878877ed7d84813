using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Normero.Adapter.Rhino.Infrastructure;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Visualization;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Core; // For PresetData
using Normero.Features.Semantic.Contracts; // For SemanticContext
using Normero.Core.Domain.Models;
using Normero.Features.Urban.Services;

namespace Normero.Features.Systems.Implementations;

/// <summary>
/// Sistema principal para detectar y gestionar los parámetros de parcelas urbanas.
/// Implementa detección de superplots, extracción de parámetros semánticos
/// del preset "plots" y herencia a sub-parcelas.
/// </summary>
public partial class SmartPlotsSystem : ISystem
{
	/// <summary>
	/// Bakes each superplot's computed sub-plots into the document, first deleting plots queued for
	/// removal, then refreshing dependency-graph links and copying preview metrics onto the new
	/// objects. A null document makes the whole call a no-op.
	/// </summary>
	private void ApplyResultsToDocument(RhinoDoc? doc, SuperplotResult[] results)
	{
		if (doc == null) return;

		var sw = Stopwatch.StartNew();
		
		// Get source roads first
		var roadIds = FindObjectsByPreset("urban", "roads", "2d");
		
		// Tolerancia del documento
		double tolerance = doc.ModelAbsoluteTolerance;

		// ✅ CAPTURAR MÉTRICAS DEL CONDUIT ANTES DE LIMPIARLO
		var computeMetrics = Visualization.SmartPlotsConduit.Instance.GetComputeMetricsSnapshot();
		
		// Clear conduit graphics so preview plots stop showing
		Visualization.SmartPlotsConduit.Instance.ClearAll();
		// The metrics snapshot above must be taken before ClearAll, because clearing the conduit
		// discards the compute metrics that are copied onto baked plots further down.
		Visualization.SmartPlotsConduit.Instance.SafeDisable();
		
		// ✅ NUEVO: Bulk write mode for performance
		using (AdapterLocator.DocumentState.BeginBulkWrite())
		{
			var swDeletions = Stopwatch.StartNew();
			
			// ✅ NUEVO: Primero, eliminar plots marcados para borrar.
			lock (_stateLock)
			{
				int deletedCount = 0;
				int deleteFailures = 0;
				// Deletions run before any baking, so replaced plots leave the document before
				// their successors are added. A failed delete keeps the id in _generatedObjectIds,
				// but the queue is still emptied, so that id is not retried on the next apply.
				foreach (var plotId in _plotsToDeleteOnApply)
				{
					var deleted = doc.Objects.Delete(plotId, quiet: true);
					if (deleted)
					{
						_generatedObjectIds.Remove(plotId);
						deletedCount++;
					}
					else
					{
						PanelLogger.LogWarn($"SmartPlotsSystem: Failed to delete plot {plotId}");
						deleteFailures++;
					}
				}
				PanelLogger.LogInfo($"SmartPlotsSystem: Deleted {deletedCount} plots, {deleteFailures} failures");
				_plotsToDeleteOnApply.Clear();
			}
			swDeletions.Stop();

			int totalNewPlots = 0;

			foreach (var result in results)
			{
				// ✅ NUEVO: Invalidar relaciones previas del superplot en el DependencyGraph
				_dependencyGraph.ClearGeneratedPlotsForSuperplot(result.SuperplotId);

				// ✅ NUEVO: Actualizar DependencyGraph con entrada de cache para el SuperPlot
				var superplotObj = doc.Objects.FindId(result.SuperplotId);
				// An empty string is passed to UpdateCache when the superplot object is gone or is
				// not a curve.
				string secondFactor = string.Empty;
				if (superplotObj?.Geometry is Curve superCurve)
				{
					secondFactor = GeometryHasher.ComputeSecondFactor(superCurve, doc.ModelAbsoluteTolerance);
				}

				_dependencyGraph.UpdateCache(
					result.SuperplotId,
					result.BoundaryHash,
					null,
					secondFactor
				);
				// Limpiar adyacencias de roads previas de este superplot
				_dependencyGraph.ClearRoadAdjacencyForSuperplot(result.SuperplotId);
				foreach (var rel in result.Relationships)
				{
					_dependencyGraph.RegisterRoadSuperplotFrontage(rel.Key, result.SuperplotId, rel.Value.frontage, null);
				}
				
				// Converts metres into model units, and areaScale squares it for areas. In a
				// millimetre document scale is 1000, so the 50 m² default becomes 50,000,000 mm².
				double scale = doc != null ? RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem) : 1.0;
				double areaScale = scale * scale;
				
				// UMBRAL ESTRICTO SOLICITADO: 50 m² por defecto, usando variable paramétrica si existe
				double minPlotArea = 50.0 * areaScale;
				var typedBoundaryData = SemanticContext.Instance.GetPresetData(result.SuperplotId, "urban", "2d");
				// The min_plot_area override is read as metres and parsed with the invariant
				// culture, so "75.5" means 75.5 m² whatever the user locale. A value that is
				// missing or fails to parse leaves the 50 m² default in place.
				if (typedBoundaryData?.Params.TryGetValue("min_plot_area", out var minAreaObj) == true && 
				    double.TryParse(minAreaObj?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var minArea))
				{
					minPlotArea = minArea * areaScale;
				}
				var geometriesToBake = new List<GeometryWithSemantics>();
				var bakedMappings = new List<(object plotResult, GeometryWithSemantics geomWithSem)>();

				foreach (var resultPlot in result.Plots)
				{
					// A plot that already carries an ObjectId was baked earlier and is skipped, so
					// repeating Apply does not duplicate objects.
					if (resultPlot.ObjectId != Guid.Empty) continue;

					// A zero or negative threshold turns the area filter off. A plot whose area
					// cannot be computed (amp is null) is kept, not dropped.
					if (minPlotArea > 0)
					{
						var amp = AreaMassProperties.Compute(resultPlot.Geometry);
						if (amp != null && amp.Area < minPlotArea)
						{
							continue;
						}
					}
					
					// ✅ SOLID: Crear geometría y semántica desacopladas
					var plotPresetData = BuildPlotPresetData(
						doc,
						result.SuperplotId,
						result.RoadIds,
						resultPlot.Geometry,
						result.BoundaryHash,
						resultPlot.Metrics
					);
					
					var geomWithSem = new GeometryWithSemantics
					{
						Geometry = resultPlot.Geometry,
						Semantics = plotPresetData
					};
					
					geometriesToBake.Add(geomWithSem);
					// The result plot and its GeometryWithSemantics are paired here so the
					// ObjectId that baking writes back can be copied onto the right result.
					bakedMappings.Add((resultPlot, geomWithSem));
				}
				
				// ✅ NUEVO: Bakear de forma orquestada (Geometría + Semántica Inmutable)
				if (geometriesToBake.Count > 0)
				{
					AdapterLocator.DocumentState.BakeGeometryWithSemantics(geometriesToBake);
					
					// Asignar ObjectIds bakeados a los resultados de las parcelas
					foreach (var mapping in bakedMappings)
					{
						// dynamic is used because the mapping stores the plot as object, so the
						// ObjectId setter is resolved at runtime.
						dynamic resultPlot = mapping.plotResult;
						Guid plotId = mapping.geomWithSem.ObjectId;
						
						// An empty id means this item was not baked, so it gets no graph links and
						// is not counted.
						if (plotId != Guid.Empty)
						{
							resultPlot.ObjectId = plotId;
							_dependencyGraph.RegisterGeneratedPlot(result.SuperplotId, plotId);
							
							// Registrar dependencias hacia las vías originales
							foreach (var roadId in result.RoadIds)
							{
								_dependencyGraph.RegisterTypedRelationship(roadId, plotId, RelationshipType.IntersectedBy);
							}

							lock (_stateLock)
							{
								_generatedObjectIds.Add(plotId);
							}
							totalNewPlots++;
						}
					}
				}
			}

			// ✅ NUEVO: Transferir métricas del ApplyMetrics al vaciar el conduit, asignándolas a los objetos bakeados
			if (computeMetrics.Count > 0)
			{
				// The metrics are matched by nearest centroid, not by id. Each baked plot takes
				// the cached entry whose centroid lies within 2 model units (strictly less), and
				// the closest one wins. Entries with no _parameterCache record are never matched.
				var manualBlocksMetadata = new List<(Point3d centroid, PlotComputeMetrics metrics)>();
				var confirmedPlotsList = Visualization.SmartPlotsConduit.Instance.GetAllPlots();
				
				foreach (var result in results)
				{
					foreach (var resultPlot in result.Plots)
					{
						if (resultPlot.ObjectId == Guid.Empty) continue;
						var rhObj = doc.Objects.FindId(resultPlot.ObjectId);
						if (rhObj == null) continue;

						// A plot whose area cannot be computed falls back to the world origin as
						// its centroid, so it can only match cache entries that lie near the
						// origin.
						var centroid = AreaMassProperties.Compute(resultPlot.Geometry)?.Centroid ?? Point3d.Origin;

						// Encontrar la métrica correspondiente por cercanía o match exacto de coordenadas
						PlotComputeMetrics? computedMatch = null;
						// This radius is in raw model units and is not scaled by the unit system.
						double bestDist = 2.0;
						
						foreach (var kv in computeMetrics)
						{
							if (_parameterCache.TryGetValue(kv.Key, out var paramCache))
							{
								double dist = centroid.DistanceTo(paramCache.Centroid);
								if (dist < bestDist)
								{
									bestDist = dist;
									computedMatch = kv.Value;
								}
							}
						}

						if (computedMatch != null)
						{
							var metricsDict = computedMatch.ToDictionary();
							foreach (var kvp in metricsDict)
							{
								rhObj.Attributes.SetUserString($"plot:{kvp.Key}", Convert.ToString(kvp.Value, System.Globalization.CultureInfo.InvariantCulture) ?? "");
							}
							rhObj.CommitChanges();
						}
					}
				}
			}

			sw.Stop();
			PanelLogger.LogInfo($"SmartPlotsSystem: ApplyResults for {totalNewPlots} plots took {sw.ElapsedMilliseconds}ms (Delete: {swDeletions.ElapsedMilliseconds}ms)");

			// Limpiar el cache local
			_parameterCache.Clear();

			// Explicit UI refresh
			Normero.Core.Domain.Services.ServiceLocator.SelectionCoordinator?.RequestSceneRefresh();
			doc.Views.Redraw();
		}
	}

	/// <summary>
	/// Calcula métricas de forma para todas las parcelas existentes y guarda los resultados en UserStrings
	/// ("plot:<metric_name>") sin necesidad de ejecutar el proceso completo de detección/extracción.
	/// </summary>
	public async Task<int> ComputeMetricsForExistingPlotsAsync()
	{
		var doc = RhinoDoc.ActiveDoc;
		if (doc == null) return 0;

		var plotIds = FindObjectsByPreset("urban", "plots", "2d");
		if (plotIds.Count == 0) return 0;

		var plotData = new List<(Guid id, Curve boundary)>();
		var generatedBlocks = new List<(Guid plotId, Point3d centroid, BlockBrep block)>();
		var manualBrepInfos = new List<(Guid objectId, Point3d centroid, double footprintArea, double height, double floorHeight)>();

		double gatherUnitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

		await RunOnUiThread(() =>
		{
			foreach (var plotId in plotIds)
			{
				if (doc.Objects.FindId(plotId)?.Geometry is Curve plotCurve && plotCurve.IsClosed)
				{
					// The boundary is duplicated so it stays usable off the UI thread. Each copy
					// is disposed once its plot's metrics are computed.
					plotData.Add((plotId, plotCurve.DuplicateCurve()));
				}
			}

			foreach (var rhObj in doc.Objects)
			{
				if (rhObj == null || rhObj.IsDeleted) continue;

				if (rhObj.Geometry is Brep brep && brep.IsSolid)
				{
					var bbox = brep.GetBoundingBox(true);
					double height = bbox.Max.Z - bbox.Min.Z;
					// Solids shorter than 1 m, scaled to model units, are ignored and treated as
					// not being buildings.
					if (height < 1.0 * gatherUnitScale) continue;

					// A building is assigned to a plot by the centre of its bounding box projected
					// to Z=0, not by its true centroid.
					var centroid = new Point3d((bbox.Min.X + bbox.Max.X) / 2, (bbox.Min.Y + bbox.Max.Y) / 2, 0);

					if (rhObj.Attributes.GetUserString("mirono:generated_block") == "true")
					{
						// These values are parsed with the current culture. When a value is
						// missing or not positive, the footprint falls back to the bounding-box
						// area and the floor count to height divided by 3, with at least 1. A 10 m
						// tall block therefore counts as 3 floors.
						double.TryParse(rhObj.Attributes.GetUserString("mirono:footprint_area") ?? "", out var fp);
						int.TryParse(rhObj.Attributes.GetUserString("mirono:total_floors") ?? "", out var tf);
						int.TryParse(rhObj.Attributes.GetUserString("mirono:floor_number") ?? "", out var fn);
						int.TryParse(rhObj.Attributes.GetUserString("mirono:unit_index") ?? "", out var ui);

						generatedBlocks.Add((rhObj.Id, centroid, new BlockBrep
						{
							Brep = null!,
							FootprintArea = fp > 0 ? fp : (bbox.Max.X - bbox.Min.X) * (bbox.Max.Y - bbox.Min.Y),
							TotalFloors = tf > 0 ? tf : Math.Max(1, (int)Math.Round(height / 3.0)),
							FloorNumber = fn,
							UnitIndex = ui,
							Centroid = centroid,
						}));
					}
					else
					{
						double footprint = (bbox.Max.X - bbox.Min.X) * (bbox.Max.Y - bbox.Min.Y);
						double.TryParse(rhObj.Attributes.GetUserString("mirono:floor_height") ?? "", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var floorH);
						manualBrepInfos.Add((rhObj.Id, centroid, footprint, height, floorH));
					}
				}
			}
		});

		if (plotData.Count == 0) return 0;

		double tolerance = doc.ModelAbsoluteTolerance;
		double scale = gatherUnitScale;
		var xyPlane = Plane.WorldXY;
		int updatedCount = 0;

		// Compute spatial index and metrics
		var rtree = new RTree();
		var plotBoundaryMap = new Dictionary<int, (Guid id, Curve boundary)>();
		for (int i = 0; i < plotData.Count; i++)
		{
			// Taken at Z = 0, as the building centres are, so a plot drawn at any elevation
			// matches them in plan.
			var bbox = plotData[i].boundary.GetBoundingBox(true);
			rtree.Insert(new BoundingBox(bbox.Min.X, bbox.Min.Y, 0, bbox.Max.X, bbox.Max.Y, 0), i);
			plotBoundaryMap[i] = plotData[i];
		}

		var blocksByPlot = new Dictionary<Guid, List<BlockBrep>>();
		foreach (var gb in generatedBlocks)
		{
			// A degenerate box at the centroid returns every plot whose bounding box contains the
			// point, and the exact containment test then filters these. Because overlapping plots
			// can both report Inside, one building may be counted in more than one plot.
			var searchBox = new BoundingBox(gb.centroid, gb.centroid);
			rtree.Search(searchBox, (sender, args) =>
			{
				var (pId, boundary) = plotBoundaryMap[args.Id];
				if (boundary.Contains(gb.centroid, xyPlane, tolerance) == PointContainment.Inside)
				{
					if (!blocksByPlot.TryGetValue(pId, out var list))
					{
						list = new List<BlockBrep>();
						blocksByPlot[pId] = list;
					}
					list.Add(gb.block);
				}
			});
		}

		var manualByPlot = new Dictionary<Guid, List<ManualBrepInfo>>();
		foreach (var mb in manualBrepInfos)
		{
			var searchBox = new BoundingBox(mb.centroid, mb.centroid);
			rtree.Search(searchBox, (sender, args) =>
			{
				var (pId, boundary) = plotBoundaryMap[args.Id];
				if (boundary.Contains(mb.centroid, xyPlane, tolerance) == PointContainment.Inside)
				{
					if (!manualByPlot.TryGetValue(pId, out var list))
					{
						list = new List<ManualBrepInfo>();
						manualByPlot[pId] = list;
					}
					list.Add(new ManualBrepInfo
					{
						ObjectId = mb.objectId,
						FootprintArea = mb.footprintArea,
						Height = mb.height,
						Centroid = mb.centroid,
						FloorHeight = mb.floorHeight,
					});
				}
			});
		}

		var computedMetrics = new List<(Guid plotId, Dictionary<string, object> metrics)>();
		// The finally block disposes each duplicated boundary even if Compute throws, but an
		// exception still leaves the method.
		foreach (var (plotId, boundary) in plotData)
		{
			try
			{
				blocksByPlot.TryGetValue(plotId, out var blocks);
				manualByPlot.TryGetValue(plotId, out var manual);

				var m = PlotMetricsCalculator.Compute(
					boundary,
					blocks ?? new List<BlockBrep>(),
					manual ?? new List<ManualBrepInfo>(),
					null, 0, 0, scale);

				computedMetrics.Add((plotId, m.ToDictionary()));
			}
			finally
			{
				boundary.Dispose();
			}
		}

		// Apply to Rhino objects on UI thread
		await RunOnUiThread(() =>
		{
			using (AdapterLocator.DocumentState.BeginBulkWrite())
			{
				foreach (var (plotId, dict) in computedMetrics)
				{
					var rObj = doc.Objects.FindId(plotId);
					if (rObj == null) continue;

					foreach (var kv in dict)
					{
						rObj.Attributes.SetUserString($"plot:{kv.Key}",
							Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture) ?? "");
					}
					rObj.CommitChanges();
					updatedCount++;
				}

				// Refresh UI to show updated info in the Selected Info tab
				Normero.Core.Domain.Services.ServiceLocator.SelectionCoordinator?.RequestSceneRefresh();
			}
		});

		PanelLogger.LogInfo($"SmartPlotsSystem: ComputeMetricsForExistingPlots updated {updatedCount} of {plotData.Count} plots");
		return updatedCount;
	}

	/// <summary>
	/// Construye datos tipados para una parcela generada basados en el preset plots y metadata del sistema.
	/// Hereda del superplot solo los parámetros no estándar (excluye setback_front, setback_side, setback_rear).
	/// </summary>
	private PresetData BuildPlotPresetData(
		RhinoDoc? doc,
		Guid superplotId,
		List<Guid> sourceRoads,
		Curve plotCurve,
		string geometryHash,
		UrbanMetrics? metrics = null)
	{
		// Crear provenance
		var provenance = new Features.Systems.Core.SystemProvenance
		{
			System = "smart_plots",
			Version = "1.0",
			ComputedAt = DateTime.UtcNow.ToString("O"),
			GeometryHash = geometryHash,
			Sources = new Dictionary<string, object>
			{
				{ "boundary", superplotId },
				{ "roads", sourceRoads }
			}
		};

		// 1. Copiar parámetros del preset plots del superplot
		var parameters = new Dictionary<string, object>();
		var typedData = Features.Semantic.Contracts.SemanticContext.Instance.GetPresetData(superplotId, "urban", "2d");
		if (typedData?.Params != null)
		{
			foreach (var kvp in typedData.Params)
			{
				// The superplot's setbacks are not passed down, while name and priority always
				// are. In practice the first condition is redundant with !IsStandardPlotParam.
				if (kvp.Key == "name" || kvp.Key == "priority" || !IsStandardPlotParam(kvp.Key))
				{
					parameters[kvp.Key] = kvp.Value;
				}
			}
		}

		// 2. Buscar vecinos con parámetros customizados y heredar sus parámetros no estándar
		if (this._parameterCache.Any())
		{
			// Calcular centroide de esta parcela
			var currentCentroid = AreaMassProperties.Compute(plotCurve)?.Centroid ?? Point3d.Origin;

			// Buscar parcela en cache con centroide más cercano (dentro de 5 unidades)
			Guid closestNeighborId = Guid.Empty;
			// Only a cached plot whose centroid lies within 5 model units is treated as the
			// predecessor, and its non-setback parameters override the superplot's values for
			// matching keys.
			double closestDistance = 5.0;

			foreach (var kvp in this._parameterCache)
			{
				var dist = currentCentroid.DistanceTo(kvp.Value.Centroid);
				if (dist < closestDistance)
				{
					closestDistance = dist;
					closestNeighborId = kvp.Key;
				}
			}

			// Si encontramos un vecino, heredar sus parámetros no estándar
			if (closestNeighborId != Guid.Empty)
			{
				var neighborParams = this._parameterCache[closestNeighborId].Params;
				foreach (var kvp in neighborParams)
				{
					if (!IsStandardPlotParam(kvp.Key))
					{
						parameters[kvp.Key] = kvp.Value;
					}
				}
			}
		}

		// Crear metadata
		var meta = new Features.Semantic.Core.PresetMetadata
		{
			CreatedAt = DateTime.UtcNow.ToString("O"),
			UpdatedAt = DateTime.UtcNow.ToString("O"),
			Version = "1.0",
			GeneratedBy = provenance,
			InheritedFrom = superplotId.ToString()
		};

		// ✅ NUEVO: Inyectar métricas calculadas en los parámetros de la parcela
		if (metrics != null)
		{
			parameters["compactness"] = metrics.Compactness;
			parameters["aspect_ratio"] = metrics.AspectRatio;
			parameters["orientation"] = metrics.Orientation.ToString();
			parameters["position"] = metrics.Position.ToString();
			parameters["accessibility_score"] = metrics.AccessibilityScore;
			parameters["frontage_length"] = metrics.Frontage;
			parameters["neighbor_count"] = metrics.NeighborCount;

			// Reflejar métricas en parámetros estándar para simplificar el uso por el usuario.
			if (metrics.Position == PlotPosition.Corner)
			{
				// The default setbacks (7 for corner plots, 5 for mid-block plots) apply only when
				// no front setback is already present. Because inherited setbacks are filtered out
				// above, this default is normally what takes effect.
				if (!parameters.ContainsKey("setback_front")) parameters["setback_front"] = 7.0;
			}
			else if (metrics.Position == PlotPosition.MidBlock)
			{
				if (!parameters.ContainsKey("setback_front")) parameters["setback_front"] = 5.0;
			}
		}

		return new PresetData
		{
			PresetId = "plots",
			CategoryId = "urban",
			SubCategory = "2d",
			Params = parameters,
			Meta = meta
		};
	}

	/// <summary>
	/// Verifica si un parámetro es un parámetro standard del preset "plots".
	/// </summary>
	private bool IsStandardPlotParam(string key)
	{
		return key == "setback_front" || key == "setback_side" || key == "setback_rear";
	}

	/// <summary>
	/// Obtiene las parcelas vecinas cercanas a una parcela.
	/// Busca por bounding box expandido para eficiencia.
	/// </summary>
	/// <param name="plotId">ID de la parcela a buscar vecinos.</param>
	/// <returns>Lista de IDs de parcelas vecinas.</returns>
	private List<Guid> GetNeighborPlots(Guid plotId)
	{
		var neighbors = new List<Guid>();
		var doc = RhinoDoc.ActiveDoc;
		if (doc == null) return neighbors;

		var plotObj = doc.Objects.FindId(plotId);
		if (plotObj?.Geometry == null) return neighbors;

		// Crear bounding box expandido una unidad
		var bbox = plotObj.Geometry.GetBoundingBox(true);
		// The box is grown by 1 model unit on each side so that plots sharing an edge or sitting
		// just apart are returned. Only objects whose preset is "plots" are counted as neighbours.
		bbox.Inflate(1.0);

		// Consultar los objetos semánticos dentro del bounding box
		var candidates = Features.Semantic.Contracts.SemanticContext.Instance.QueryByBoundingBox(bbox);
		foreach (var sceneObject in candidates)
		{
			if (sceneObject.ObjectId == plotId) continue;

			var neighborData = Features.Semantic.Contracts.SemanticContext.Instance.GetPresetData(sceneObject.ObjectId, "urban", "2d");
			if (neighborData?.PresetId != "plots") continue;

			neighbors.Add(sceneObject.ObjectId);
		}

		return neighbors;
	}

	/// <summary>
	/// Calcula la longitud de borde compartido entre dos curvas.
	/// </summary>
	private double CalculateSharedBoundaryLength(Curve curve1, Curve curve2, double tolerance)
	{
		var intersections = Intersection.CurveCurve(curve1, curve2, tolerance, tolerance);
		double totalLength = 0;
		
		foreach (var intersection in intersections)
		{
			if (intersection.IsOverlap)
			{
				// Calcular longitud del borde compartido
				var overlapCurve = curve1.Trim(intersection.OverlapA);
				if (overlapCurve != null)
				{
					totalLength += overlapCurve.GetLength();
				}
			}
		}
		
		return totalLength;
	}

	/// <summary>
	/// Calcula el borde frontal de una parcela basado en su intersección con carreteras (buffers).
	/// Retorna la porción de la parcela que toca la carretera más larga.
	/// </summary>
	private Curve? ComputeFrontEdgeFromRoadBuffers(
		Curve plotBoundary,
		List<Curve> roadBuffers,
		double tolerance)
	{
		if (roadBuffers == null || roadBuffers.Count == 0) return null;
		if (plotBoundary == null || !plotBoundary.IsClosed) return null;

		Curve? bestFrontEdge = null;
		double bestLength = 0.0;

		foreach (var roadBuffer in roadBuffers)
		{
			if (roadBuffer == null || !roadBuffer.IsValid) continue;

			// Only overlapping segments count as frontage, and point crossings are ignored. The
			// longest overlap across all buffers wins, and every shorter trimmed edge is disposed
			// so that only the returned curve remains alive.
			var intersections = Intersection.CurveCurve(plotBoundary, roadBuffer, tolerance, tolerance);
			foreach (var ix in intersections)
			{
				if (ix.IsOverlap)
				{
					var edge = plotBoundary.Trim(ix.OverlapA);
					if (edge != null && edge.IsValid)
					{
						double length = edge.GetLength();
						if (length > bestLength)
						{
							bestLength = length;
							bestFrontEdge?.Dispose();
							bestFrontEdge = edge;
						}
						else
						{
							edge.Dispose();
						}
					}
				}
			}
		}

		return bestFrontEdge;
	}
	
	/// <summary>
	/// Limpia todos los objetos generados por el sistema.
	/// </summary>
	private async Task CleanupGeneratedObjectsAsync(RhinoDoc doc)
	{
		// This bridges the UI-thread callback into an awaitable task, so an exception in cleanup
		// reaches the awaiting caller after it has been logged.
		var tcs = new TaskCompletionSource<bool>();

		RhinoApp.InvokeOnUiThread(new Action(() =>
		{
			try
			{
				CleanupGeneratedObjects(doc);
				tcs.SetResult(true);
			}
			catch (Exception ex)
			{
				PanelLogger.LogError($"SmartPlotsSystem: Error during cleanup: {ex.Message}");
				tcs.SetException(ex);
			}
		}));

		await tcs.Task;
	}
}
