/*
 * Runs the acoustics handler once for each hour of the current day, each time with the caller's
 * settings but with temperature, humidity, wind speed and wind direction replaced by the
 * meteorology service's conditions for that hour. After each awaited run, the levels are read from
 * the handler's LastResults and copied into an HourlyResult, so every read must follow its own
 * run. Hours that fail are skipped. The collected hours are then energy-averaged, with evening and
 * night penalties, into one Lden value per segment.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Normero.Core.Domain.Climate;
using Normero.Features.Acoustics.Handlers;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Acoustics.Services
{
    /// <summary>
    /// Orchestrates a 24-hour simulation reflecting dynamic meteorology.
    /// Refines the "Episode Statistics" feature.
    /// </summary>
    public class AcousticsEpisodeService
    {
        private readonly AcousticsHandler _handler;
        private readonly RunAcousticsRequest _originalRequest;

        public AcousticsEpisodeService(AcousticsHandler handler)
        {
            _handler = handler;
            _originalRequest = new RunAcousticsRequest();
        }

        public class HourlyResult
        {
            public int Hour { get; set; }
            public float[] Levels { get; set; } = new float[0];
        }

        public class EpisodeResult
        {
            public bool Success { get; set; }
            public string Error { get; set; }
            public float[] Lden { get; set; } = new float[0];
            public System.Collections.Generic.List<HourlyResult> HourlyResults { get; set; } = new System.Collections.Generic.List<HourlyResult>();
        }

        public async Task<EpisodeResult> Run24HourSimulationAsync(RunAcousticsRequest request)
        {
            PanelLogger.LogInfo("AcousticsEpisodeService: Starting 24-hour simulation...");
            
            var results = new System.Collections.Generic.List<HourlyResult>();
            var meteo = MeteorologyService.Instance;

            // Hours 0 to 23 run one after another, because each run is awaited inside the loop, so
            // no two runs use the handler at once.
            for (int hour = 0; hour < 24; hour++)
            {
                var time = DateTime.Today.AddHours(hour);
                var conditions = meteo.GetConditions(time);

                // Conditions give humidity as a 0–1 fraction and the config takes a percentage, so
                // 0.65 becomes 65; every other setting is copied from request.Config, which must
                // not be null.
                var updatedConfig = new AcousticsConfig
                {
                    WeatherClass = request.Config.WeatherClass,
                    Temperature = conditions.Temperature_C,
                    Humidity = conditions.Humidity_0_1 * 100.0,
                    WindSpeed = conditions.WindSpeed_ms,
                    WindDirection = conditions.WindDir_deg,
                    ReflectionOrder = request.Config.ReflectionOrder,
                    GroundClass = request.Config.GroundClass,
                    UseDiffraction = request.Config.UseDiffraction,
                    LinLogA = request.Config.LinLogA,
                    LinLogB = request.Config.LinLogB,
                    Z0 = request.Config.Z0,
                    ShowRays = request.Config.ShowRays,
                    SoundMinDb = request.Config.SoundMinDb,
                    SoundMaxDb = request.Config.SoundMaxDb,
                    SoundShowEdges = request.Config.SoundShowEdges,
                    SoundMeshSmooth = request.Config.SoundMeshSmooth,
                    GradientColors = request.Config.GradientColors
                };

                // Only the config changes from hour to hour; object ids, grid resolution and
                // target spacing pass through unchanged.
                var hourRequest = new RunAcousticsRequest
                {
                    Config = updatedConfig,
                    SurfaceObjectIds = request.SurfaceObjectIds,
                    SceneObjectIds = request.SceneObjectIds,
                    GridResolution = request.GridResolution,
                    TargetSpacing = request.TargetSpacing
                };

                PanelLogger.LogInfo($"AcousticsEpisodeService: Running hour {hour:00}:00 (Temp: {conditions.Temperature_C:F1}C, Wind: {conditions.WindSpeed_ms:F1}m/s)");
                var response = await _handler.HandleRunAcousticsAsync(hourRequest, true);

                // An hour is kept only if the run succeeded and LastResults is not null, so the
                // list can hold fewer than 24 entries.
                if (response.Success && _handler.LastResults != null)
                {
                    // ToArray makes a new array, so later runs cannot change the levels stored for
                    // this hour.
                    results.Add(new HourlyResult { Hour = hour, Levels = _handler.LastResults.ToArray() });
                }
            }

            // When every hour failed there is nothing to average, and this return also keeps
            // CalculateLden from indexing an empty list.
            if (results.Count == 0)
                return new EpisodeResult { Success = false, Error = "No hourly results generated" };

            var lden = CalculateLden(results);
            return new EpisodeResult { Success = true, Lden = lden, HourlyResults = results };
        }

        /// <summary>
        /// The segment count comes from the first kept hour, and every other hour is indexed with
        /// it, so all hours must share that length. Each segment's energy sum is divided by 24 even
        /// when hours were dropped, so a missing hour adds no energy.
        /// </summary>
        private float[] CalculateLden(System.Collections.Generic.List<HourlyResult> hourlyResults)
        {
            int segments = hourlyResults[0].Levels.Length;
            float[] lden = new float[segments];

            for (int i = 0; i < segments; i++)
            {
                double energySum = 0;
                foreach (var res in hourlyResults)
                {
                    // Hour 23-7: Night (+10dB)
                    // Hour 19-22: Evening (+5dB)
                    double penalty = 0;
                    // Hours 7–18 carry no penalty, 19–22 add 5 dB, and 23 plus 0–6 add 10 dB.
                    if (res.Hour >= 7 && res.Hour < 19) penalty = 0;
                    else if (res.Hour >= 19 && res.Hour < 23) penalty = 5;
                    else penalty = 10;

                    // Example: all 24 hours at 60 dB give 12·10^6 + 4·10^6.5 + 8·10^7 ≈
                    // 104.65·10^6. Dividing by 24 gives ≈ 4.36·10^6, and 10·log10 of that is ≈
                    // 66.4 dB.
                    double eq = Math.Pow(10, (res.Levels[i] + penalty) / 10.0);
                    energySum += eq;
                }
                
                // 10 * log10( sum(10^(Li/10)) / 24 )
                lden[i] = (float)(10.0 * Math.Log10(energySum / 24.0));
            }

            return lden;
        }
    }
}
