/*
 * Supplies weather conditions for a given moment to the rest of the program. A single instance
 * holds at most one parsed EPW file. Once a file is loaded, GetConditions answers from the
 * matching hourly record and turns its beam and diffuse values into horizontal irradiance using
 * the sun position at the file's site. When no file is loaded or no record matches, it returns
 * either a synthetic day built from the fixed settings or those settings unchanged, depending on
 * UseDiurnalVariation.
 */
using System;
using System.Linq;
using Normero.Core.Infrastructure.Services;
using Normero.Features.SunStudy.Core;

namespace Normero.Core.Domain.Climate
{
    public class MeteorologyService
    {
        private static readonly object _lock = new object();
        private static MeteorologyService? _instance;
        
        private readonly EPWReader _reader;
        private EPWReader.EPWWeatherData? _currentWeatherData;
        private string? _currentEpwPath;

        /// <summary>
        /// LoadEPW sets this to EPW on success. Any other value makes GetConditions skip the loaded
        /// file, even though the file stays in memory.
        /// </summary>
        public WeatherDataSource Source { get; set; }
        /// <summary>
        /// Mean values for the synthetic day and exact values for fixed conditions. Humidity is in
        /// percent here but is returned as a fraction.
        /// </summary>
        public double FixedTemperature_C { get; set; } = 20.0;
        public double FixedWindSpeed_ms { get; set; } = 2.0;
        public double FixedWindDir_deg { get; set; } = 0.0;
        public double FixedHumidity_pct { get; set; } = 50.0;
        public bool UseDiurnalVariation { get; set; } = true;

        private MeteorologyService()
        {
            _reader = new EPWReader();
        }

