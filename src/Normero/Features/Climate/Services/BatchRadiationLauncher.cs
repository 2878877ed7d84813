using System;
using System.Collections.Generic;
using Normero.Features.Location.Services;
using Normero.Features.Semantic.Interop;
using Normero.Features.SunStudy.Core;
using Normero.Core.Domain.Climate;
using Normero.Core.Infrastructure.Services;
using RadiationFieldResult = Normero.Features.Semantic.Interop.OptiXNative.RadiationFieldResult;
using RadiationBoundaryState = Normero.Features.Semantic.Interop.OptiXNative.RadiationBoundaryState;
using Float3 = Normero.Features.Semantic.Interop.OptiXNative.Float3;

namespace Normero.Features.Climate.Services
{
    /// <summary>
    /// Thin C# wrapper around <c>OptiXWrapper.ComputeRadiationFieldsBatched</c>.
    ///
    /// Responsibilities:
    ///   1. Compute sun position and metadata-based atmospheric parameters for each hour.
    ///   2. Filter out night hours (elevation &lt;= 0) — the GPU kernel does not handle this.
    ///   3. Chunk the daytime hours into fixed-size GPU launches.
    ///   4. Scatter results back into a flat array indexed [hourSlot * patchCount].
    ///   5. Return failedChunks to the caller so CSV row status can be set correctly.
    /// </summary>
    public static class BatchRadiationLauncher
    {
        /// <summary>
        /// Maximum hours per GPU launch for the IList overload.
        /// </summary>
        private const int ChunkSize = 720;

