using Rhino.Geometry;

namespace Normero.Core.Domain.Climate
{
    public enum WeatherDataSource { Fixed = 0, EPW = 1, Spatial = 2 }

    /// <summary>
    /// Snapshot of atmospheric state at a specific moment and location.
    /// </summary>
    public struct WeatherRecord
    {
        /// <summary>
        /// Units are in the field suffixes; humidity is a fraction from 0 to 1, not a percent.
        /// </summary>
        public double Temperature_C;
        public double WindSpeed_ms;
        public double WindDir_deg;
        public double Humidity_0_1;
        public double Pressure_Pa;
        // Irradiance
        public double GlobalHorizontalIrradiance; // W/m2
        public double DirectNormalIrradiance;     // W/m2
        public double DiffuseHorizontalIrradiance; // W/m2
    }
}
