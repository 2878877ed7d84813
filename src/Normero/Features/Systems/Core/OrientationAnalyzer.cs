using System;
using System.Collections.Generic;
using System.Linq;
using Normero.Core.Infrastructure.Services;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Normero.Features.Systems.Core;

/// <summary>
/// Chooses the direction lots are aligned to, trying frontage first, then nearby roads, then the
/// boundary's long axis, then the plane.
/// </summary>
internal static class OrientationAnalyzer {
	/// <summary>
	///     Compute preferred orientation using hierarchical cascade:
	///     1. Frontage-weighted road orientation (groups frontage by nearest road, picks the
	///     road with most frontage, uses direction of edges belonging to that road)
	///     2. Road network orientation (all road segments weighted by proximity + intersections)
	///     3. OBB long axis (for convex boundaries)
	///     4. Plane X axis fallback
	/// </summary>
	public static Vector3d ComputePreferredOrientation(List<LineCurve> frontageEdges, Curve boundary, List<Curve> roads,
		Plane plane, double tol, double unitScale) {
		// ========== HIERARCHICAL ORIENTATION CASCADE ==========

		// 1. FRONTAGE-WEIGHTED ROAD ORIENTATION
		// Group frontage edges by nearest road, pick the road with most frontage,
		// then use the direction of edges BELONGING to that road (not the overall sum).
		// This captures the actual street direction that the lots should align perpendicular to (depth).
		if (frontageEdges.Count > 0 && roads != null && roads.Count > 0) {
			var roadFrontage = new Dictionary<int, double>();
			var roadEdges = new Dictionary<int, List<LineCurve>>();

			foreach (var fe in frontageEdges) {
				var feMid = (fe.PointAtStart + fe.PointAtEnd) * 0.5;
				double segLen = fe.PointAtStart.DistanceTo(fe.PointAtEnd);
				if (segLen <= tol) {
					continue;
				}

				// Road 0 is the default, so it collects an edge when every road is null or
				// invalid.
				int bestRoad = 0;
				double bestDist = double.MaxValue;
				for (int r = 0; r < roads.Count; r++) {
					if (roads[r] == null || !roads[r].IsValid) {
						continue;
					}

					roads[r].ClosestPoint(feMid, out double t);
					double d = feMid.DistanceTo(roads[r].PointAt(t));
					if (d < bestDist) {
						bestDist = d;
						bestRoad = r;
					}
				}

				if (!roadFrontage.ContainsKey(bestRoad)) {
					roadFrontage[bestRoad] = 0;
					roadEdges[bestRoad] = new List<LineCurve>();
				}

				roadFrontage[bestRoad] += segLen;
				roadEdges[bestRoad].Add(fe);
			}

			int dominantRoad = -1;
			// Starting at zero means a road group whose frontage sums to zero can never become
			// dominant.
			double maxFrontage = 0;
			foreach (var kvp in roadFrontage) {
				if (kvp.Value > maxFrontage) {
					maxFrontage = kvp.Value;
					dominantRoad = kvp.Key;
				}
			}

			if (dominantRoad >= 0 && roadEdges.TryGetValue(dominantRoad, out var edgesForDominant)) {
				// Compute average direction of edges BELONGING to this dominant road.
				// Sum sequentially, flipping edges that oppose the running sum.
				var sumDir = Vector3d.Zero;
				foreach (var fe in edgesForDominant) {
					var d = fe.PointAtEnd - fe.PointAtStart;
					double l = d.Length;
					if (l <= 0) continue;
					d.Unitize();
					// Edges are flipped to agree with the running sum so opposite-running edges
					// along the same street add up instead of cancelling.
					if (sumDir.Length > 0 && Vector3d.Multiply(sumDir, d) < 0) {
						d = -d;
					}
					sumDir += d * l;
				}

				if (sumDir.Length > 0) {
					sumDir.Unitize();
					PanelLogger.LogSmartPlotsGeo(
						$"Orientation: dominant road idx={dominantRoad}, frontage={maxFrontage:F1}, " +
						$"roads grouped={roadFrontage.Count}, dir=({sumDir.X:F3},{sumDir.Y:F3})", "SubdivisionDiag", "orientation_dominant");
					return sumDir;
				}
			}
		} else if (frontageEdges.Count > 0) {
			// Fallback: no roads available, weighted sum of all frontage edges
			var fwSum = Vector3d.Zero;
			foreach (var fe in frontageEdges) {
				var dir = fe.PointAtEnd - fe.PointAtStart;
				double len = dir.Length;
				if (len > 0) {
					dir.Unitize();
					if (fwSum.Length > 0 && Vector3d.Multiply(fwSum, dir) < 0) {
						dir = -dir;
					}

					fwSum += dir * len;
				}
			}

			if (fwSum.Length > 0) {
				fwSum.Unitize();
				return fwSum;
			}
		}

		// 2. ROAD NETWORK ORIENTATION (for legacy vicinal mode lacking frontageEdges)
		var roadNetworkOrientation = ComputeRoadNetworkOrientation(boundary, roads, tol, unitScale);

		// Unset is returned when nothing usable is found. The length check also rejects
		// near-cancelled sums.
		if (roadNetworkOrientation.IsValid && roadNetworkOrientation.Length > 0.01) {
			return roadNetworkOrientation;
		}

		// 3. OBB LONG AXIS (para boundaries convexos sem bias de via)
		var obb = SubdivisionGeometryUtils.ComputeCurveObb(boundary, tol);
		var obbDir = new Vector3d(obb.LongAxisX, obb.LongAxisY, 0);

		if (obbDir.IsValid && obbDir.Length > 0.01) {
			obbDir.Unitize();

			return obbDir;
		}

		// 4. FALLBACK: Plane X axis
		return plane.XAxis;
	}

