using System;

namespace Normero.Features.SunStudy.Core;

/// <summary>
/// Clear-sky irradiance model.
///
/// Computes beam (direct normal) irradiance from extraterrestrial flux attenuated
/// by the relative air mass along the path through the atmosphere.
/// </summary>
public static class ClearSkyModel {
    /// <summary>Solar constant in W/m².</summary>
    public const double SolarConstantWm2 = 1367.0;

    /// <summary>
    /// Extraterrestrial irradiance for a given day of year.
    ///
    /// Formula: E₀ = E_sc × (1 + 0.033 × cos(2π × DOY / 365))
    /// </summary>
    public static double ExtraterrestrialIrradiance(int dayOfYear) {
        // Out-of-range days are clamped to 1–366 instead of throwing.
        if (dayOfYear < 1) dayOfYear = 1;
        if (dayOfYear > 366) dayOfYear = 366;
        // The eccentricity term varies the solar constant by ±3.3%, e.g. day 1 gives about 1412
        // W/m².
        double dayAngle = 2.0 * Math.PI * dayOfYear / 365.0;
        return SolarConstantWm2 * (1.0 + 0.033 * Math.Cos(dayAngle));
    }

    /// <summary>
    /// Relative air mass at a given sun elevation.
    ///
    /// Formula: AM = 1 / (sin(γ) + 0.50572 × (6.07995 + γ)^-1.6364)
    /// where γ is sun elevation in degrees.
    ///
    /// This is the Kasten &amp; Young 1989 formula.
    /// Reference: Kasten F, Young A (1989) "Revised optical air mass tables and
    /// approximation formula." Applied Optics 28(22): 4735-4738.
    ///
    /// Elevations at or below the horizon return a capped air mass of 38.
    /// </summary>
    public static double AirMass(double sunElevationDegrees) {
        // Below the horizon the formula would be meaningless, so the same cap used for a near-zero
        // denominator is returned.
        if (sunElevationDegrees <= 0.0) {
            return 38.0;
        }

        // Elevations above 90° are clamped, giving an air mass of about 1.0 at the zenith.
        if (sunElevationDegrees > 90.0) {
            sunElevationDegrees = 90.0;
        }

        double denom = Math.Sin(sunElevationDegrees * Math.PI / 180.0) +
                      0.50572 * Math.Pow(6.07995 + sunElevationDegrees, -1.6364);
        if (denom <= 1e-9) {
            return 38.0;
        }

        return 1.0 / denom;
    }

    /// <summary>
    /// Clear-sky Direct Normal Irradiance (DNI).
    /// DNI = E₀ × exp(-k × AM), where k = 0.15 × max(1, turbidity).
    ///
    /// Parameters:
    ///   dayOfYear: Day 1–366.
    ///   sunElevationDegrees: Elevation above horizon.
    ///   turbidity: Atmospheric turbidity, default 2.5.
    /// </summary>
    public static double ClearSkyDniAshrae(
        int dayOfYear,
        double sunElevationDegrees,
        double turbidity = 2.5) {
        // With no sun above the horizon there is no beam irradiance, so the air-mass cap is never
        // used here.
        if (sunElevationDegrees <= 0.0) {
            return 0.0;
        }

        double e0 = ExtraterrestrialIrradiance(dayOfYear);
        double am = AirMass(sunElevationDegrees);

        // Beam attenuation coefficient; higher turbidity = more attenuation.
        double k = 0.15 * Math.Max(1.0, turbidity);
        // For example, turbidity 2.5 gives k = 0.375; at an air mass of 1 that transmits about 69%
        // of E₀.
        return e0 * Math.Exp(-k * am);
    }

    /// <summary>
    /// Zenith luminance under clear sky (simplified).
    ///
    /// Returns a baseline zenith luminance of 5,000 cd/m² raised by an
    /// elevation-dependent term. The turbidity parameter is not used.
    /// </summary>
    public static double ClearSkyZenithLuminance(
        double sunElevationDegrees,
        double turbidity = 2.5) {
        if (sunElevationDegrees <= 0.0) {
            return 0.0;
        }

        double elevRad = sunElevationDegrees * Math.PI / 180.0;
        double base_luminance = 5000.0;  // Baseline zenith luminance (cd/m²)
        double elevation_factor = 1.0 + 0.4 * Math.Sin(elevRad);  // Simple elevation boost
        return base_luminance * elevation_factor;
    }

    /// <summary>
    /// Overcast sky zenith luminance.
    ///
    /// Overcast conditions: L_zenith ≈ 47.1 × global_horizontal_irradiance (cd/m²).
    /// </summary>
    public static double OvercastZenithLuminance(double globalHorizontalIrradiance) {
        if (globalHorizontalIrradiance <= 0.0) {
            // A non-positive irradiance returns this floor, so the result never falls to zero.
            return 5000.0;  // Diffuse-only floor
        }

        return globalHorizontalIrradiance * 47.1;
    }
}