        public static MeteorologyService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new MeteorologyService();
                        }
                    }
                }
                return _instance;
            }
        }

        public void LoadEPW(string path)
        {
            try
            {
                // Loading the same path again is skipped, so a changed file at that path is not
                // re-read. A failure leaves the previous file, path and Source in place.
                if (path == _currentEpwPath && _currentWeatherData != null)
                    return;

                _currentWeatherData = _reader.LoadFile(path);
                _currentEpwPath = path;
                Source = WeatherDataSource.EPW;
                PanelLogger.LogInfo($"MeteorologyService: Loaded EPW from {path}");
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"MeteorologyService: Failed to load EPW {path}: {ex.Message}");
            }
        }

        public bool IsEpwLoaded => Source == WeatherDataSource.EPW && _currentWeatherData != null;

        public WeatherRecord GetConditions(DateTime timestamp)
        {
            // Records carry the EPW file's year, so the record of the same month, day and hour
            // is taken, whatever the timestamp's year.
            if (Source == WeatherDataSource.EPW && _currentWeatherData != null)
            {
                // Linear search that takes the first match. A month, day and hour the file lacks
                // finds nothing and falls through to synthetic or fixed values.
                var record = _currentWeatherData.HourlyData
                    .FirstOrDefault(r => r.Timestamp.Month == timestamp.Month && r.Timestamp.Day == timestamp.Day && r.Timestamp.Hour == timestamp.Hour);

                if (record != null)
                {
                    // With 600 W/m² direct normal, a sun-direction Z of 0.5 and 100 W/m² diffuse,
                    // global horizontal is 600 × 0.5 + 100 = 400. With the sun below the horizon,
                    // Z is clamped to 0 and only the diffuse part remains.
                    return new WeatherRecord
                    {
                        Temperature_C = record.DryBulbTemp_C,
                        WindSpeed_ms = record.WindSpeed,
                        WindDir_deg = record.WindDirection,
                        Humidity_0_1 = record.RelativeHumidity,
                        Pressure_Pa = 101325.0, // EPW typically has separate pressure column, but we can default or parse
                        // The beam falls on the horizontal by the sine of the sun's elevation at
                        // the middle of the record's hour, at the EPW file's site.
                        GlobalHorizontalIrradiance = record.DirectNormalIrradiance * Math.Max(0.0, SolarCalculator.Calculate(record.Timestamp.AddMinutes(30), _currentWeatherData.Latitude, _currentWeatherData.Longitude, _currentWeatherData.TimeZone).Direction.Z) + record.DiffuseHorizontalIrradiance,
                        DirectNormalIrradiance = record.DirectNormalIrradiance,
                        DiffuseHorizontalIrradiance = record.DiffuseHorizontalIrradiance
                    };
                }
            }

            // Fixed conditions report zero global horizontal irradiance, while the synthetic day
            // adds a solar curve.
            if (UseDiurnalVariation)
            {
                return GetSyntheticDiurnalConditions(timestamp);
            }

            // Fixed conditions
            return new WeatherRecord
            {
                Temperature_C = FixedTemperature_C,
                WindSpeed_ms = FixedWindSpeed_ms,
                WindDir_deg = FixedWindDir_deg,
                Humidity_0_1 = FixedHumidity_pct / 100.0,
                Pressure_Pa = 101325.0,
                GlobalHorizontalIrradiance = 0.0
            };
        }

        private WeatherRecord GetSyntheticDiurnalConditions(DateTime ts)
        {
            // Minutes count, so 14:30 is 14.5, and the date is ignored, so every day has the same
            // shape. With the default 20 °C, the temperature is 25 °C at 15:00 and 15 °C at 03:00.
            double hour = ts.Hour + ts.Minute / 60.0;
            
            // Temperature: peak at 15:00, min at 03:00
            // T(h) = Tmean + A * cos(2*pi*(h - 15)/24)
            double temp = FixedTemperature_C + 5.0 * Math.Cos(2.0 * Math.PI * (hour - 15.0) / 24.0);
            
            // Wind: peaks at 14:00, lower at night
            // W(h) = Wmean * (0.9 + 0.4 * cos(2*pi*(h - 14)/24))
            double windFactor = 0.9 + 0.4 * Math.Cos(2.0 * Math.PI * (hour - 14.0) / 24.0);
            // With the default 2 m/s, the factor runs from 1.3 at 14:00 (2.6 m/s) to 0.5 at 02:00
            // (1.0 m/s).
            double windSpeed = FixedWindSpeed_ms * Math.Max(0.3, windFactor);
            
            // Wind direction: slight rotation or constant (default constant + some variance)
            double windDir = FixedWindDir_deg + 30.0 * Math.Sin(hour * 2.0 * Math.PI / 24.0);
            // One wrap keeps the result within 0 to 360 for fixed directions in that range. With
            // 0° at 18:00, the sine term gives -30°, which becomes 330°.
            if (windDir < 0) windDir += 360.0;
            if (windDir >= 360) windDir -= 360.0;

            // Humidity: inverse to temperature, peak early morning / lower in afternoon
            // H(h) = Hmean - 15 * cos(2*pi*(h - 15)/24)
            double humidity = (FixedHumidity_pct / 100.0) - 0.15 * Math.Cos(2.0 * Math.PI * (hour - 15.0) / 24.0);
            // With the default 50 %, humidity runs from 0.35 at 15:00 to 0.65 at 03:00. The clamp
            // bounds results from fixed settings near 0 or 100 %.
            humidity = Math.Clamp(humidity, 0.1, 1.0);

            // Solar: bell curve between 06:00 and 18:00
            double solar = 0.0;
            // Zero outside 06:00 to 18:00. Inside that span it is a half-sine peaking at 800 W/m²
            // at noon, giving about 566 at 09:00.
            if (hour >= 6.0 && hour <= 18.0)
            {
                double t = (hour - 6.0) / 12.0 * Math.PI;
                solar = 800.0 * Math.Sin(t);
            }

            return new WeatherRecord
            {
                Temperature_C = temp,
                WindSpeed_ms = windSpeed,
                WindDir_deg = windDir,
                Humidity_0_1 = humidity,
                Pressure_Pa = 101325.0,
                GlobalHorizontalIrradiance = solar
            };
        }
    }
}