	/// <summary>
	///     Computa orientação da rede de vias somando as tangentes das vias.
	///     Peso: comprimento da via, proximidade ao boundary
	///     e interseção com o boundary (peso dobrado).
	/// </summary>
	public static Vector3d ComputeRoadNetworkOrientation(Curve boundary, List<Curve> roads, double tol, double unitScale) {
		if (roads == null || roads.Count == 0) {
			return Vector3d.Unset;
		}

		var weightedDir = Vector3d.Zero;
		double totalWeight = 0.0;

		// Reference distance for proximity weighting. A road 10 units away at unitScale 1 gets
		// weight factor 0.5.
		double maxRefDist = Math.Max(10.0 * unitScale, tol * 10.0);

		foreach (var road in roads) {
			if (road == null || !road.IsValid) {
				continue;
			}

			// Ignore very short road fragments
			double roadLen = road.GetLength();

			if (roadLen <= tol * 10.0) {
				continue;
			}

			// --- 1. Compute Direction ---
			Vector3d tangent;

			// The tangent at half the arc length is used so a curved road is represented by its
			// middle direction.
			if (road.GetLength() > tol && road.NormalizedLengthParameter(0.5, out double tMid)) {
				tangent = road.TangentAt(tMid);
			} else {
				tangent = road.PointAtEnd - road.PointAtStart;
			}

			if (!tangent.IsValid || tangent.Length <= tol) {
				continue;
			}

			// Project to XY
			tangent.Z = 0;

			if (tangent.Length <= tol) {
				continue;
			}

			tangent.Unitize();

			// --- 2. Smart Weighting (Proximity + Alignment) ---
			var midPt = road.PointAtNormalizedLength(0.5);

			// If the closest point fails, the reference distance is used, which gives a factor of
			// 0.5.
			double dist = maxRefDist;

			if (midPt.IsValid && boundary.ClosestPoint(midPt, out double boundaryT)) {
				dist = midPt.DistanceTo(boundary.PointAt(boundaryT));
			}

			double weightFactor = 1.0 / (1.0 + dist / maxRefDist);

			// Check intersection with boundary
			var intersections = Intersection.CurveCurve(boundary, road, tol, tol);

			if (intersections is not null && intersections.Count > 0) {
				// A road that crosses or touches the boundary within tol counts double.
				weightFactor *= 2.0; // Double weight for connected roads
			}

			double finalWeight = roadLen * weightFactor;

			if (finalWeight <= 0.0) {
				continue;
			}

			// --- 3. Accumulate with Dynamic Alignment ---
			if (weightedDir.Length > 0) {
				// Flip helper if opposing
				if (Vector3d.Multiply(weightedDir, tangent) < 0) {
					tangent = -tangent;
				}
			}

			weightedDir += tangent * finalWeight;
			totalWeight += finalWeight;
		}

		if (totalWeight <= 0 || weightedDir.Length <= tol) {
			return Vector3d.Unset;
		}

		weightedDir.Unitize();

		return weightedDir;
	}