        /// <summary>
        /// Compute radiation fields for all hours x all patches.
        ///
        /// The GPU kernel skips night hours (elevation &lt;= 0) — those slots are
        /// filled with zero irradiance, leaving L_env = L_down = 0 in the output.
        /// Metadata-based L_sky is always used as the background value.
        ///
        /// If any GPU chunk call fails, its slots are filled with zero radiation and
        /// the chunk index is accumulated in <paramref name="failedChunks"/> so that
        /// the caller can mark those hours as partially failed in the CSV log.
        /// </summary>
        public static RadiationFieldResult[] Launch(
            float[] patchPts,
            float[] patchNrm,
            int     patchCount,
            IReadOnlyList<DateTime> hours,
            float   rayOffset,
            int     samplesPerPoint,
            out int failedChunks)
        {
            // Results are laid out hour-major: index = hour * patchCount + patch.
            failedChunks = 0;
            int hourCount = hours.Count;
            // Slots that no branch fills keep the default value, which is all zero radiation.
            var results   = new RadiationFieldResult[hourCount * patchCount];

            // An empty input returns an empty array without reading the location or weather
            // services.
            if (patchCount == 0 || hourCount == 0)
                return results;

            // ---- Step 1: Per-hour sun positions (all hours, day and night) ----
            var loc = LocationService.Instance.GetLocation();
            // Sun data is computed for every hour so that night hours keep their place in the
            // output.
            var sunData = new(bool isDaytime, double elev, double dirX, double dirY, double dirZ)[hourCount];
            for (int i = 0; i < hourCount; i++)
            {
                // Uses the current global location, so the results depend on LocationService state
                // at call time.
                var sun = SolarCalculator.Calculate(hours[i], loc.Latitude, loc.Longitude, loc.Timezone);
                sunData[i] = (sun.IsDaytime, sun.Elevation, sun.Direction.X, sun.Direction.Y, sun.Direction.Z);
            }

            // ---- Step 2: Daytime hour indices only ----
            var daytimeIndices = new List<int>(hourCount);
            for (int i = 0; i < hourCount; i++)
            {
                if (sunData[i].isDaytime)
                    daytimeIndices.Add(i);
            }

            // Counted only for the plan log entry below.
            int nightCount = hourCount - daytimeIndices.Count;
            // With no daytime hours the GPU is skipped and every slot gets only the sky longwave
            // term.
            if (daytimeIndices.Count == 0)
            {
                PanelLogger.LogInfo($"BatchRadiationLauncher: all {hourCount} hours are night — GPU skipped.");
                PanelLogger.LogToUrbanTemperatureLog($"BatchLauncher | allNight | hours={hourCount} patches={patchCount} — GPU skipped", "BatchRadiation", "NightFilter");
                // Fill all slots with metadata-based radiation (no direct component)
                for (int h = 0; h < hourCount; h++)
                {
                    // Air temperature converted from Celsius to Kelvin.
                    float Ta = (float)(MeteorologyService.Instance.GetConditions(hours[h]).Temperature_C + 273.15);
                    // Sky temperature from air temperature as 0.0552*Ta^1.5; example: Ta = 293.15
                    // K gives Td ≈ 277 K.
                    float Td = (float)(0.0552 * Math.Pow(Ta, 1.5));
                    // Stefan–Boltzmann: L = σ·Td^4; Td ≈ 277 K gives about 334 W/m².
                    float L_sky = 5.670373e-8f * (float)Math.Pow(Td, 4.0);
                    for (int p = 0; p < patchCount; p++)
                        results[h * patchCount + p] = new RadiationFieldResult { L_sky = L_sky / MathF.PI };
                }
                return results;
            }

            // ---- Step 3: Build full boundary state array for all hours ----
            var boundaryAll = new RadiationBoundaryState[hourCount];
            for (int i = 0; i < hourCount; i++)
            {
                var dt   = hours[i];
                bool isDark = !sunData[i].isDaytime;
                // GetConditions is called three times per hour; all three are assumed to return
                // the same data for the same time.
                float Ta = (float)(MeteorologyService.Instance.GetConditions(dt).Temperature_C + 273.15);
                float Td = (float)(0.0552 * Math.Pow(Ta, 1.5));
                float L_sky = 5.670373e-8f * (float)Math.Pow(Td, 4.0);

                var weather = MeteorologyService.Instance.GetConditions(dt);
                // Negative elevation is clamped to 0, so night hours give sinElev = 0.
                float sinElevVal = (float)Math.Sin(Math.Max(0.0, sunData[i].elev * Math.PI / 180.0));
                float dniVal, dhiVal;
                // Measured DNI/DHI are used when either one is present; otherwise they are split
                // out of GHI.
                if (weather.DirectNormalIrradiance > 0.0 || weather.DiffuseHorizontalIrradiance > 0.0)
                {
                    dniVal = (float)weather.DirectNormalIrradiance;
                    dhiVal = (float)weather.DiffuseHorizontalIrradiance;
                }
                else
                {
                    float ghi = (float)weather.GlobalHorizontalIrradiance;
                    // Diffuse share = 1 - 0.9·sinElev, with a floor of 0.1. Example: GHI 600 at
                    // elevation 30° gives DHI 330 and DNI 540.
                    dhiVal = ghi * Math.Max(0.1f, 1.0f - 0.9f * sinElevVal);
                    // Below sinElev 0.01 (about 0.6°) DNI is forced to 0 so dividing by sinElev
                    // cannot blow up near the horizon.
                    dniVal = sinElevVal > 0.01f ? (ghi - dhiVal) / sinElevVal : 0f;
                }

                // Night boundaries are built too, but only daytime ones are passed to the GPU.
                boundaryAll[i] = new RadiationBoundaryState
                {
                    SunDirection      = new Float3 { x = (float)sunData[i].dirX,
                                                    y = (float)sunData[i].dirY,
                                                    z = (float)sunData[i].dirZ },
                    DNI               = isDark ? 0f : dniVal,
                    DHI               = isDark ? 0f : dhiVal,
                    SkyEffectiveTemp_K = Td,
                    L_down_sky        = L_sky,
                    Ta_K              = Ta,
                    RH                = (float)MeteorologyService.Instance.GetConditions(dt).Humidity_0_1,
                    Cloudiness        = 0f
                };

                // Night hours: zero result directly into output
                if (isDark)
                {
                    // Night slots keep L_sky but report SVF = 0 and zero samples; they are not
                    // real sky-view values.
                    for (int p = 0; p < patchCount; p++)
                        results[i * patchCount + p] = new RadiationFieldResult
                        {
                            K_dir = 0f, K_dif = 0f, K_ref = 0f,
                            L_sky = L_sky / MathF.PI, L_env = 0f,
                            SVF = 0f, GVF = 0f,
                            SampleCount = 0, Confidence = 0f
                        };
                }
            }

            // ---- Step 4: Chunked GPU launches for daytime hours only ----
            int chunkCount = (daytimeIndices.Count + ChunkSize - 1) / ChunkSize;

            PanelLogger.LogInfo(
                $"BatchRadiationLauncher: {daytimeIndices.Count}/{hourCount} daytime hours, " +
                $"chunks of {ChunkSize} → {chunkCount} GPU launches.");
            PanelLogger.LogToUrbanTemperatureLog(
                $"BatchLauncher | daytime={daytimeIndices.Count} night={nightCount} totalHours={hourCount} patches={patchCount} rays={samplesPerPoint} chunkSize={ChunkSize} chunks={chunkCount}",
                "BatchRadiation", "Plan");

            // gpuChunk counts only successful chunks, so the index in the log entries can repeat
            // after a failure.
            int gpuChunk = 0, doneChunk = 0;
            while (doneChunk < daytimeIndices.Count)
            {
                // The last chunk may be shorter; example: 1000 daytime hours give chunks of 720
                // and 280.
                int n          = Math.Min(ChunkSize, daytimeIndices.Count - doneChunk);
                int firstLocal = daytimeIndices[doneChunk]; // global hour index of first in chunk

                var boundaryChunk = new RadiationBoundaryState[n];
                for (int i = 0; i < n; i++)
                    boundaryChunk[i] = boundaryAll[daytimeIndices[doneChunk + i]];

                var chunkResults = new RadiationFieldResult[n * patchCount];

                var swGpu = System.Diagnostics.Stopwatch.StartNew();
                // Every call passes the full patch arrays; only the boundary hours change from
                // chunk to chunk.
                int res = OptiXWrapper.ComputeRadiationFieldsBatched(
                    patchPts,
                    patchNrm,
                    patchCount,
                    boundaryChunk,
                    chunkResults,
                    rayOffset,
                    samplesPerPoint);
                swGpu.Stop();

                // Slots of a failed chunk keep the zero-initialised value, so even L_sky is 0
                // there, unlike night slots.
                if (res != 0)
                {
                    PanelLogger.LogWarn(
                        $"BatchRadiationLauncher: GPU call returned {res} for chunk starting at " +
                        $"daytime index {doneChunk}. Falling back to zero radiation for this chunk.");
                    PanelLogger.LogToUrbanTemperatureLog(
                        $"BatchLauncher chunk {gpuChunk} FAILED | res={res} hours={n} firstHour={firstLocal} elapsed={swGpu.ElapsedMilliseconds}ms",
                        "BatchRadiation", "ChunkError");
                    failedChunks++;
                    doneChunk += n;
                }
                else
                {
                    // Scatter daytime results back to their correct hourSlot positions
                    for (int i = 0; i < n; i++)
                    {
                        // Maps a chunk-local hour back to its real hour, so daytime results land
                        // between the night slots.
                        int globalHourIdx = daytimeIndices[doneChunk + i];
                        for (int p = 0; p < patchCount; p++)
                            results[globalHourIdx * patchCount + p] = chunkResults[i * patchCount + p];
                    }

                    // Only patch 0 of the first hour in the chunk is logged, as a spot check.
                    float chunkSvf = chunkResults.Length > 0 ? chunkResults[0].SVF : 0f;
                    float chunkKdir0 = chunkResults.Length > 0 ? chunkResults[0].K_dir : 0f;
                    PanelLogger.LogToUrbanTemperatureLog(
                        $"BatchLauncher chunk {gpuChunk} OK | hours={n} firstHour={firstLocal} elapsed={swGpu.ElapsedMilliseconds}ms | patch0: K_dir={chunkKdir0:F1} SVF={chunkSvf:F3}",
                        "BatchRadiation", "ChunkOK");

                    doneChunk += n;
                    gpuChunk++;
                }
            }

            return results;
        }

