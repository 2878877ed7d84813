using System;
using System.Collections.Generic;
using static Normero.Core.Domain.Climate.EPWReader;

namespace Normero.Features.SunStudy.Core
{
    /// <summary>
    /// Annual hourly illuminance engine.
    ///
    /// Evaluates illuminance at every grid point × every hour of a year
    /// (8760 h) by combining:
    ///     - a precomputed <see cref="SkyDomeVisibility"/> (SD per hemisphere
    ///       sample excluding blocker geometry),
    ///     - per-hour sun position (SP) computed by the caller, and
    ///     - a sky source (synthetic <see cref="DiffuseSkyModel"/>
    ///       fallback, or <see cref="EPWReader"/> driven rows).
    ///
    /// Domain stays pure: callers do all I/O (EPW file discovery, OptiX
    /// availability checks, UI). The only SDK dependencies are
    /// <c>Rhino.Geometry</c> value types (already used for
    /// ray directions and grid points).
    /// </summary>
    public static class HourlyIlluminance
    {
        /// <summary>Hours in a normal (non-leap) year.</summary>
        public const int HoursPerYear = 8760;

        /// <summary>
        /// Result of annual evaluation.
        /// </summary>
        public struct HourlyIlluminanceResult
        {
            /// <summary>
            /// Illuminance matrix as <c>float[pointCount, HoursPerYear]</c>.
            /// Only daylight hours have non-zero entries; night hours are 0.
            /// </summary>
            public float[,] PerPointPerHour;

            /// <summary>Number of daylight hours actually evaluated (i.e. expected ≈ 4380 ± seasonal).</summary>
            public int DaylightHourCount;

            /// <summary>Sky source: <see cref="SkySource.Synthetic"/> or <see cref="SkySource.EPW"/>.</summary>
            public SkySource SkySource;

            /// <summary>UTC start of the year that was evaluated (Jan 1 00:00, no DST).</summary>
            public DateTime ReferenceYearStart;
        }

        /// <summary>Origin of the per-hour diffuse-sky input.</summary>
        public enum SkySource
        {
            Synthetic,
            EPW
        }

        // ---------------------------------------------------------------
        //  Entry points
        // ---------------------------------------------------------------

