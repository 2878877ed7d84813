using Normero.Core.Domain.Climate;
using System.Collections.Generic;
using System;
using System.Linq;

namespace Normero.Features.Wind.Core
{
    /// <summary>
    /// Extracts wind direction rose from EPW weather data.
    /// Produces a frequency-weighted distribution of wind speed bins per compass direction.
    /// </summary>
    public class WindEPWExtractor
    {
        /// <summary>
        /// Number of compass direction sectors (45° each).
        /// </summary>
        public const int NumDirectionSectors = 8;

        /// <summary>
        /// Speed bin edges in m/s:
        /// Bin 0: [0, 2), Bin 1: [2, 4), Bin 2: [4, 6), Bin 3: [6, 8), Bin 4: [8, ∞)
        /// </summary>
        public static readonly float[] SpeedBinEdges = { 0f, 2f, 4f, 6f, 8f, float.MaxValue };

        /// <summary>
        /// Representative speed per bin (midpoint of each bin; 10 m/s for the last bin).
        /// </summary>
        public static readonly float[] SpeedBinReps = { 1f, 3f, 5f, 7f, 10f };

        /// <summary>
        /// Must equal SpeedBinReps.Length and SpeedBinEdges.Length - 1; SpeedToBin and the rose
        /// loops index both arrays by this count.
        /// </summary>
        public const int NumSpeedBins = 5;

        /// <summary>
        /// Minimum wind speed (m/s) for an hour to be counted in the wind rose.
        /// Below this threshold, conditions are too calm for meaningful comfort assessment.
        /// </summary>
        private const float MinSpeedForClassification = 0.5f;

        /// <summary>
        /// Dominant design conditions derived from an EPW wind rose.
        /// </summary>
        public class DominantConditions
        {
            /// <summary>
            /// Compass degrees of the most frequent sector centre, so always a multiple of 45.
            /// </summary>
            public float DirectionDeg { get; set; }
            public float SpeedMps { get; set; }
            /// <summary>
            /// Read from the sorted hourly speeds at index floor(count * 0.75); with 4 hours that
            /// is index 3, the fastest one.
            /// </summary>
            public float SpeedP75Mps { get; set; }  // 75th percentile speed
            public string Location { get; set; } = string.Empty;
        }

        /// <summary>
        /// A single wind rose sector: direction + speed bin + frequency weight.
        /// </summary>
        public class WindRoseSector
        {
            public float DirectionDeg { get; set; }       // Sector centre direction (0, 45, 90, …, 315)
            public int SpeedBinIndex { get; set; }          // Which speed bin
            public float RepSpeedMps { get; set; }           // Representative speed for this bin
            /// <summary>
            /// Weights are counts over qualifying hours, so they sum to 1 only before near-zero
            /// cells are dropped; SelectSignificantSectors renormalises copies, not these.
            /// </summary>
            public float FrequencyWeight { get; set; }       // Normalised frequency (all sectors sum to 1.0)
        }

        /// <summary>
        /// Full wind rose: frequency distribution across directions × speed bins.
        /// </summary>
        public class WindRose
        {
            public string Location { get; set; } = string.Empty;
            public List<WindRoseSector> Sectors { get; set; } = new List<WindRoseSector>();
            public float AnnualMeanSpeedMps { get; set; }
            public int QualifyingHours { get; set; }
        }

        /// <summary>
        /// Extract wind rose from an EPW file.
        /// </summary>
        public static (DominantConditions? Dominant, WindRose Rose) Extract(string epwPath)
        {
            var reader = new EPWReader();
            var data = reader.LoadFile(epwPath);
            return ExtractFromData(data);
        }

