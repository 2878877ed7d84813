using System;
using System.Collections.Generic;
using Rhino.Geometry;
using GridGen = Normero.Core.Geometry.GridGenerator;

namespace Normero.Features.SunStudy.Core;

/// <summary>
/// Illuminance (lux) computation for the daylight-provision tier of EN 17037.
/// Combines the diffuse map (<see cref="DiffuseIrradiance"/>) with the
/// zenith-luminance model (<see cref="ClearSkyModel"/>) and the
/// <see cref="LuminousEfficacy"/> conversion to produce modelled illuminance.
///
/// <para><strong>This is a model, not a calibrated pipeline.</strong>
/// The absolute lux numbers approximate CIE clear/overcast skies and
/// must not be treated as absolute compliance truth.</para>
///
/// <para>Output is a dense array indexed by grid point, with length matching
/// the dome's point count. Visibility from the dome already accounts for
/// occlusion by geometry.</para>
/// </summary>
public static class DaylightIlluminance
{
    /// <summary>
    /// Compute per-point illuminance (lux) for one sun time step.
    /// </summary>
    /// <param name="dome">Precomputed visibility dome. Must have IsPrecomputed == true.</param>
    /// <param name="grid">
    /// Grid points whose normals define the effective illuminance plane.
    /// Count must equal <c>dome.PointCount</c>.
    /// </param>
    /// <param name="sun">Sun position. Null or night-time yields no direct-beam contribution.</param>
    /// <param name="skyType">CIE clear or overcast — chooses the luminance distribution.</param>
    /// <param name="dayOfYear">Day of year (1..365) &mdash; used for the direct-normal irradiance.</param>
    /// <param name="turbidity">Turbidity factor; default 2.5.</param>
    /// <returns>
    /// Per-point illuminance in lux (non-negative), or empty when the dome or grid is unusable.
    /// </returns>
    public static float[] ComputeIlluminance(
        SkyDomeVisibility dome,
        IReadOnlyList<GridGen.GridPoint> grid,
        SunPosition? sun,
        DiffuseSkyModel.SkyType skyType,
        int dayOfYear,
        double turbidity = 2.5)
    {
        // An empty array, not an exception, signals input that cannot be used; callers must check
        // the length.
        if (dome == null || !dome.IsPrecomputed) return Array.Empty<float>();
        if (grid == null || grid.Count == 0) return Array.Empty<float>();

        // Zenith luminance for the chosen sky type and current sun.
        double sunElevation = sun?.Elevation ?? 0.0;
        // The overcast zenith luminance follows the current sun through the irradiance it is
        // given: the CIE overcast sky's horizontal illuminance, 300 + 21000 sin(elevation) lux
        // (Krochmann), over the overcast efficacy.
        double overcastGhi = sunElevation > 0
            ? (300.0 + 21000.0 * Math.Sin(sunElevation * Math.PI / 180.0)) / LuminousEfficacy.OvercastSkyLmW
            : 0.0;
        double zenithLum = skyType switch
        {
            DiffuseSkyModel.SkyType.CIEClear => ClearSkyModel.ClearSkyZenithLuminance(sunElevation, turbidity),
            _ => ClearSkyModel.OvercastZenithLuminance(overcastGhi),
        };

        // Diffuse contribution per point, already weighted by visibility and
        // the cosine factor.
        float[] diffuseIrr = DiffuseIrradiance.ComputeDiffuseIrradiance(
            dome, grid, sun, skyType);

        // An empty diffuse map means the dome, grid or sample data could not be used.
        if (diffuseIrr.Length == 0)
            return Array.Empty<float>();

        int n = diffuseIrr.Length;
        float[] result = new float[n];

        // Diffuse channel: scale the normalised diffuse irradiance by the
        // zenith luminance.
        for (int i = 0; i < n; i++)
        {
            // The diffuse map is normalised to unit zenith, so scaling by zenith luminance gives
            // lux.
            double lux = zenithLum * diffuseIrr[i];
            if (lux < 0) lux = 0;
            result[i] = (float)lux;
        }

        // Direct-beam augmentation, CIE clear-sky only, for points whose
        // normal faces the sun and whose nearest sun-aligned dome sample is visible.
        if (skyType == DiffuseSkyModel.SkyType.CIEClear && sun != null && sun.IsDaytime)
        {
            // DNI is converted to lux using an efficacy that depends on elevation.
            double dni = ClearSkyModel.ClearSkyDniAshrae(dayOfYear, sunElevation, turbidity);
            double efficacy = LuminousEfficacy.DirectBeamEfficacy(sunElevation);
            double directLux = LuminousEfficacy.IrradianceToIlluminance(dni, efficacy);

            // Assumed unit length, so the dot products below are cosines.
            Vector3d sunDir = sun.Direction; // unit vector toward the sun
            int sampleCount = dome.SampleCount;
            // Pick the closest aligned dome sample to test sun visibility.
            int sunIdx = -1;
            double bestDot = -1.0;
            // The nearest sample stands in for the sun, so its visibility is only as fine-grained
            // as the dome's sample density.
            for (int s = 0; s < sampleCount; s++)
            {
                Vector3d sd = dome.GetSampleDirection(s);
                double dot = sd.X * sunDir.X + sd.Y * sunDir.Y + sd.Z * sunDir.Z;
                if (dot > bestDot) { bestDot = dot; sunIdx = s; }
            }

            for (int i = 0; i < n; i++)
            {
                // With no dome samples sunIdx stays -1, and the visibility test is skipped for
                // every point.
                if (sunIdx >= 0 && dome.GetVisibility(i, sunIdx) <= 0f) continue;

                Vector3d nrm = grid[i].Normal;
                double cosTheta = nrm.X * sunDir.X + nrm.Y * sunDir.Y + nrm.Z * sunDir.Z;
                // Surfaces facing away from the sun receive no direct beam.
                if (cosTheta <= 0) continue;

                double direct = directLux * cosTheta;
                if (direct > 0) result[i] += (float)direct;
            }
        }

        // Final floor: clamp the output to >= 0.
        for (int i = 0; i < n; i++)
            if (result[i] < 0) result[i] = 0f;

        return result;
    }

    /// <summary>
    /// Convenience overload accepting a <see cref="DateTime"/> for the reference
    /// instant — uses its <see cref="DateTime.DayOfYear"/>.
    /// </summary>
    public static float[] ComputeIlluminance(
        SkyDomeVisibility dome,
        IReadOnlyList<GridGen.GridPoint> grid,
        SunPosition? sun,
        DiffuseSkyModel.SkyType skyType,
        DateTime referenceInstant,
        double turbidity = 2.5)
        => ComputeIlluminance(dome, grid, sun, skyType, referenceInstant.DayOfYear, turbidity);
}