        /// <summary>
        /// Compute an 8760-hour illuminance matrix for every grid point in
        /// <paramref name="grid"/>. <paramref name="dome"/> must already be
        /// precomputed (<see cref="SkyDomeVisibility.Precompute"/> called
        /// by the caller with NVIDIA OptiX + ray-cast against the target
        /// surface). If <paramref name="epw"/> is non-null, its hourly
        /// records drive diffuse irradiance + direct-normal beam per hour;
        /// otherwise the caller-selected <paramref name="fallbackSkyType"/>
        /// is applied uniformly.
        ///
        /// Indexing convention: for each hour, we compute the SP with
        /// <see cref="SolarCalculator.Calculate"/>, then delegate to
        /// <see cref="DaylightIlluminance.ComputeIlluminance(SkyDomeVisibility, IReadOnlyList{GridPoint}, SunPosition, DiffuseSkyModel.SkyType, int, double)"/>,
        /// giving the NO_EPW synthetic path for free. The EPW drive path
        /// reuses <see cref="DiffuseIrradiance.ComputeDiffuseIrradiance"/>
        /// with a custom per-hour open-horizontal reference derived from
        /// the same dome data rather than the CIE clear full-dome integral.
        /// </summary>
        public static HourlyIlluminanceResult ComputeAnnual(
            SkyDomeVisibility dome,
            List<Normero.Core.Geometry.GridGenerator.GridPoint> grid,
            double latitude,
            double longitude,
            double timezoneOffset,
            int year,
            EPWWeatherData epw = null,
            DiffuseSkyModel.SkyType fallbackSkyType = DiffuseSkyModel.SkyType.CIEClear,
            IProgress<double> progress = null,
            System.Threading.CancellationToken ct = default)
        {
            // Both the dome and the grid are required; passing null fails here before any work is
            // done.
            if (dome == null) throw new ArgumentNullException(nameof(dome));
            if (grid == null) throw new ArgumentNullException(nameof(grid));
            // An unprecomputed dome would make every visibility read as 0, so every point would
            // come out fully occluded.
            if (!dome.IsPrecomputed) {
                throw new InvalidOperationException(
                    "SkyDomeVisibility must be precomputed before calling ComputeAnnual.");
            }
            // Dome rows and grid entries are matched by index, so a count mismatch would pair
            // points with another point's visibility.
            if (dome.PointCount != grid.Count) {
                throw new ArgumentException(
                    $"Dome point count ({dome.PointCount}) must match grid count ({grid.Count}).",
                    nameof(grid));
            }

            int pointCount = grid.Count;
            var results = new float[pointCount, HoursPerYear];
            // EPW mode is chosen only when there is at least one hourly row; an empty or null row
            // list falls back to the synthetic sky.
            SkySource skySource = epw != null && epw.HourlyData != null && epw.HourlyData.Count > 0
                ? SkySource.EPW
                : SkySource.Synthetic;

            // Build a hour-of-year index from the EPW for O(1) per-step lookup.
            // EPW rows are expected in chronological order, but we build a
            // dictionary keyed on month*100000 + day*100 + hour instead of
            // relying on the iteration order being exactly 8760.
            Dictionary<int, EPWHourlyRecord> epwByHour = null;
            if (skySource == SkySource.EPW) {
                // Sized for a full year so that filling a typical 8760-row file does not trigger a
                // rehash.
                epwByHour = new Dictionary<int, EPWHourlyRecord>(HoursPerYear);
                foreach (var rec in epw!.HourlyData) {
                    DateTime dt = rec.Timestamp;
                    // Key spacing: month 3, day 14, hour 9 gives 300000 + 1400 + 9 = 301409, so no
                    // two valid (month, day, hour) triples collide.
                    int key = HourOfYearKey(dt.Month, dt.Day, dt.Hour);
                    // Keep the first occurrence if duplicates show up (leap-day variants
                    // show up occasionally on older-format EPWs).
                    if (!epwByHour.ContainsKey(key)) {
                        epwByHour[key] = rec;
                    }
                }
            }

            // The year is always evaluated as 8760 hours from Jan 1 UTC, so in a leap year the
            // last day (Dec 31) is not reached.
            DateTime yearStart = new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            int daylightHours = 0;

            for (int hour = 0; hour < HoursPerYear; hour++) {
                // On cancel the loop stops early and returns a partial matrix, with the remaining
                // hours left at 0 and the daylight count covering only the hours that were
                // reached.
                if (ct.IsCancellationRequested) break;

                // Hour-of-year convention: index 0 = Jan 1 00:00 UTC; localClock
                // is the matching local time (the calculator subtracts the
                // timezone offset again to get back to UTC).
                DateTime localClock = yearStart.AddHours(hour + timezoneOffset);
                SunPosition sun = SolarCalculator.Calculate(
                    localClock, latitude, longitude, timezoneOffset);

                // Night hours are not counted in DaylightHourCount, which becomes the denominator
                // for FractionOfDaylightHoursAbove.
                if (sun == null || !sun.IsDaytime) {
                    // Night / twilight: all points 0 for that hour. Zeroed
                    // array cell is the default so nothing to do.
                    if (progress != null) progress.Report((hour + 1.0) / HoursPerYear);
                    continue;
                }
                daylightHours++;

                float[] perPoint;
                // The EPW lookup uses the local clock, the same time base as EPW rows; an hour
                // missing from the file falls back to the synthetic sky for that hour only.
                if (skySource == SkySource.EPW &&
                    epwByHour != null &&
                    epwByHour.TryGetValue(HourOfYearKey(
                        localClock.Month, localClock.Day, localClock.Hour),
                        out var rec)) {
                    perPoint = ComputeEpwHour(dome, grid, sun, rec, fallbackSkyType);
                } else {
                    perPoint = DaylightIlluminance.ComputeIlluminance(
                        dome, grid, sun, fallbackSkyType,
                        dayOfYear: localClock.DayOfYear);
                }

                // A shorter per-point row, such as an empty array from ComputeEpwHour, leaves the
                // remaining points at 0 rather than throwing.
                int rowLen = Math.Min(perPoint.Length, pointCount);
                for (int pt = 0; pt < rowLen; pt++) {
                    results[pt, hour] = perPoint[pt];
                }
                if (progress != null) progress.Report((hour + 1.0) / HoursPerYear);
            }

            return new HourlyIlluminanceResult {
                PerPointPerHour = results,
                DaylightHourCount = daylightHours,
                SkySource = skySource,
                ReferenceYearStart = yearStart
            };
        }