        /// <summary>
        /// Extract wind rose from pre-loaded EPW data.
        /// </summary>
        public static (DominantConditions? Dominant, WindRose Rose) ExtractFromData(EPWReader.EPWWeatherData data)
        {
            // No hourly data gives a null dominant result and an empty rose that still carries the
            // location, so callers must handle a null Dominant.
            if (data.HourlyData == null || data.HourlyData.Count == 0)
            {
                return (null, new WindRose { Location = data.Location });
            }

            // Accumulate into 8 directions × 5 speed bins
            var sectorCounts = new float[NumDirectionSectors, NumSpeedBins];
            float totalSpeedSum = 0;
            int qualifyingHours = 0;

            foreach (var hourly in data.HourlyData)
            {
                float windSpeed = (float)hourly.WindSpeed;
                // Calm hours are left out of the counts, the mean and the percentile, so every
                // frequency is a share of the non-calm hours.
                if (windSpeed < MinSpeedForClassification)
                    continue;

                int dirSector = DirectionToSector((float)hourly.WindDirection);
                int speedBin = SpeedToBin(windSpeed);

                sectorCounts[dirSector, speedBin] += 1;
                totalSpeedSum += windSpeed;
                qualifyingHours++;
            }

            // A file with only calm hours also returns a null dominant result, which avoids
            // dividing by zero below.
            if (qualifyingHours == 0)
            {
                return (null, new WindRose { Location = data.Location });
            }

            // Build wind rose sectors
            var rose = new WindRose
            {
                Location = data.Location,
                Sectors = new List<WindRoseSector>(),
                AnnualMeanSpeedMps = totalSpeedSum / qualifyingHours,
                QualifyingHours = qualifyingHours
            };

            for (int d = 0; d < NumDirectionSectors; d++)
            {
                for (int s = 0; s < NumSpeedBins; s++)
                {
                    float freq = sectorCounts[d, s] / qualifyingHours;
                    // Empty direction/bin cells are not emitted, so the rose can hold fewer than
                    // 40 sectors.
                    if (freq < 1e-6f) continue;

                    rose.Sectors.Add(new WindRoseSector
                    {
                        DirectionDeg = d * (360f / NumDirectionSectors),  // 0, 45, 90, …
                        SpeedBinIndex = s,
                        RepSpeedMps = SpeedBinReps[s],
                        FrequencyWeight = freq
                    });
                }
            }

            // Sort by frequency weight (descending) so significant sectors come first
            rose.Sectors.Sort((a, b) => b.FrequencyWeight.CompareTo(a.FrequencyWeight));

            // Extract dominant conditions: highest frequency direction + mean speed at that direction
            var dirTotals = new float[NumDirectionSectors];
            // Recovers the direction index from the centre angle, e.g. 135 / 45 = 3; this works
            // only because DirectionDeg is always an exact multiple of 45.
            foreach (var s in rose.Sectors)
            {
                int di = (int)(s.DirectionDeg / (360f / NumDirectionSectors));
                dirTotals[di] += s.FrequencyWeight;
            }

            // On a tie, IndexOf picks the lowest sector index, so north wins over later sectors.
            int dominantSector = Array.IndexOf(dirTotals, dirTotals.Max());
            float dominantDeg = dominantSector * (360f / NumDirectionSectors);

            // Speed at dominant direction (frequency-weighted mean across bins for that direction)
            float dirSpeedSum = 0, dirFreqSum = 0;
            foreach (var s in rose.Sectors)
            {
                int di = (int)(s.DirectionDeg / (360f / NumDirectionSectors));
                if (di == dominantSector)
                {
                    // The mean uses bin representative speeds rather than raw hourly speeds, e.g.
                    // 60% in bin 1 (3 m/s) and 40% in bin 2 (5 m/s) gives 3.8 m/s.
                    dirSpeedSum += s.RepSpeedMps * s.FrequencyWeight;
                    dirFreqSum += s.FrequencyWeight;
                }
            }

            // Never reaches the fallback in practice, since the dominant sector always has a
            // positive weight.
            float dominantSpeed = dirFreqSum > 0 ? dirSpeedSum / dirFreqSum : rose.AnnualMeanSpeedMps;

            // 75th percentile overall speed
            var allSpeeds = data.HourlyData
                .Where(h => h.WindSpeed >= MinSpeedForClassification)
                .Select(h => (float)h.WindSpeed)
                .OrderBy(s => s)
                .ToList();

            // The index stays below Count because 0.75 * Count is floored; a single hour gives
            // index 0.
            float p75 = allSpeeds.Count > 0
                ? allSpeeds[(int)(allSpeeds.Count * 0.75f)]
                : dominantSpeed;

            var dominant = new DominantConditions
            {
                DirectionDeg = dominantDeg,
                SpeedMps = dominantSpeed,
                SpeedP75Mps = p75,
                Location = data.Location
            };

            return (dominant, rose);
        }

        /// <summary>
        /// Map a direction in degrees (0–360, met convention: direction wind comes FROM) to one of 8 sectors.
        /// Sector 0 = 0° (N), 1 = 45° (NE), …, 7 = 315° (NW).
        /// </summary>
        private static int DirectionToSector(float dirDeg)
        {
            // Wind direction in EPW is "from" direction
            // Shift by half a sector so each sector is centred on its compass direction
            float shifted = (dirDeg + 22.5f) % 360f;
            // Handles negative input, because C# % keeps the sign of the dividend, e.g. -30 + 22.5
            // = -7.5 becomes 352.5, which is sector 7.
            if (shifted < 0) shifted += 360f;
            // The trailing modulo folds a value that rounds up to 360 back to sector 0.
            return (int)(shifted / (360f / NumDirectionSectors)) % NumDirectionSectors;
        }

        /// <summary>
        /// Map a speed in m/s to a bin index 0..NumSpeedBins-1.
        /// </summary>
        private static int SpeedToBin(float speedMps)
        {
            // The last bin is open-ended, so only the first four upper edges are tested; 8 m/s and
            // above fall through to bin 4.
            for (int i = 0; i < NumSpeedBins - 1; i++)
            {
                if (speedMps < SpeedBinEdges[i + 1])
                    return i;
            }

            return NumSpeedBins - 1;
        }

        /// <summary>
        /// Select the most frequent wind rose sectors, up to maxScenarios,
        /// stopping once minCoverage of the weighted population is represented.
        /// </summary>
        public static List<WindRoseSector> SelectSignificantSectors(WindRose rose, int maxScenarios = 8, float minCoverage = 0.80f)
        {
            // Expects rose.Sectors sorted by descending weight, as ExtractFromData leaves them.
            var significant = new List<WindRoseSector>();
            float coverage = 0;

            foreach (var sector in rose.Sectors)
            {
                if (significant.Count >= maxScenarios)
                    break;

                // The sector that crosses minCoverage is kept, so coverage can go beyond the
                // target. A copy is kept, so the renormalisation below leaves the rose as it was.
                significant.Add(new WindRoseSector { DirectionDeg = sector.DirectionDeg, SpeedBinIndex = sector.SpeedBinIndex,
                    RepSpeedMps = sector.RepSpeedMps, FrequencyWeight = sector.FrequencyWeight });
                coverage += sector.FrequencyWeight;

                if (coverage >= minCoverage)
                    break;
            }

            // Normalise so the selected sectors' weights sum to 1
            float totalSelected = significant.Sum(s => s.FrequencyWeight);
            if (totalSelected > 0)
            {
                foreach (var s in significant)
                    s.FrequencyWeight /= totalSelected;
            }

            return significant;
        }
    }
}
