/*
 * Turns CFD velocity fields (utrans, indexed by wind direction, then cell, then x/y/z) into
 * visualisation data for probe points. FindNearestCells uses the KD-tree to map each probe to a
 * cell id. ComputeBuildingMask flags probes that lie inside building meshes.
 * PrecomputeAllDirections, ComputeComfort, ComputeHeatmap and BuildArrows all read the cell ids,
 * and some read the mask, so both must be built first and must share the probe order.
 * TraceStreamlines builds its own KD-tree, and the static ramps and threshold tables are the only
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Normero.Features.CloudCFD.Core;

/// <summary>
/// Rhino-free computational kernels for the CloudCFD Visualisation tab.
/// Everything that can be pulled out of the UI thread and into testable
/// static methods lives here — no RhinoCommon, no doc access, no Eto. Coordinates
/// are raw float[]{x,y,z}.
/// </summary>
public static class CfdVizKernels
{
    // ── Color ramps ──────────────────────────────────────────────────────────
    /// <summary>10-stop blue→red wind ramp.</summary>
    public static readonly Color[] WindRamp = new[]
    {
        Color.FromArgb(39, 72, 161),
        Color.FromArgb(25, 117, 223),
        Color.FromArgb(32, 157, 239),
        Color.FromArgb(49, 223, 219),
        Color.FromArgb(86, 240, 200),
        Color.FromArgb(131, 255, 178),
        Color.FromArgb(179, 236, 149),
        Color.FromArgb(208, 221, 130),
        Color.FromArgb(252, 158, 85),
        Color.FromArgb(255, 110, 58),
    };

    /// <summary>
    /// Five comfort colours indexed by the category that ComputeComfort returns. Index 4 is the
    /// result when a probe passes none of the four thresholds. ComfortLabels below uses the same
    /// indices.
    /// </summary>
    public static readonly Color[] ComfortColors = new[]
    {
        Color.FromArgb(178, 248, 218),
        Color.FromArgb(85, 220, 162),
        Color.FromArgb(254, 213, 42),
        Color.FromArgb(254, 168, 0),
        Color.FromArgb(177, 25, 15),
    };
    public static readonly string[] ComfortLabels =
        { "Sitting long", "Sitting short", "Walking slow", "Walking fast", "Uncomfortable" };

    // ── Named comfort thresholds ─────────────────────────────────────────────
    public static readonly (double maxMs, double pct, string label)[] Lawson2001 =
    {
        (4,  0.95, "Sitting long"),
        (6,  0.95, "Sitting short"),
        (8,  0.95, "Walking slow"),
        (10, 0.95, "Walking fast"),
    };
    /// <summary>
    /// Each entry is a speed limit in m/s and the fraction of active hours that must be at or below
    /// it. ComputeComfort takes the first entry that passes, so entries must run from strictest to
    /// loosest. Only maxMs and pct are read there; the label is not.
    /// </summary>
    public static readonly (double maxMs, double pct, string label)[] Lawson1978 =
    {
        (1.7, 0.98, "Sitting long"),
        (3.6, 0.98, "Sitting short"),
        (5.3, 0.98, "Walking slow"),
        (7.6, 0.98, "Walking fast"),
    };
    public static readonly (double maxMs, double pct, string label)[] Davenport =
    {
        (3.6, 0.985, "Sitting"),
        (5.3, 0.985, "Standing"),
        (7.6, 0.985, "Walking"),
        (9.8, 0.985, "Business walk"),
    };
    /// <summary>
    /// Every entry has the same 5 m/s limit with falling fractions, so the category depends only on
    /// what share of active hours stays at or below 5 m/s.
    /// </summary>
    public static readonly (double maxMs, double pct, string label)[] Nen8100 =
    {
        (5, 0.975, "A - Good"),
        (5, 0.95,  "B - Moderate"),
        (5, 0.9,   "C - Mediocre"),
        (5, 0.8,   "D - Poor"),
    };

    /// <summary>Returns the named comfort thresholds — Lawson 2001 default.</summary>
    public static (double maxMs, double pct, string label)[] GetMethod(string name) => name.ToLowerInvariant() switch
    {
        "lawson1978" => Lawson1978,
        "davenport"  => Davenport,
        "nen8100"    => Nen8100,
        _            => Lawson2001,
    };

    // ── Time-mask ────────────────────────────────────────────────────────────
    /// <summary>Builds an 8760-entry bool mask for requested season + time-of-day.
    /// Season: "yearly"/"spring"/"summer"/"autumn"/"winter" (empty = yearly).
    /// TimeOfDay: "daily"/"morning"/"noon"/"afternoon"/"evening".</summary>
    public static bool[] GetHourMask(string season = "yearly", string timeOfDay = "daily")
    {
        // There is one slot per hour of a 365-day year, starting at January 1, hour 0. No leap day
        // is used.
        var mask = new bool[8760];
        // 12-month mask
        var (sMonthFrom, sMonthTo) = season.ToLowerInvariant() switch
        {
            "spring" => (3, 5),
            "summer" => (6, 8),
            "autumn" or "fall" => (9, 11),
            "winter" => (12, 2),
            _ => (1, 12),
        };
        // Hour ranges are inclusive, so "morning" selects hours 6, 7, 8 and 9. For example,
        // "summer" with "noon" starts at June 1, which follows 151 days, so the first true slots
        // are 3634 to 3636.
        var (sHourFrom, sHourTo) = timeOfDay.ToLowerInvariant() switch
        {
            "morning"   => (6, 9),
            "noon"      => (10, 12),
            "afternoon" => (13, 16),
            "evening"   => (17, 20),
            _           => (0, 23),
        };
        // Days per month
        var monthHourOffsets = new[] { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
        // idx counts every hour of every month, including unselected months, so each slot lines up
        // with its calendar hour. The month lengths add up to 365 days, or 8760 hours.
        int idx = 0;
        for (int m = 1; m <= 12; m++)
        {
            // When from is greater than to, the range wraps past December. Winter (12, 2)
            // therefore selects December, January and February.
            bool monthSelected = sMonthFrom <= sMonthTo
                ? (m >= sMonthFrom && m <= sMonthTo)
                : (m >= sMonthFrom || m <= sMonthTo);  // wraps year
            for (int d = 0; d < monthHourOffsets[m - 1]; d++)
            {
                for (int h = 0; h < 24; h++)
                {
                    // This guard keeps writes inside the 8760-slot array if the month table ever
                    // totals more hours than that.
                    if (idx < 8760)
                    {
                        bool hourSelected = h >= sHourFrom && h <= sHourTo;
                        mask[idx] = monthSelected && hourSelected;
                    }
                    idx++;
                }
            }
        }
        return mask;
    }

    // ── Spatial: nearest-cell KD-tree ────────────────────────────────────────

    /// <summary>Per-probe nearest CFD cell ID using KD-tree.</summary>
    public static int[] FindNearestCells(float[][] cellCenters, float[][] probePoints)
    {
        // The tree is built once and then only queried, and each iteration writes only its own
        // slot. An empty cell set makes every lookup return 0, so callers check each id against
        // their own arrays.
        var tree = new KdTree3(cellCenters);
        var cellIds = new int[probePoints.Length];
        Parallel.For(0, probePoints.Length, i =>
        {
            cellIds[i] = tree.NearestNeighbor(probePoints[i][0], probePoints[i][1], probePoints[i][2]);
        });
        return cellIds;
    }

    // ── Building occlusion (ray-cast + Möller–Trumbore) ──────────────────────
    /// <summary>Building volume: min/max bounds for AABB pre-reject, plus triangulated mesh for exact ray-cast.</summary>
    public sealed class BuildingVolume
    {
        /// <summary>
        /// Min and Max are the x/y/z corners of the box, and a probe outside the box is never
        /// ray-cast. Each Faces entry is a triple of indices into Vertices.
        /// </summary>
        public required float[] Min { get; init; }
        public required float[] Max { get; init; }
        public required float[][] Vertices { get; init; }
        public required int[][] Faces { get; init; }
    }

    /// <summary>Result of PrecomputeAllDirections: all directions' colors + magnitudes + global range.</summary>
    public sealed class PrecomputedWindCache
    {
        /// <summary>
        /// There is one magnitude row and one packed RGB row per direction. Probe i's colour sits
        /// at bytes 3i, 3i+1 and 3i+2.
        /// </summary>
        public float[][] AllMagnitudes { get; init; } = Array.Empty<float[]>(); // [nDirections][nProbes]
        public byte[][] AllColors { get; init; } = Array.Empty<byte[]>();        // [nDirections][nProbes*3] RGB
        public float GlobalMin { get; init; }
        public float GlobalMax { get; init; }
        public int NDirections { get; init; }
        public int NProbes { get; init; }
    }

    /// <summary>Per-probe: is the point inside ANY building volume?
    /// Ray-cast along +Z from each probe; odd crossings = inside.</summary>
    public static bool[] ComputeBuildingMask(
        float[][] probePoints,
        IReadOnlyList<BuildingVolume> buildings)
    {
        // All entries start false, so an empty building list returns an all-outside mask straight
        // away.
        var mask = new bool[probePoints.Length];
        if (buildings.Count == 0) return mask;

        Parallel.For(0, probePoints.Length, i =>
        {
            float px = probePoints[i][0];
            float py = probePoints[i][1];
            float pz = probePoints[i][2];

            // AABB pre-reject: only probes inside a building's bounding box are
            // ray-cast against its triangles.
            foreach (var b in buildings)
            {
                // The bounds test is inclusive, so a probe lying exactly on a box face is still
                // ray-cast.
                if (px < b.Min[0] || px > b.Max[0] ||
                    py < b.Min[1] || py > b.Max[1] ||
                    pz < b.Min[2] || pz > b.Max[2]) continue;

                // Ray-cast along +Z: count how many triangles the ray crosses.
                int crossings = 0;
                // Faces that point past the vertex array are skipped instead of being read.
                foreach (var f in b.Faces)
                {
                    if (f[0] >= b.Vertices.Length || f[1] >= b.Vertices.Length || f[2] >= b.Vertices.Length)
                        continue;
                    var v0 = b.Vertices[f[0]];
                    var v1 = b.Vertices[f[1]];
                    var v2 = b.Vertices[f[2]];
                    if (RayTriangleIntersectZ(px, py, pz, v0, v1, v2))
                        crossings++;
                }
                // Parity rule: an odd number of hits above the probe means it is enclosed. For
                // example, a probe inside a closed box hits only the roof, which is 1 hit, so it
                // is inside. The first building that contains the probe ends the search.
                if (crossings % 2 == 1)
                {
                    mask[i] = true;
                    break;
                }
            }
        });
        return mask;
    }

    /// <summary>Möller–Trumbore pure-+Z ray variant (rayDir = 0,0,1; origin = probePos).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool RayTriangleIntersectZ(
        float px, float py, float pz,
        float[] v0, float[] v1, float[] v2)
    {
        // Edges e1 and e2 span the triangle from v0, as in the general Möller–Trumbore test.
        float e1x = v1[0] - v0[0], e1y = v1[1] - v0[1], e1z = v1[2] - v0[2];
        float e2x = v2[0] - v0[0], e2y = v2[1] - v0[1], e2z = v2[2] - v0[2];

        // With rayDir = (0,0,1): pvec = cross(rayDir, e2) = (-e2y, e2x, 0)
        float pvecX = -e2y, pvecY = e2x;
        float det = e1x * pvecX + e1y * pvecY;
        // det is minus the z-part of the triangle normal. Vertical walls give det ≈ 0 and are
        // never counted, so only faces that are not vertical add crossings.
        if (det > -1e-7f && det < 1e-7f) return false;

        float invDet = 1f / det;
        float tvecX = px - v0[0], tvecY = py - v0[1], tvecZ = pz - v0[2];

        // u is the first barycentric coordinate. A value outside 0..1 means the ray's (x, y)
        // misses the triangle.
        float u = invDet * (tvecX * pvecX + tvecY * pvecY);
        if (u < 0f || u > 1f) return false;

        // qvec = cross(tvec, e1)
        float qvecX = tvecY * e1z - tvecZ * e1y;
        float qvecY = tvecZ * e1x - tvecX * e1z;
        float qvecZ = tvecX * e1y - tvecY * e1x;

        // Because the ray direction is +Z, the dot product with qvec reduces to its z component.
        float v = invDet * qvecZ;  // dot(rayDir=(0,0,1), qvec) = qvecZ
        if (v < 0f || u + v > 1f) return false;

        // t is the hit distance along +Z. Requiring t above a small epsilon counts only hits
        // strictly above the probe.
        float t = invDet * (e2x * qvecX + e2y * qvecY + e2z * qvecZ);
        return t > 1e-5f;
    }

    // ── Multi-direction precompute ───────────────────────────────────────────
    /// <summary>Precomputes colors for ALL selected wind directions at once.
    /// Call ONCE when probe set changes; subsequent direction switches do O(n) byte lookup.
    /// Global min/max across all directions keeps color meaning consistent on rotation.
    /// Building-masked probes get gray (128,128,128) regardless.</summary>
    public static PrecomputedWindCache PrecomputeAllDirections(
        float[][][] utrans,
        int[] cellIds,
        float minVal = 0f, float maxVal = 0f,
        bool[]? buildingMask = null)
    {
        // utrans[d][cid] is the velocity vector of cell cid for direction d. cellIds gives one
        // cell per probe.
        int nDirs = utrans.Length;
        int nProbes = cellIds.Length;

        // Step 1: compute per-probe magnitudes for all dirs
        var allMags = new float[nDirs][];
        // Rows are allocated before the parallel loop, so each task writes only its own row.
        for (int d = 0; d < nDirs; d++) allMags[d] = new float[nProbes];

        Parallel.For(0, nDirs, d =>
        {
            var dirData = utrans[d];
            var mags = allMags[d];
            for (int i = 0; i < nProbes; i++)
            {
                int cid = cellIds[i];
                // An invalid cell id leaves that probe's magnitude at 0.
                if (cid < 0 || cid >= dirData.Length) continue;
                float x = dirData[cid][0], y = dirData[cid][1], z = dirData[cid][2];
                mags[i] = MathF.Sqrt(x * x + y * y + z * z);
            }
        });

        // Step 2: find global range if auto-scaled
        if (maxVal <= minVal)
        {
            // Auto-scaling forces the range to 0 and the largest magnitude across all directions.
            // Building-masked probes still count here, because they are zeroed only in step 3.
            float gmax = 0f;
            for (int d = 0; d < nDirs; d++)
            {
                var mags = allMags[d];
                for (int i = 0; i < nProbes; i++)
                    if (mags[i] > gmax) gmax = mags[i];
            }
            minVal = 0f;
            // An all-zero field falls back to a maximum of 1, so range is never 0 in the division
            // below.
            maxVal = gmax > 0f ? gmax : 1f;
        }

        // Step 3: precompute byte colors for each direction
        var allColors = new byte[nDirs][];
        float range = maxVal - minVal;
        Parallel.For(0, nDirs, d =>
        {
            var mags = allMags[d];
            var colors = new byte[nProbes * 3];
            for (int i = 0; i < nProbes; i++)
            {
                // buildingMask is indexed by probe and needs at least nProbes entries.
                if (buildingMask != null && buildingMask[i])
                {
                    colors[i * 3] = 128; colors[i * 3 + 1] = 128; colors[i * 3 + 2] = 128;
                    // This writes into allMags, so the cache also stores 0 for masked probes, not
                    // only grey.
                    mags[i] = 0f; // zero out magnitude for ray generation
                    continue;
                }
                // Example: with min 0, max 8 and magnitude 3, t is 0.375. Out-of-range values
                // clamp to the first or last ramp stop.
                float t = System.Math.Clamp((mags[i] - minVal) / range, 0f, 1f);
                var c = InterpolateRamp(WindRamp, t);
                colors[i * 3] = c.R; colors[i * 3 + 1] = c.G; colors[i * 3 + 2] = c.B;
            }
            allColors[d] = colors;
        });

        return new PrecomputedWindCache
        {
            AllMagnitudes = allMags,
            AllColors = allColors,
            GlobalMin = minVal,
            GlobalMax = maxVal,
            NDirections = nDirs,
            NProbes = nProbes,
        };
    }

    // ── Wind-comfort categorisation ──────────────────────────────────────────
    /// <summary>Per-probe comfort category, interpolated between the two nearest CFD directions.
    /// Speed scaling: speed * (hourly wind / reference speed). Returns int index into ComfortColors.</summary>
    public static int[] ComputeComfort(
        float[][][] utrans,
        int[] cellIds,
        double[] cfdAngles,
        (double direction, double speed)[] epwHours,
        string method = "lawson2001",
        string season = "yearly",
        string timeOfDay = "daily",
        double referenceSpeed = 5.0)
    {
        // An unrecognised method name falls back to Lawson 2001, and the season and time-of-day
        // filter comes from GetHourMask.
        var thresholds = GetMethod(method);
        var hourMask = GetHourMask(season, timeOfDay);
        var nProbes = cellIds.Length;
        var nDirs = cfdAngles.Length;
        // Only the count of cfdAngles is used. Direction i of utrans is treated as i × sweep
        // degrees, so 8 directions give 45° sectors.
        var sweep = nDirs > 0 ? 360.0 / nDirs : 360.0;
        var nThresholds = thresholds.Length;

        // Pre-compute per-hour sector/sector1/alpha/speed for active hours
        var activeHourIdx = new List<int>();
        // Hours past the end of the weather list or past 8760 are ignored.
        for (int h = 0; h < Math.Min(epwHours.Length, hourMask.Length); h++)
            if (hourMask[h]) activeHourIdx.Add(h);
        var nActive = activeHourIdx.Count;
        // With no selected hours, every probe gets category 0.
        if (nActive == 0) return new int[nProbes];

        var sectors = new int[nActive];
        var alphas = new float[nActive];
        var sector1s = new int[nActive];
        var speeds = new float[nActive];
        for (int i = 0; i < nActive; i++)
        {
            int h = activeHourIdx[i];
            double dir = epwHours[h].direction;
            double spd = epwHours[h].speed;
            // Example with 8 directions: 100° gives sectorRaw 2.22, so it blends sector 2 and
            // sector 3 with alpha 0.22. 350° blends sector 7 and sector 0, and 360° wraps to
            // sector 0.
            double sectorRaw = dir / sweep;
            sectors[i] = (int)sectorRaw % nDirs;
            sector1s[i] = (sectors[i] + 1) % nDirs;
            alphas[i] = (float)(sectorRaw - Math.Floor(sectorRaw));
            speeds[i] = (float)spd;
        }

        var categories = new int[nProbes];
        float refSpeedF = (float)referenceSpeed;
        // Each probe keeps its own pass counters, so probes run in parallel without sharing
        // writes.
        Parallel.For(0, nProbes, probeIdx =>
        {
            int cid = cellIds[probeIdx];
            var passCount = new int[nThresholds];  // hours passing threshold i

            for (int i = 0; i < nActive; i++)
            {
                float spdHour = speeds[i];
                // Calm hours count as passing every threshold.
                if (spdHour <= 0f)
                {
                    for (int t = 0; t < nThresholds; t++) passCount[t]++;
                    continue;
                }

                int sector = sectors[i];
                int sector1 = sector1s[i];
                float alpha = alphas[i];

                float vx = 0f, vy = 0f, vz = 0f;
                // A probe whose cell id is invalid keeps a zero velocity, so every windy hour also
                // passes for it.
                if (cid >= 0 && sector < utrans.Length && cid < utrans[sector].Length)
                {
                    var d0 = utrans[sector][cid];
                    float x0 = d0[0], y0 = d0[1], z0 = d0[2];
                    // The velocity is blended linearly between the two neighbouring CFD
                    // directions. If the second direction lacks the cell, the first is used alone.
                    if (sector1 < utrans.Length && cid < utrans[sector1].Length)
                    {
                        var d1 = utrans[sector1][cid];
                        vx = x0 + alpha * (d1[0] - x0);
                        vy = y0 + alpha * (d1[1] - y0);
                        vz = z0 + alpha * (d1[2] - z0);
                    }
                    else { vx = x0; vy = y0; vz = z0; }
                }
                float mag = MathF.Sqrt(vx * vx + vy * vy + vz * vz);
                // The CFD speed is scaled by hourly speed over reference speed. For example, 6 m/s
                // × 2.5 / 5 gives 3 m/s, which passes all four Lawson 2001 limits.
                double adjustedSpeed = mag * (spdHour / refSpeedF);

                for (int t = 0; t < nThresholds; t++)
                    if (adjustedSpeed <= thresholds[t].maxMs)
                        passCount[t]++;
            }

            // found starts past the last threshold and becomes the first index whose pass fraction
            // reaches pct. For example, 96% of hours at or below 4 m/s gives 0.96 ≥ 0.95, so the
            // category is 0.
            int found = nThresholds;
            for (int t = 0; t < nThresholds; t++)
            {
                if ((double)passCount[t] / nActive >= thresholds[t].pct)
                {
                    found = t;
                    break;
                }
            }
            // The index is clamped so that tables with more than four entries still map onto the
            // five colours.
            categories[probeIdx] = Math.Min(found, ComfortColors.Length - 1);
        });
        return categories;
    }

    // ── Heatmap (wind-speed surface) ─────────────────────────────────────────
    /// <summary>Per-probe wind speed magnitude for a chosen CFD direction, plus a
    /// matching per-probe <see cref="Color"/> from the 10-stop WindRamp. Auto-scales
    /// to 0..maxMagnitude when <paramref name="maxVal"/> &lt;= <paramref name="minVal"/>.</summary>
    public static (float[] magnitude, Color[] colors) ComputeHeatmap(
        float[][][] utrans,
        int[] cellIds,
        int directionIndex,
        float minVal = 0f,
        float maxVal = 0f)
    {
        // directionIndex must index utrans. Probes with invalid cells keep magnitude 0 and so take
        // the lowest colour when auto-scaled.
        var n = cellIds.Length;
        var mags = new float[n];
        var dirData = utrans[directionIndex];
        Parallel.For(0, n, i =>
        {
            int cid = cellIds[i];
            if (cid < 0 || cid >= dirData.Length) return;
            float x = dirData[cid][0], y = dirData[cid][1], z = dirData[cid][2];
            mags[i] = MathF.Sqrt(x * x + y * y + z * z);
        });

        if (maxVal <= minVal)
        {
            minVal = 0f;
            // With no probes the maximum is 1, and an all-zero field is also raised to 1 so the
            // range stays positive.
            maxVal = mags.Length > 0 ? mags.Max() : 1f;
            if (maxVal <= 0f) maxVal = 1f;
        }

        var colors = new Color[n];
        var range = maxVal - minVal;
        Parallel.For(0, n, i =>
        {
            float t = System.Math.Clamp((mags[i] - minVal) / range, 0f, 1f);
            colors[i] = InterpolateRamp(WindRamp, t);
        });
        return (mags, colors);
    }

    /// <summary>
    /// Linear blend between adjacent ramp stops for t in 0..1. Clamping idx to Length − 2 makes t =
    /// 1 give scaled 9, idx 8 and frac 1, which is exactly the last stop. The ramp needs at least
    /// two stops, and channel values are truncated toward zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Color InterpolateRamp(Color[] ramp, float t)
    {
        // Manual lerp — avoids Gradient struct allocation per probe.
        float scaled = t * (ramp.Length - 1);
        int idx = System.Math.Clamp((int)scaled, 0, ramp.Length - 2);
        int next = idx + 1;
        float frac = scaled - idx;

        int r = (int)(ramp[idx].R + frac * (ramp[next].R - ramp[idx].R));
        int g = (int)(ramp[idx].G + frac * (ramp[next].G - ramp[idx].G));
        int b = (int)(ramp[idx].B + frac * (ramp[next].B - ramp[idx].B));
        return System.Drawing.Color.FromArgb(
            System.Math.Clamp(r, 0, 255),
            System.Math.Clamp(g, 0, 255),
            System.Math.Clamp(b, 0, 255));
    }

    /// <summary>Maps a value in [minVal, maxVal] onto the 10-stop WindRamp.</summary>
    public static System.Drawing.Color ValueToWindColor(float value, float minVal, float maxVal)
    {
        // A range of zero or less maps every value to the first ramp stop.
        var range = maxVal - minVal;
        var t = range > 0f ? System.Math.Clamp((value - minVal) / range, 0f, 1f) : 0f;
        return InterpolateRamp(WindRamp, t);
    }

    // ── Streamlines ──────────────────────────────────────────────────────────
    /// <summary>Trace a particle through the CFD velocity field from each seed point.</summary>
    public static List<(float[][] points, float[] speeds)> TraceStreamlines(
        float[][] cellCenters,
        float[][] seedPoints,
        float[][] velocities,
        int maxSteps = 200,
        float stepSize = 0.5f)
    {
        // velocities is indexed the same way as cellCenters: one vector per cell.
        var tree = new KdTree3(cellCenters);
        var results = new (float[][] points, float[] speeds)[seedPoints.Length];

        // Each seed traces its own path, so results are filled slot by slot in parallel.
        Parallel.For(0, seedPoints.Length, si =>
        {
            var path = new List<float[]>();
            var spd = new List<float>();
            float px = seedPoints[si][0], py = seedPoints[si][1], pz = seedPoints[si][2];
            path.Add(new[] { px, py, pz });

            // Explicit fixed-length stepping: each step moves stepSize along the unit velocity of
            // the nearest cell. The trace stops after maxSteps, at a near-zero velocity, or at an
            // id outside velocities.
            for (int step = 0; step < maxSteps; step++)
            {
                int cid = tree.NearestNeighbor(px, py, pz);
                if (cid < 0 || cid >= velocities.Length) break;
                float vx = velocities[cid][0], vy = velocities[cid][1], vz = velocities[cid][2];
                float mag = MathF.Sqrt(vx * vx + vy * vy + vz * vz);
                if (mag < 1e-6f) break;

                spd.Add(mag);
                px += (vx / mag) * stepSize;
                py += (vy / mag) * stepSize;
                pz += (vz / mag) * stepSize;
                path.Add(new[] { px, py, pz });
            }
            // There is one more point than there are speeds, because the seed point has no speed
            // entry.
            results[si] = (path.ToArray(), spd.ToArray());
        });
        return results.ToList();
    }

    // ── Outdoor arrows ───────────────────────────────────────────────────────
    /// <summary>Build outdoor wind arrows at a configurable stride. Each arrow: (startPt, tipPt), with a matching color.</summary>
    public static (List<(float[] start, float[] tip)> arrows, List<System.Drawing.Color> colors) BuildArrows(
        float[][] probePoints,
        float[][][] utrans,
        int[] cellIds,
        int directionIndex,
        int stride = 10,
        float scaleFactor = 1f,
        float minVal = 0f,
        float maxVal = 0f,
        bool[]? buildingMask = null)
    {
        // directionIndex must index utrans. buildingMask, when given, is read at the same probe
        // indices as cellIds.
        var dirData = utrans[directionIndex];
        var arrows = new List<(float[] start, float[] tip)>();
        var colors = new List<System.Drawing.Color>();

        if (maxVal <= minVal)
        {
            float gmax = 0f;
            // Auto-scaling samples only every stride-th probe, the same ones that get arrows, and
            // does not skip building-masked probes.
            for (int i = 0; i < cellIds.Length; i += stride)
            {
                int cid = cellIds[i];
                if (cid < 0 || cid >= dirData.Length) continue;
                float x = dirData[cid][0], y = dirData[cid][1], z = dirData[cid][2];
                float m = MathF.Sqrt(x * x + y * y + z * z);
                if (m > gmax) gmax = m;
            }
            minVal = 0f;
            maxVal = gmax > 0f ? gmax : 1f;
        }

        for (int i = 0; i < probePoints.Length; i += stride)
        {
            if (buildingMask != null && buildingMask[i]) continue;
            int cid = cellIds[i];
            if (cid < 0 || cid >= dirData.Length) continue;
            float vx = dirData[cid][0], vy = dirData[cid][1], vz = dirData[cid][2];
            float mag = MathF.Sqrt(vx * vx + vy * vy + vz * vz);
            // Near-zero vectors are skipped, which also avoids dividing by zero below.
            if (mag < 1e-6f) continue;

            // The arrow length is magnitude × scaleFactor, so the tip is the probe plus velocity ×
            // scaleFactor. Example: v = (3, 4, 0) with scale 0.5 gives tip = pt + (1.5, 2, 0).
            float scaled = mag * scaleFactor;
            float[] pt = probePoints[i];
            var tip = new float[] { pt[0] + vx / mag * scaled, pt[1] + vy / mag * scaled, pt[2] + vz / mag * scaled };
            // start is the probe's own array, not a copy, so later changes to probePoints show up
            // in the arrow.
            arrows.Add((pt, tip));
            colors.Add(ValueToWindColor(mag, minVal, maxVal));
        }
        return (arrows, colors);
    }

    // ── KD-tree ──────────────────────────────────────────────────────────────
    private sealed class KdTree3
    {
        /// <summary>
        /// Implicit tree: the node for index range [lo, hi) is stored at (lo + hi) / 2. Its left
        /// subtree is [lo, mid) and its right subtree is [mid + 1, hi), so no child links are
        /// needed.
        /// </summary>
        private readonly int[] _indices;
        private readonly float[] _splitVals;  // split-axis value (coord[axis]) of each node
        private readonly byte[] _splitAxes;
        private readonly float[][] _points;
        private readonly int _size;

        /// <summary>
        /// Keeps a reference to the caller's point array, so the points must not change while the
        /// tree is in use.
        /// </summary>
        public KdTree3(float[][] points)
        {
            _points = points;
            _size = points.Length;
            // An empty tree allocates nothing, and NearestNeighbor then returns 0.
            if (_size == 0)
            {
                _indices = Array.Empty<int>();
                _splitVals = Array.Empty<float>();
                _splitAxes = Array.Empty<byte>();
                return;
            }
            var sz = _size;
            _indices = new int[sz];
            _splitVals = new float[sz];
            _splitAxes = new byte[sz];
            // A working permutation of point ids that BuildRecursive partitions in place.
            var indices = new int[_size];
            for (int i = 0; i < _size; i++) indices[i] = i;
            BuildRecursive(indices, 0, _size, 0);
        }

        /// <summary>
        /// The split axis cycles x, y, z by depth. After NthElement, every point left of mid has a
        /// coordinate at or below the median's on that axis, and every point right of it is at or
        /// above. Example: 5 points put the root at 2, the left child at 1 and the right child at
        /// 4.
        /// </summary>
        private void BuildRecursive(int[] indices, int lo, int hi, int depth)
        {
            if (lo >= hi) return;
            int axis = depth % 3;
            int mid = (lo + hi) / 2;
            NthElement(indices, lo, hi, mid, axis);
            int nodeIdx = mid;
            _indices[nodeIdx] = indices[mid];
            _splitAxes[nodeIdx] = (byte)axis;
            _splitVals[nodeIdx] = _points[indices[mid]][axis];
            BuildRecursive(indices, lo, mid, depth + 1);
            BuildRecursive(indices, mid + 1, hi, depth + 1);
        }

        /// <summary>
        /// Quickselect over [lo, hi) with the middle element as pivot. After it runs, arr[nth]
        /// holds the value that sorting would put there, with smaller-or-equal values before it and
        /// larger-or-equal values after.
        /// </summary>
        private void NthElement(int[] arr, int lo, int hi, int nth, int axis)
        {
            while (lo < hi - 1)
            {
                // The pivot is parked at hi − 1 while elements below it are gathered at the front.
                // It is then swapped back into storeIdx, its final position.
                int pivot = lo + ((hi - lo) >> 1);
                float pivotVal = _points[arr[pivot]][axis];
                (arr[pivot], arr[hi - 1]) = (arr[hi - 1], arr[pivot]);
                int storeIdx = lo;
                for (int i = lo; i < hi - 1; i++)
                {
                    if (_points[arr[i]][axis] < pivotVal)
                    {
                        (arr[i], arr[storeIdx]) = (arr[storeIdx], arr[i]);
                        storeIdx++;
                    }
                }
                (arr[storeIdx], arr[hi - 1]) = (arr[hi - 1], arr[storeIdx]);
                // Only the side that contains nth is narrowed further, so no full sort is needed.
                if (storeIdx == nth) return;
                if (nth < storeIdx) hi = storeIdx;
                else lo = storeIdx + 1;
            }
        }

        public int NearestNeighbor(float qx, float qy, float qz)
        {
            // An empty tree returns 0, which is not a real cell, and callers bounds-check it.
            if (_size == 0) return 0;
            float bestDist = float.MaxValue;
            int bestIdx = 0;
            NnSearch(0, _size, qx, qy, qz, 0, ref bestDist, ref bestIdx);
            return bestIdx;
        }

        /// <summary>
        /// Uses the same lo, hi, mid and depth % 3 arithmetic as BuildRecursive, so it walks the
        /// exact nodes that were built. Distances are squared throughout.
        /// </summary>
        private void NnSearch(int lo, int hi, float qx, float qy, float qz, int depth, ref float bestDist, ref int bestIdx)
        {
            if (lo >= hi) return;
            int mid = (lo + hi) / 2;
            int ptIdx = _indices[mid];
            var pt = _points[ptIdx];

            float dx = pt[0] - qx, dy = pt[1] - qy, dz = pt[2] - qz;
            float d = dx * dx + dy * dy + dz * dz;
            if (d < bestDist) { bestDist = d; bestIdx = ptIdx; }

            int axis = depth % 3;
            float diff;
            switch (axis) { case 0: diff = qx - pt[0]; break; case 1: diff = qy - pt[1]; break; default: diff = qz - pt[2]; break; }
            float diffSq = diff * diff;

            int nearLo, nearHi, farLo, farHi;
            // A query on or below the split value searches the lower range first.
            if (diff <= 0f) { nearLo = lo; nearHi = mid; farLo = mid + 1; farHi = hi; }
            else { nearLo = mid + 1; nearHi = hi; farLo = lo; farHi = mid; }

            NnSearch(nearLo, nearHi, qx, qy, qz, depth + 1, ref bestDist, ref bestIdx);
            // The far side is searched only if the splitting plane is closer than the best squared
            // distance found so far.
            if (diffSq < bestDist)
                NnSearch(farLo, farHi, qx, qy, qz, depth + 1, ref bestDist, ref bestIdx);
        }
    }
}