	/// <summary>
	///     Computa a direção preferencial do eixo medial dos lotes, dela perpendicular.
	///     Projeta o ponto de consulta em cada edge e toma as duas projeções mais próximas
	///     separadas por pelo menos 25% do perímetro.
	///     Retorna um vetor perpendicular ao eixo entre essas projeções.
	/// </summary>
	public static Vector3d? ComputeMedialAxisDirection(Curve boundary, Point3d queryPoint, double tol) {
		Polyline polyline = null;

		if (!boundary.TryGetPolyline(out polyline)) {
			boundary.ToPolyline(0, 0, 0, 0, 0, Math.Max(tol, 0.01), 0, 0, true)
				?.TryGetPolyline(out polyline);
		}

		// A closed polyline needs at least four points, the last repeating the first, to make a
		// triangle.
		if (polyline == null || polyline.Count < 4) {
			return null;
		}

		double totalLen = 0;
		var edgeLens = new double[polyline.Count - 1];

		for (int i = 0; i < polyline.Count - 1; i++) {
			edgeLens[i] = polyline[i].DistanceTo(polyline[i + 1]);
			totalLen += edgeLens[i];
		}

		if (totalLen <= 0) {
			return null;
		}

		var candidates = new List<(Point3d pt, double dist, double accumLen)>();
		double accum = 0.0;

		for (int i = 0; i < polyline.Count - 1; i++) {
			var a = polyline[i];
			var b = polyline[i + 1];
			double len = edgeLens[i];

			Vector3d d = b - a;
			double t = 0;
			if (len > tol) {
				// The query point is projected onto the segment and clamped to [0,1], giving the
				// nearest point on the edge itself.
				t = ((queryPoint.X - a.X) * d.X + (queryPoint.Y - a.Y) * d.Y + (queryPoint.Z - a.Z) * d.Z)
					/ (d.X * d.X + d.Y * d.Y + d.Z * d.Z);
				t = Math.Max(0.0, Math.Min(1.0, t));
			}

			Point3d closest = a + d * t;
			double dist = queryPoint.DistanceTo(closest);
			double distAtAccum = accum + t * len;
			candidates.Add((closest, dist, distAtAccum));
			accum += len;
		}

		if (candidates.Count < 2) {
			return null;
		}

		candidates.Sort((a, b) => a.dist.CompareTo(b.dist));
		var first = candidates[0];
		double minAxisSep = totalLen * 0.25;

		for (int j = 1; j < candidates.Count; j++) {
			var second = candidates[j];
			double diff = Math.Abs(second.accumLen - first.accumLen);
			// Separation is measured along the perimeter both ways round. Example: perimeter 100,
			// positions 10 and 90 are 20 apart.
			double sep = Math.Min(diff, totalLen - diff);
			// The nearest projection is paired with the next nearest that lies at least a quarter
			// of the perimeter away, so both points are not taken from one side.
			if (sep >= minAxisSep) {
				var midPoint = second.pt - first.pt;
				if (midPoint.Length < tol) {
					continue;
				}

				// perpendicular to the axis between the two closest points
				var perp = new Vector3d(-midPoint.Y, midPoint.X, 0);
				perp.Unitize();

				return perp;
			}
		}

		return null;
	}
}