        /// <summary>Convenience overload accepting a <c>DateTime[]</c> — delegates to the IList version.</summary>
        public static RadiationFieldResult[] Launch(
            float[]    patchPts,
            float[]    patchNrm,
            int        patchCount,
            DateTime[] hours,
            float      rayOffset,
            int        samplesPerPoint,
            out int    failedChunks)
        {
            // The array is cast to the read-only list interface, so the call goes to the general
            // overload without copying.
            return Launch(patchPts, patchNrm, patchCount,
                (IReadOnlyList<DateTime>)hours, rayOffset, samplesPerPoint, out failedChunks);
        }

        /// <summary>
        /// Launch and also export the per-hour boundary states — needed by callers
        /// that compute per-sensor airT offsets in Farama mode (which reference the
        /// hourly DNI/DHI/SunDir).  For night hours, the returned boundary is
        /// updated to reflect zero sun/irradiance (so Farama's night math takes
        /// its dark branch).
        /// </summary>
        public static RadiationFieldResult[] LaunchWithBoundaries(
            float[]               patchPts,
            float[]               patchNrm,
            int                   patchCount,
            IReadOnlyList<DateTime> hours,
            float                 rayOffset,
            int                   samplesPerPoint,
            out RadiationBoundaryState[] boundaries)
        {
            // Unlike Launch, GPU failures here are not reported to the caller; failed slots stay
            // zero and are only logged.
            int hourCount = hours.Count;
            var results = new RadiationFieldResult[hourCount * patchCount];
            // Replaced by boundaryAll below; an empty input returns this array of defaults.
            boundaries = new RadiationBoundaryState[hourCount];

            // Empty input returns zero-filled results and default boundaries.
            if (patchCount == 0 || hourCount == 0)
                return results;

            var loc = LocationService.Instance.GetLocation();
            var boundaryAll = new RadiationBoundaryState[hourCount];
            var isNight = new bool[hourCount];
            for (int i = 0; i < hourCount; i++)
            {
                var dt = hours[i];
                var sun = SolarCalculator.Calculate(dt, loc.Latitude, loc.Longitude, loc.Timezone);
                // Night is decided from IsDaytime only, the same rule Launch uses.
                bool dark = !sun.IsDaytime;
                isNight[i] = dark;

                float Ta = (float)(MeteorologyService.Instance.GetConditions(dt).Temperature_C + 273.15);
                float Td = (float)(0.0552 * Math.Pow(Ta, 1.5));
                float L_sky = 5.670373e-8f * (float)Math.Pow(Td, 4.0);
                var weather = MeteorologyService.Instance.GetConditions(dt);
                float sinElevVal = (float)Math.Sin(Math.Max(0.0, sun.Elevation * Math.PI / 180.0));
                float dni;
                float dhi;
                if (weather.DirectNormalIrradiance > 0.0 || weather.DiffuseHorizontalIrradiance > 0.0)
                {
                    dni = (float)weather.DirectNormalIrradiance;
                    dhi = (float)weather.DiffuseHorizontalIrradiance;
                }
                else
                {
                    float ghi = (float)weather.GlobalHorizontalIrradiance;
                    dhi = ghi * Math.Max(0.1f, 1.0f - 0.9f * sinElevVal);
                    dni = sinElevVal > 0.01f ? (ghi - dhi) / sinElevVal : 0f;
                }

                // Night boundaries get DNI/DHI = 0 but keep the actual sun direction.
                boundaryAll[i] = new RadiationBoundaryState
                {
                    SunDirection = new Float3 { x = (float)sun.Direction.X, y = (float)sun.Direction.Y, z = (float)sun.Direction.Z },
                    DNI = isNight[i] ? 0f : dni,
                    DHI = isNight[i] ? 0f : dhi,
                    SkyEffectiveTemp_K = Td,
                    L_down_sky = L_sky,
                    Ta_K = Ta,
                    RH = (float)MeteorologyService.Instance.GetConditions(dt).Humidity_0_1,
                    Cloudiness = 0f
                };
                if (isNight[i])
                {
                    for (int p = 0; p < patchCount; p++)
                        results[i * patchCount + p] = new RadiationFieldResult
                        {
                            K_dir = 0f, K_dif = 0f, K_ref = 0f, L_sky = L_sky / MathF.PI,
                            L_env = 0f, SVF = 0f, GVF = 0f, SampleCount = 0, Confidence = 0f
                        };
                }
            }

            // Publish for caller use regardless of GPU outcome.
            boundaries = boundaryAll;

            // Skip GPU launch if there are no daytime hours.
            var daytimeIndices = new List<int>(hourCount);
            for (int i = 0; i < hourCount; i++)
                if (!isNight[i]) daytimeIndices.Add(i);
            // Unlike Launch, an all-night run keeps the L_sky values already written in the loop
            // above.
            if (daytimeIndices.Count == 0) return results;

            int doneChunk = 0;
            while (doneChunk < daytimeIndices.Count)
            {
                int n          = Math.Min(ChunkSize, daytimeIndices.Count - doneChunk);
                // Assigned but not used in this method.
                int firstLocal = daytimeIndices[doneChunk];
                var boundaryChunk = new RadiationBoundaryState[n];
                for (int i = 0; i < n; i++)
                    boundaryChunk[i] = boundaryAll[daytimeIndices[doneChunk + i]];

                var chunkResults = new RadiationFieldResult[n * patchCount];
                int res = OptiXWrapper.ComputeRadiationFieldsBatched(
                    patchPts, patchNrm, patchCount, boundaryChunk, chunkResults,
                    rayOffset, samplesPerPoint);

                if (res != 0)
                {
                    // Failed chunks are logged and skipped.
                    PanelLogger.LogWarn(
                        $"BatchRadiationLauncher: GPU call returned {res} for chunk starting at " +
                        $"daytime index {doneChunk}. Falling back to zero radiation for this chunk.");
                    PanelLogger.LogToUrbanTemperatureLog(
                        $"BatchLauncher chunk FAILED | res={res} hours={n} firstHour={firstLocal}",
                        "BatchRadiation", "ChunkError");
                    doneChunk += n; // leave zero-filled
                    continue;
                }
                for (int i = 0; i < n; i++)
                {
                    int globalHourIdx = daytimeIndices[doneChunk + i];
                    for (int p = 0; p < patchCount; p++)
                        results[globalHourIdx * patchCount + p] = chunkResults[i * patchCount + p];
                }
                doneChunk += n;
            }

            return results;
        }
    }
}
