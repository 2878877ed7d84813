using System;
using System.Collections.Generic;
using Normero.Core.Infrastructure.Services;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Normero.Features.Systems.Core;

/// <summary>
/// Boundary edges that face roads, how they are found and whether a boundary or road is curved.
/// </summary>
internal static class FrontageDetector {
	/// <summary>
	///     Detecta segmentos da fronteira do loteamento que fazem fronteira com vias
	///     (sem necessidade de split — retorna segmentos de Line)
	/// </summary>
	public static List<LineCurve> DetectByProximity(Curve plotBoundary, List<Curve> roads, List<double> roadHalfWidths, double tolerance,
		double unitScale = 1.0) {
		var frontage = new List<LineCurve>();

		// Allowed gap beyond a road's half-width before an edge stops counting as facing it. With
		// unitScale 1 and half-width 6 the threshold is 16.
		double maxGap = 10.0 * unitScale;

		Polyline boundaryPolyline = null;
		// Curved boundaries are flattened with a segment tolerance of five times the model
		// tolerance, so one arc becomes several frontage segments.
		if (!plotBoundary.TryGetPolyline(out boundaryPolyline)) {
			plotBoundary.ToPolyline(0, 0, 0, 0, 0, tolerance * 5.0, 0, 0, true)
				?.TryGetPolyline(out boundaryPolyline);
		}

		// Fewer than three vertices cannot enclose a parcel, so no frontage is reported.
		if (boundaryPolyline == null || boundaryPolyline.Count < 3) {
			return frontage;
		}

		for (int i = 0; i < boundaryPolyline.Count - 1; i++) {
			Point3d s = boundaryPolyline[i];
			Point3d e = boundaryPolyline[i + 1];
			// Segments shorter than ten tolerances are skipped as noise from the flattening.
			if (s.DistanceTo(e) < tolerance * 10) {
				continue;
			}

			Point3d segMid = (s + e) * 0.5;

			for (int j = 0; j < roads.Count; j++) {
				var road = roads[j];
				// Closed road curves are ignored. Only open centrelines count as roads here.
				if (road == null || road.IsClosed) {
					continue;
				}

				// A road with no matching half-width entry is treated as zero width, so only the
				// gap applies.
				double halfW = j < roadHalfWidths.Count ? roadHalfWidths[j] : 0.0;
				double threshold = halfW + maxGap;

				road.ClosestPoint(segMid, out double roadT);
				Point3d closestOnRoad = road.PointAt(roadT);

				// Only the segment midpoint is tested, so a segment that touches a road only near
				// one end is not counted.
				if (segMid.DistanceTo(closestOnRoad) < threshold) {
					frontage.Add(new LineCurve(s, e));
					// Each segment is added at most once, even when several roads are near it.
					break;
				}
			}
		}

		return frontage;
	}

	/// <summary>
	///     Detecta se uma via perimetal é curva (arco) e se está perto do boundary.
	///     Retorna verdadeiro e preenche curvedRoad e arcChordRatio se a via é curva.
	/// </summary>
	public static bool DetectCurvedFrontage(Curve plotBoundary, List<Curve> roads, List<double> roadHalfWidths, double tolerance,
		double unitScale, out Curve curvedRoad, out double arcChordRatio) {
		curvedRoad = null;
		arcChordRatio = 1.0;

		if (roads == null || roads.Count == 0) {
			return false;
		}

		double maxGap = 10.0 * unitScale;

		// Returns the first adjacent road that is curved, in list order, not the most curved one.
		foreach (var road in roads) {
			if (road == null || !road.IsValid || road.IsClosed) {
				continue; // Precisa ser curva aberta
			}

			// Verificar se está próxima do boundary
			bool isAdjacent = false;

			// Converte boundary em polyline
			Polyline boundaryPolyline = null;
			if (!plotBoundary.TryGetPolyline(out boundaryPolyline)) {
				plotBoundary.ToPolyline(0, 0, 0, 0, 0, tolerance * 5.0, 0, 0, true)
					?.TryGetPolyline(out boundaryPolyline);
			}

			if (boundaryPolyline != null) {
				for (int i = 0; i < boundaryPolyline.Count - 1; i++) {
					var segMid = (boundaryPolyline[i] + boundaryPolyline[i + 1]) * 0.5;
					road.ClosestPoint(segMid, out double roadT);
					var closestOnRoad = road.PointAt(roadT);

					// IndexOf finds the first equal entry, so a road listed twice uses the
					// half-width at its first position.
					int roadIndex = roads.IndexOf(road);
					double halfW = roadIndex >= 0 && roadIndex < roadHalfWidths.Count ? roadHalfWidths[roadIndex] : 0.0;
					double threshold = halfW + maxGap;

					if (segMid.DistanceTo(closestOnRoad) < threshold) {
						isAdjacent = true;

						break;
					}
				}
			}

			if (!isAdjacent) {
				continue;
			}

			// Computar razão arco/corda
			double arcLength = road.GetLength();
			double chord = road.PointAtStart.DistanceTo(road.PointAtEnd);

			// Adicionar tolerância de tamanho mínimo para evitar instabilidade
			if (chord < tolerance * 10) {
				continue;
			}

			// A quarter-circle arc gives about 1.11 and passes. A straight road gives 1.0.
			double ratio = arcLength / chord;

			// Curvo = arco > corda (ratio suficientemente grande)
			if (ratio > 1.05) // Arco pelo menos 5% mais longo que corda
			{
				curvedRoad = road;
				arcChordRatio = ratio;

				return true;
			}
		}

		return false;
	}

