using System;
using System.Collections.Generic;
using Rhino.Geometry;
using GridGen = Normero.Core.Geometry.GridGenerator;

namespace Normero.Features.SunStudy.Core;

/// <summary>
/// Diffuse skylight irradiance per grid point per sky dome sample.
///
/// <para>
/// The result is a normalised, unit-agnostic irradiance map, used for the
/// daylight-provision tier of EN 17037 compliance.
/// </para>
///
/// <para>
/// <c>ComputeDiffuseIrradiance</c> walks every dome sample and accumulates
/// <c>visibility[i, s] * skyIntensity(dir_s) * max(0, normal_i · dir_s) * dOmega</c>
/// — the standard hemispherical-integration formula with the absolute
/// scalars factored out.
/// </para>
/// </summary>
public static class DiffuseIrradiance
{
    /// <summary>
    /// Compute per-point diffuse irradiance for the given sky model.
    /// </summary>
    /// <param name="dome">Precomputed visibility dome. Must have <c>IsPrecomputed == true</c>.</param>
    /// <param name="grid">
    /// Grid points whose normals define the effective hemisphere. Count must
    /// equal <c>dome.PointCount</c>.
    /// </param>
    /// <param name="sun">
    /// Sun position at the analysis instant — used by the clear-sky intensity model.
    /// </param>
    /// <param name="type">Sky intensity model to apply.</param>
    /// <returns>
    /// Dense array of length <c>dome.PointCount</c>, or empty when the dome is
    /// not yet precomputed.
    /// </returns>
    public static float[] ComputeDiffuseIrradiance(
        SkyDomeVisibility dome,
        IReadOnlyList<GridGen.GridPoint> grid,
        SunPosition? sun,
        DiffuseSkyModel.SkyType type)
    {
        // An empty array, not an exception, signals input that cannot be used.
        if (dome == null || !dome.IsPrecomputed)
            return Array.Empty<float>();

        if (grid == null || grid.Count == 0)
            return Array.Empty<float>();

        int pointCount = dome.PointCount;
        int sampleCount = dome.SampleCount;
        // Returning here also keeps the per-sample weight below from dividing by zero.
        if (pointCount == 0 || sampleCount == 0)
            return Array.Empty<float>();

        // The contract is that pointCount == grid.Count; a mismatch is a caller error.
        if (grid.Count != pointCount)
        {
            // Visibility is indexed by grid index, so a count mismatch would read the wrong
            // points.
            throw new ArgumentException(
                $"Grid point count ({grid.Count}) must match dome point count ({pointCount}).",
                nameof(grid));
        }

        // Precompute the per-sample dome data we'll reuse for every grid point —
        // sample direction and sky intensity at that direction.
        Vector3d[] sampleDirs = new Vector3d[sampleCount];
        double[] sampleIntensity = new double[sampleCount];
        // Equal-area assumption over the hemisphere: each of N samples owns 2π / N.
        double capWeight = (2.0 * Math.PI) / sampleCount;
        for (int s = 0; s < sampleCount; s++)
        {
            sampleDirs[s] = dome.GetSampleDirection(s);
            // Sky luminance depends only on direction, so it is computed once per sample and
            // shared by every grid point.
            sampleIntensity[s] = DiffuseSkyModel.Luminance(sampleDirs[s], sun, type);
        }

        float[] irr = new float[pointCount];
        for (int i = 0; i < pointCount; i++)
        {
            Vector3d normal = grid[i].Normal;
            double sumIrr = 0.0;

            for (int s = 0; s < sampleCount; s++)
            {
                float vis = dome.GetVisibility(i, s);
                if (vis <= 0f) continue; // fully occluded — skip

                Vector3d dir = sampleDirs[s];
                double cosTheta = normal.X * dir.X + normal.Y * dir.Y + normal.Z * dir.Z;
                if (cosTheta <= 0) continue; // grazing or back-facing — no diffuse

                // Partial visibility between 0 and 1 scales the contribution linearly.
                double contribution = vis * sampleIntensity[s] * cosTheta * capWeight;
                sumIrr += contribution;
            }

            irr[i] = (float)sumIrr;
        }

        return irr;
    }
}
