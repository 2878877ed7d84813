using System;
using Rhino.Geometry;

namespace Normero.Features.SunStudy.Core;

/// <summary>
/// Phenomenological sky luminance models for diffuse illuminance computation.
/// Returns a normalized luminance scaled by a zenith luminance constant
/// (e.g. 1.0 for normalized luminance, or a physical zenith luminance for absolute values).
///
/// Implements:
///   - CIE Overcast sky model: L(θ) = Lz ( (1 + 2 cos θ) / 3 )
///   - CIE clear sky model: gradation × indicatrix, normalized to the zenith
/// </summary>
public static class DiffuseSkyModel
{
    /// <summary>The type of sky condition.</summary>
    public enum SkyType
    {
        /// <summary>CIE Overcast Sky — L(θ) = Lz (1 + 2 cos θ) / 3.</summary>
        CIEOvercast = 0,
        /// <summary>CIE Clear Sky.</summary>
        CIEClear = 1
    }

    // ==================== CIE clear-sky coefficients ====================

    private const double CIE_Clear_a = -1.0;
    private const double CIE_Clear_b = -0.32;
    private const double CIE_Clear_c = 10.0;
    private const double CIE_Clear_d = -3.0;
    private const double CIE_Clear_e = 0.45;

    // ==================== Public API ====================

    /// <summary>
    /// Compute the normalized sky luminance at <paramref name="skyDirection"/>.
    /// </summary>
    /// <param name="skyDirection">Unit vector pointing to a sky patch (must have Z ≥ 0).</param>
    /// <param name="sun">Sun position at the analysis instant. May be null when the sun is below the horizon.</param>
    /// <param name="type">Sky type to use.</param>
    /// <param name="zenithLuminance">Zenith luminance constant (absolute units, e.g. 1.0 for normalized).</param>
    /// <returns>Luminance scaled by <paramref name="zenithLuminance"/>.</returns>
    public static double Luminance(
        Vector3d skyDirection,
        SunPosition? sun,
        SkyType type,
        double zenithLuminance = 1.0)
    {
        // Z is the cosine of the zenith angle for a unit vector.
        double cosSkyZ = skyDirection.Z;

        // Below horizon — no direct sky luminance
        if (cosSkyZ <= 0) return 0.0;

        // Clamp to avoid instability near zenith
        if (cosSkyZ > 1.0) cosSkyZ = 1.0;

        switch (type)
        {
            case SkyType.CIEOvercast:
                // CIE Overcast: L(θ) = Lz × (1 + 2cos θ) / 3
                return zenithLuminance * (1.0 + 2.0 * cosSkyZ) / 3.0;

            case SkyType.CIEClear:
            {
                // No sun — fall back to overcast
                if (sun == null)
                    return zenithLuminance * (1.0 + 2.0 * cosSkyZ) / 3.0;

                Vector3d sunDir = sun.Direction;
                double cosSunZ = sunDir.Z;

                // Sun below horizon — fall back to overcast
                if (cosSunZ <= 0)
                    return zenithLuminance * (1.0 + 2.0 * cosSkyZ) / 3.0;

                // Angle between sky direction and sun direction
                double dot = skyDirection.X * sunDir.X
                           + skyDirection.Y * sunDir.Y
                           + skyDirection.Z * sunDir.Z;
                // dot is within [-1, 1] for unit vectors but clamp defensively
                if (dot > 1.0) dot = 1.0;
                else if (dot < -1.0) dot = -1.0;

                // Despite its name, this holds the angle to the sun in radians, not a cosine.
                double cosZ = Math.Acos(dot);

                double gradation = Gradation(cosSkyZ);
                double indicatrix = Indicatrix(cosZ);

                // Normalize: compute at zenith and sun for unit-zenith reference
                double gradZenith = Gradation(1d);
                // Normalizing by gradation at the zenith times indicatrix at the sun makes the
                // output relative to the reference point.
                double indSun = Indicatrix(Math.Acos(cosSunZ));
                double normDenom = gradZenith * indSun;

                // Guards division by a near-zero denominator and returns the bare zenith value
                // instead.
                if (normDenom <= 1e-12) return zenithLuminance;

                double f0 = gradation * indicatrix / normDenom;
                // A negative product is floored at 0 so luminance never goes below zero.
                if (f0 < 0) f0 = 0;
                return zenithLuminance * f0;
            }

            default:
                // Fallback
                return zenithLuminance * (1.0 + 2.0 * cosSkyZ) / 3.0;
        }
    }

    // ==================== CIE clear-sky internals ====================

    /// <summary>Gradation function: 1 + a·exp(b/cos θ).</summary>
    private static double Gradation(double cosZ)
    {
        // At or below the horizon the exponent would blow up, so gradation is held at 1.
        if (cosZ <= 1e-6) return 1.0;
        return 1.0 + CIE_Clear_a * Math.Exp(CIE_Clear_b / cosZ);
    }

    /// <summary>Indicatrix function: 1 + c·(exp(−3χ) − exp(−3π/2)) + e·cos²χ, with χ the angle to the sun.</summary>
    private static double Indicatrix(double chi)
    {
        // At chi 0 the indicatrix gives 1 + c·(1 − e^(−3π/2)) + e, about 11.36.
        double cos_chi = Math.Cos(chi);
        return 1.0
             + CIE_Clear_c * (Math.Exp(-3.0 * chi) - Math.Exp(-Math.PI * 1.5))
             + CIE_Clear_e * cos_chi * cos_chi;
    }
}