        /// <summary>
        /// Per-hour illuminance compute path when EPW drives the diffuse sky.
        /// Reuses <see cref="DiffuseIrradiance.ComputeDiffuseIrradiance"/> for
        /// the per-point diffuse irradiance (W/m²), then applies
        /// sky-type-dependent efficacy (<see cref="LuminousEfficacy.DiffuseSkyEfficacy"/>)
        /// and an open-horizontal reference scalar so EPW DHI_Wm²=X produces
        /// illuminance ≈ X * efficacy where the open-horizontal integral
        /// denominator equals the dome-summed luminance.
        ///
        /// Direct beam (CIE clear sky only): if DNI_Wm² &gt; 0, adds an
        /// unshaded-where-visible direct illuminance term using
        /// <see cref="LuminousEfficacy.DirectBeamEfficacy"/>
        /// and the sun direction, silently zero when the grid point can't see
        /// the sun (dome self-shielding is captured via visibility sampling).
        /// </summary>
        internal static float[] ComputeEpwHour(
            SkyDomeVisibility dome,
            List<Normero.Core.Geometry.GridGenerator.GridPoint> grid,
            SunPosition sun,
            EPWHourlyRecord rec,
            DiffuseSkyModel.SkyType skyType)
        {
            int pointCount = grid.Count;
            // An empty grid returns an empty row, which the caller's Math.Min turns into a no-op
            // write.
            if (pointCount == 0) return Array.Empty<float>();

            // Per-hour diffuse split: borrow DiffuseIrradiance's angular
            // integration (area-weighted sum of L(θs,d) cosine with SD),
            // then scale by an EPW-driven efficacy against the
            // open-horizontal reference.
            float[] diffuseWm2 = DiffuseIrradiance.ComputeDiffuseIrradiance(
                dome, grid, sun, skyType);
            if (diffuseWm2.Length == 0) return Array.Empty<float>();

            // Open-horizontal reference: the same angular integral evaluated
            // with visibility 1 for every upper-hemisphere sample,
            //   ref = sum_s(lum(s,d) * cos_s * wedge_weight_s)
            // where wedge_weight_s = 2π/N.
            double openHorizReference = ComputeOpenHorizontalReferenceRelDiffuse(
                dome, sun, skyType);
            // Flooring the reference at 1e-9 keeps the division finite when no sample lies above
            // the horizon or the sky luminance is 0.
            if (openHorizReference <= 1e-9) openHorizReference = 1e-9;

            // Efficacy for diffuse, route into illuminance by scalar adjustment.
            double diffuseEff = LuminousEfficacy.DiffuseSkyEfficacy(skyType);
            // Negative DHI values are treated as 0, so a row with a negative DHI contributes no
            // diffuse light.
            double epwDhiWm2 = Math.Max(0.0, rec.DiffuseHorizontalIrradiance);

            // Scale to lux: divide the per-point diffuse irradiance by the
            // open-horizontal reference to get a dimensionless ratio, then
            // multiply by the irradiance on an open-horizontal surface
            // (EPW DHI), then apply efficacy.
            //
            //   ratio_pt     = DiffWm2_pt * 1 / open_ref            (dimensionless)
            //   illum_diff_pt = EPW_DHI * diffuseEff * ratio_pt     (lux)
            float[] result = new float[pointCount];
            for (int pt = 0; pt < pointCount; pt++) {
                // Worked example: a point that sees half of the open-horizontal integral gives
                // ratio 0.5; with DHI 200 W/m² and a clear-sky efficacy of 150 lm/W, the diffuse
                // part is 200 × 150 × 0.5 = 15000 lux.
                double ratio = diffuseWm2[pt] / openHorizReference;
                double illumDiffuse = epwDhiWm2 * diffuseEff * ratio;
                if (illumDiffuse < 0) illumDiffuse = 0;
                result[pt] = (float)illumDiffuse;
            }

            // Direct contribution. Only applies under CIE clear (which is
            // what the NO_EPW fallback will always pair with fine).
            if (skyType == DiffuseSkyModel.SkyType.CIEClear && sun.IsDaytime) {
                double epwDni = Math.Max(0.0, rec.DirectNormalIrradiance);
                if (epwDni > 0) {
                    double directEff = LuminousEfficacy.DirectBeamEfficacy(sun.Elevation);
                    double directLum = LuminousEfficacy.IrradianceToIlluminance(epwDni, directEff);
                    // Visibility of sun from each point: take the sample
                    // with the highest dot product to the sun direction.
                    var sunDir = sun.Direction;
                    // Every point uses the same nearest dome sample to judge sun visibility, so
                    // the sun's visibility is only as fine as the sample spacing.
                    int topSample = dome.SampleCount;
                    int bestIdx = -1;
                    double bestDot = -1;
                    for (int s = 0; s < topSample; s++) {
                        var sd = dome.GetSampleDirection(s);
                        double d = sd.X * sunDir.X + sd.Y * sunDir.Y + sd.Z * sunDir.Z;
                        if (d > bestDot) { bestDot = d; bestIdx = s; }
                    }
                    for (int pt = 0; pt < pointCount; pt++) {
                        // A point counts as shaded only when its nearest sample is fully blocked;
                        // any visibility above 0 lets the full beam through.
                        if (bestIdx >= 0 && dome.GetVisibility(pt, bestIdx) <= 0f) continue;
                        var n = grid[pt].Normal;
                        double cos = n.X * sunDir.X + n.Y * sunDir.Y + n.Z * sunDir.Z;
                        // Surfaces facing away from the sun get no beam even when the sample is
                        // visible.
                        if (cos <= 0) continue;
                        double illumDirect = directLum * cos;
                        if (illumDirect > 0) result[pt] += (float)illumDirect;
                    }
                }
            }

            // Clamp
            for (int pt = 0; pt < pointCount; pt++) {
                if (result[pt] < 0) result[pt] = 0;
            }

            return result;
        }

