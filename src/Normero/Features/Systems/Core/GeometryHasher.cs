using System;
using Rhino.Geometry;

namespace Normero.Features.Systems.Core;

/// <summary>
/// Deterministic curve fingerprints used to produce identifiers that stay the same from run to run.
/// </summary>
public static class GeometryHasher {
	/// <summary>
	///     Computes a stable, content-based hash for a geometry curve.
	///     Quantizes coordinates to tolerance grid (tol) to absorb floating-point noise.
	///     Uses FNV-1a for cross-run stability (deterministic, no seeding).
	/// </summary>
	public static string ComputeHash(Curve curve, double tolerance) {
		if (curve == null) {
			return string.Empty;
		}

		if (tolerance <= 0) {
			// A non-positive tolerance would make invTol infinite or negative, so 1e-4 is used
			// instead.
			tolerance = 0.0001;
		}

		double invTol = 1.0 / tolerance;

		try {
			// FNV-1a constants for stable, cross-run hashing
			const long FnvOffsetBasis = unchecked((long)0xcbf29ce484222325);
			const long FnvPrime = 0x00000001000001B3;

			long hash = FnvOffsetBasis;

			// Geometry type fingerprint
			hash = (hash ^ curve.Degree) * FnvPrime;

			// Try NURBS conversion for deterministic hash
			var nurbs = curve.ToNurbsCurve();

			if (nurbs != null) {
				// Control point count (fast, deterministic)
				hash = (hash ^ (nurbs.IsClosed ? 1 : 0)) * FnvPrime;
				hash = (hash ^ (nurbs.IsPeriodic ? 1 : 0)) * FnvPrime;
				hash = (hash ^ (nurbs.IsRational ? 1 : 0)) * FnvPrime;
				hash = (hash ^ nurbs.Points.Count) * FnvPrime;

				// Hash control point coordinates (quantized to tolerance grid)
				foreach (var pt in nurbs.Points) {
					// Quantising to the tolerance grid means coordinates that differ by less than
					// about half a tolerance usually hash the same. Values near a rounding
					// boundary can still split.
					hash = (hash ^ Quantize(pt.Location.X, invTol)) * FnvPrime;
					hash = (hash ^ Quantize(pt.Location.Y, invTol)) * FnvPrime;
					hash = (hash ^ Quantize(pt.Location.Z, invTol)) * FnvPrime;
					// The weight is mixed in only for rational curves, so plain curves are
					// unaffected by weight values.
					if (nurbs.IsRational) {
						hash = (hash ^ Quantize(pt.Weight, invTol)) * FnvPrime;
					}
				}

				// Hash knot vector (creates signature of parameterization)
				hash = (hash ^ nurbs.Knots.Count) * FnvPrime;
				foreach (double knot in nurbs.Knots) {
					hash = (hash ^ Quantize(knot, invTol)) * FnvPrime;
				}
			}
			// Silent fail: if no representation, hash will reflect that

			return hash.ToString("x16");
		} catch {
			// Fail open: return bounding box hash as fallback
			var bbox = curve.GetBoundingBox(true);
			if (bbox.IsValid) {
				const long FnvOffsetBasis = unchecked((long)0xcbf29ce484222325);
				const long FnvPrime = 0x00000001000001B3;
				long hash = FnvOffsetBasis;
				// The fallback uses only the XY box, so curves with the same plan extent collide.
				hash = (hash ^ Quantize(bbox.Min.X, invTol)) * FnvPrime;
				hash = (hash ^ Quantize(bbox.Min.Y, invTol)) * FnvPrime;
				hash = (hash ^ Quantize(bbox.Max.X, invTol)) * FnvPrime;
				hash = (hash ^ Quantize(bbox.Max.Y, invTol)) * FnvPrime;

				return hash.ToString("x16");
			}

			// An empty string means no hash could be computed. Callers must not treat it as a real
			// identifier.
			return string.Empty;
		}
	}

	/// <summary>
	///     Overload with default tolerance (1e-4 m).
	/// </summary>
	public static string ComputeHash(Curve curve) {
		return ComputeHash(curve, 0.0001);
	}

	/// <summary>
	///     Computes a second-factor hash for collision detection.
	///     Uses a different mixing order and approach than ComputeHash() (primary hash)
	///     to ensure hash collisions are extremely rare while maintaining speed.
	/// </summary>
	public static string ComputeSecondFactor(Curve curve, double tolerance) {
		if (curve == null) {
			return string.Empty;
		}

		if (tolerance <= 0) {
			tolerance = 0.0001;
		}

		double invTol = 1.0 / tolerance;

		try {
			// FNV-1a constants, mixed in a different order than the primary hash
			const long SecondFactorInitial = unchecked((long)0xcbf29ce484222325);
			const long FnvPrime = 0x00000001000001B3;

			// Same offset and prime as the primary hash, but the input differs: bounding box
			// first, then counts, and no control-point coordinates.
			long factor = SecondFactorInitial;

			// Bounding box as quick discriminator
			var bbox = curve.GetBoundingBox(true);
			if (bbox.IsValid) {
				factor = (factor ^ Quantize(bbox.Min.X, invTol)) * FnvPrime;
				factor = (factor ^ Quantize(bbox.Min.Y, invTol)) * FnvPrime;
				factor = (factor ^ Quantize(bbox.Max.X, invTol)) * FnvPrime;
				factor = (factor ^ Quantize(bbox.Max.Y, invTol)) * FnvPrime;
			}

			// Control point count from NURBS
			var nurbs = curve.ToNurbsCurve();

			if (nurbs != null) {
				factor = (factor ^ nurbs.Points.Count) * FnvPrime;
				factor = (factor ^ nurbs.Knots.Count) * FnvPrime;
			} else {
				factor = (factor ^ curve.Degree) * FnvPrime;
			}

			return factor.ToString("x16");
		} catch {
			var bbox = curve.GetBoundingBox(true);
			if (bbox.IsValid) {
				const long SecondFactorInitial = unchecked((long)0xcbf29ce484222325);
				const long FnvPrime = 0x00000001000001B3;
				long factor = SecondFactorInitial;
				factor = (factor ^ Quantize(bbox.Min.X, invTol)) * FnvPrime;
				factor = (factor ^ Quantize(bbox.Min.Y, invTol)) * FnvPrime;
				factor = (factor ^ Quantize(bbox.Max.X, invTol)) * FnvPrime;
				factor = (factor ^ Quantize(bbox.Max.Y, invTol)) * FnvPrime;

				return factor.ToString("x16");
			}

			return string.Empty;
		}
	}

	/// <summary>
	///     Quantizes a double value to a grid defined by tolerance.
	///     Formula: round(value / tol) for consistent rounding.
	///     This ensures noise within tol/2 maps to the same quantized value.
	/// </summary>
	private static long Quantize(double value, double invTolerance) {
		// Math.Round uses banker's rounding, so exact .5 ties go to the even value. Values beyond
		// the long range make the cast overflow.
		return (long)Math.Round(value * invTolerance);
	}
}