	/// <summary>
	///     Detecta se um boundary é curvo (extenso angular > 45°) usando sampling do centroide
	/// </summary>
	public static bool DetectCurvedBoundary(Curve boundary, double tolerance, out double angularExtent) {
		angularExtent = 0;

		// Computar centroide da área
		var massProps = AreaMassProperties.Compute(boundary);

		if (massProps == null) {
			return false;
		}

		var centroid = massProps.Centroid;

		// Samplear 36 pontos ao redor do boundary (10° cada)
		int sampleCount = 36;
		var angles = new List<double>();

		for (int i = 0; i < sampleCount; i++) {
			// Samples are spaced evenly in parameter, not in length, so unevenly parameterised
			// curves are sampled unevenly.
			double t = boundary.Domain.T0 + ((boundary.Domain.T1 - boundary.Domain.T0) * i / sampleCount);
			var samplePoint = boundary.PointAt(t);

			// Computar ângulo a partir do centroide
			double angle = Math.Atan2(samplePoint.Y - centroid.Y, samplePoint.X - centroid.X);
			angles.Add(angle);
		}

		// Computar extenso angular (span total de ângulos)
		if (angles.Count < 4) {
			return false;
		}

		// Computar intervalos acumulados entre ângulos adjacentes
		double totalSpan = 0, minSpan = 0, maxSpan = 0;

		for (int i = 1; i < angles.Count; i++) {
			// Each step is wrapped into [-PI, PI] so that crossing the Atan2 seam at ±PI does not
			// add a spurious full turn.
			double diff = angles[i] - angles[i - 1];

			// Envolver para [-PI, PI]
			while (diff > Math.PI) {
				diff -= 2 * Math.PI;
			}

			while (diff < -Math.PI) {
				diff += 2 * Math.PI;
			}

			totalSpan += diff;
			minSpan = Math.Min(minSpan, totalSpan);
			maxSpan = Math.Max(maxSpan, totalSpan);
		}

		// A closed loop around its own centroid adds up to about 2π (more than π, as the final
		// step back to the start, at most π, is not taken): an ordinary parcel, not curved. A
		// crescent's angles turn out and back, and the span they cover is its angular extent.
		angularExtent = Math.Abs(totalSpan) > Math.PI ? 0 : maxSpan - minSpan;

		// Curvo se extenso angular > 45° (PI/4 radianos ~= 0.785398)
		return angularExtent > Math.PI / 4;
	}

	/// <summary>
	///     Verifica se um lote tem fronteira (algum edge do lote próximo de edges frontage)
	/// </summary>
	public static bool LotHasFrontage(Curve lot, List<LineCurve> frontageEdges, double tol, double unitScale) {
		Polyline lotPolyline = null;
		if (!lot.TryGetPolyline(out lotPolyline)) {
			lot.ToPolyline(0, 0, 0, 0, 0, tol * 5.0, 0, 0, true)
				?.TryGetPolyline(out lotPolyline);
		}

		if (lotPolyline == null) {
			// If a polyline can't be made, the lot is kept as if it had frontage rather than being
			// dropped.
			return true; // sem polyline, fallback conservador
		}

		// A lot edge counts when its midpoint lies within one unit of a frontage edge.
		double distThreshold = 1.0 * unitScale;

		for (int i = 0; i < lotPolyline.Count - 1; i++) {
			var segMid = (lotPolyline[i] + lotPolyline[i + 1]) * 0.5;
			foreach (var fe in frontageEdges) {
				fe.ClosestPoint(segMid, out double feT);
				if (segMid.DistanceTo(fe.PointAt(feT)) < distThreshold) {
					return true;
				}
			}
		}

		return false;
	}
}