        /// <summary>
        /// Reference denominator for EPW DHI scaling: the area-weighted
        /// angular integral of diffuse irradiance over an open-horizontal
        /// surface. Equivalent to <see cref="DiffuseIrradiance"/> integrand
        /// evaluated on a grid point with visibility 1.0 for all samples.
        /// Returns 0 when the dome has no samples.
        /// </summary>
        private static double ComputeOpenHorizontalReferenceRelDiffuse(
            SkyDomeVisibility dome,
            SunPosition sun,
            DiffuseSkyModel.SkyType skyType)
        {
            int sampleCount = dome.SampleCount;
            if (sampleCount == 0) return 0;

            // Each sample gets an equal share of the 2π hemisphere solid angle, so 64 samples
            // weigh about 0.098 sr each.
            double wedgeWeight = (2.0 * Math.PI) / sampleCount;
            double sum = 0.0;
            for (int s = 0; s < sampleCount; s++) {
                var dir = dome.GetSampleDirection(s);
                // The reference is a surface facing straight up, so the cosine term is just the z
                // component of the sample direction.
                double cos = dir.Z; // horizontal reference => cos(z) = nz
                if (cos <= 0) continue;
                // Visibility = 1 on the open-horizontal reference regardless
                // of actual vis — vis is only accounted for in the numerator.
                double lum = DiffuseSkyModel.Luminance(dir, sun, skyType);
                sum += lum * cos * wedgeWeight;
            }
            return sum;
        }

        /// <summary>Composite key for (month, day, hour) → integer.</summary>
        private static int HourOfYearKey(int month, int day, int hour)
        {
            // Day is spaced by 100 and month by 100000, so neither can spill into the next field
            // while hour < 100 and day < 1000.
            return month * 100000 + day * 100 + hour;
        }

        // ---------------------------------------------------------------
        //  Post-processing
        // ---------------------------------------------------------------

        /// <summary>
        /// Reduce the 8760-wide annual matrix to a single per-point metric:
        /// the number of hours with illuminance ≥ <paramref name="targetLux"/>
        /// divided by the daylight hour count (1 when no daylight hours).
        /// </summary>
        public static float[] FractionOfDaylightHoursAbove(
            in HourlyIlluminanceResult result,
            float targetLux)
        {
            if (result.PerPointPerHour == null) return Array.Empty<float>();
            int points = result.PerPointPerHour.GetLength(0);
            int hours = result.PerPointPerHour.GetLength(1);
            float[] per = new float[points];
            // With no daylight hours the denominator is forced to 1 so the division stays defined;
            // only hours at or above the target are counted.
            int denominator = result.DaylightHourCount > 0
                ? result.DaylightHourCount
                : 1;
            for (int pt = 0; pt < points; pt++) {
                int count = 0;
                for (int h = 0; h < hours; h++) {
                    // When targetLux is 0 or less, night hours (stored as 0) also pass this test,
                    // so the fraction can exceed 1.
                    if (result.PerPointPerHour[pt, h] >= targetLux) count++;
                }
                per[pt] = (float)count / denominator;
            }
            return per;
        }

        /// <summary>
        /// The median of the hours above 0 for each point; a point with no lit hours gets 0. Worked
        /// example: with hours [100, 300, 500, 700] the result is (300 + 500) / 2 = 400.
        /// </summary>
        public static float[] PerPointMedianDaylightLux(in HourlyIlluminanceResult result)
        {
            if (result.PerPointPerHour == null) return Array.Empty<float>();
            int points = result.PerPointPerHour.GetLength(0);
            int hours = result.PerPointPerHour.GetLength(1);
            float[] per = new float[points];
            for (int pt = 0; pt < points; pt++) {
                var line = new List<float>(Math.Max(1, result.DaylightHourCount));
                for (int h = 0; h < hours; h++) {
                    float v = result.PerPointPerHour[pt, h];
                    // Zero hours are left out, so a daylight hour fully shaded to 0 lux is ignored
                    // just like night.
                    if (v > 0) line.Add(v);
                }
                if (line.Count == 0) { per[pt] = 0; continue; }
                line.Sort();
                int mid = line.Count / 2;
                per[pt] = line.Count % 2 == 1
                    ? line[mid]
                    : 0.5f * (line[mid - 1] + line[mid]);
            }
            return per;
        }
    }
}
