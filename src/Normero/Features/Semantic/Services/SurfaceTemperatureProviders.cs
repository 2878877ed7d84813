using System;
using System.Globalization;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Services;
using Rhino;

namespace Normero.Features.Semantic.Services
{
    /// <summary>
    /// Provider that returns ambient temperature for all surfaces.
    /// Implementation with single constant temperature.
    /// </summary>
    public class AmbientTemperatureProvider : ISurfaceTemperatureProvider
    {
        public string ProviderTypeName => "Ambient";

        private double _ambientTemp_C = 25.0;

        public AmbientTemperatureProvider(double ambientTemp_C = 25.0)
        {
            _ambientTemp_C = ambientTemp_C;
        }

        /// <summary>
        /// Set ambient temperature.
        /// </summary>
        /// <param name="temp_C">Ambient temperature in Celsius</param>
        public void SetAmbientTemperature(double temp_C)
        {
            _ambientTemp_C = temp_C;
        }

        /// <summary>
        /// Get surface temperature - returns ambient for all surfaces.
        /// </summary>
        /// <param name="objectId">Object identifier</param>
        /// <param name="semanticClass">Semantic class</param>
        /// <param name="timeState">Time state</param>
        /// <returns>Temperature in Kelvin and description</returns>
        public (double tempK, string source) GetSurfaceTemperature(
            Guid objectId, string semanticClass, DateTime timeState)
        {
            // Convert ambient from Celsius to Kelvin
            double temp_K = _ambientTemp_C + 273.15;
            // Ignores object, class and time; 25 °C gives 298.15 K.
            return (temp_K, "Ambient");
        }
    }

    /// <summary>
    /// Provider that uses category-based offsets with optional diurnal modulation.
    /// Implementation with ThermalPropertySet CategoryOffset_K.
    /// </summary>
    public class CategoryOffsetProvider : ISurfaceTemperatureProvider
    {
        public string ProviderTypeName => "CategoryOffset";

        private double _ambientTemp_C = 25.0;
        private bool _enableDiurnalModulation = true;
        private readonly PropertyResolver _resolver;

        public CategoryOffsetProvider(PropertyResolver resolver, double ambientTemp_C = 25.0)
        {
            _resolver = resolver;
            _ambientTemp_C = ambientTemp_C;
        }

        /// <summary>
        /// Set ambient temperature.
        /// </summary>
        /// <param name="temp_C">Ambient temperature in Celsius</param>
        public void SetAmbientTemperature(double temp_C)
        {
            _ambientTemp_C = temp_C;
        }

        /// <summary>
        /// Enable or disable diurnal modulation.
        /// </summary>
        /// <param name="enable">True to enable diurnal modulation</param>
        public void SetDiurnalModulation(bool enable)
        {
            _enableDiurnalModulation = enable;
        }

        /// <summary>
        /// Get surface temperature with category offset and optional diurnal modulation.
        /// Diurnal factor: 0.5 * (1 + cos((t - 12) * π / 12)).
        /// </summary>
        /// <param name="objectId">Object identifier</param>
        /// <param name="semanticClass">Semantic class</param>
        /// <param name="timeState">Time state</param>
        /// <returns>Temperature in Kelvin and description</returns>
        public (double tempK, string source) GetSurfaceTemperature(
            Guid objectId, string semanticClass, DateTime timeState)
        {
            // Resolve thermal properties to get CategoryOffset_K
            var thermal = _resolver.ResolveThermalProperties(objectId, semanticClass);
            // Offset is in kelvin, so it is added directly to the kelvin ambient.
            double offsetK = thermal.CategoryOffset_K;

            // Apply diurnal modulation if enabled
            if (_enableDiurnalModulation)
            {
                double diurnalFactor = GetDiurnalModulationFactor(timeState);
                // Scales the offset only; ambient itself is never modulated.
                offsetK = offsetK * diurnalFactor;
            }

            // Calculate final temperature: ambient + offset
            double ambientK = _ambientTemp_C + 273.15;
            double temperature_K = ambientK + offsetK;

            // Clamp to reasonable range (-10°C to +30°C from ambient)
            double minTemp_K = ambientK - 10.0;
            double maxTemp_K = ambientK + 30.0;
            // Example: ambient 25 °C with offset +40 K clamps to 298.15 + 30 = 328.15 K; offset
            // −15 K clamps to 288.15 K.
            temperature_K = Math.Clamp(temperature_K, minTemp_K, maxTemp_K);

            string description = $"CategoryOffset[{semanticClass}]";
            return (temperature_K, description);
        }

        /// <summary>
        /// Calculate diurnal modulation factor based on time of day.
        /// Formula: 0.5 * (1 + cos((t - 12) * π / 12)).
        /// </summary>
        /// <param name="timeState">Time state</param>
        /// <returns>Modulation factor (0-1, where 1 = maximum temperature at noon)</returns>
        private double GetDiurnalModulationFactor(DateTime timeState)
        {
            // Seconds are ignored; 14:30 gives t = 14.5.
            double t = timeState.Hour + timeState.Minute / 60.0;
            
            // Diurnal cycle: peaks at noon (hour 12)
            double phase = t - 6.0;
            // Equivalent to cos((t − 12)π/12): factor 1 at noon, 0.5 at 6:00 and 18:00, 0 at
            // midnight.
            double diurnalCycle = 0.5 * (1.0 + Math.Cos((phase - 6.0) * Math.PI / 12.0));
            
            // Reduce offset during night (8 PM to 6 AM)
            if (t < 6.0 || t > 20.0)
            {
                // At 21:00 the cosine gives about 0.07, reduced to about 0.013; at 20:00 exactly,
                // no reduction applies.
                diurnalCycle *= 0.2; // Reduce to 20% during night
            }
            
            return diurnalCycle;
        }
    }

    /// <summary>
    /// Provider that reads surface temperature from user field (UserString).
    /// Implementation reading ThermalPropertySet.UserFieldKey.
    /// </summary>
    public class UserFieldProvider : ISurfaceTemperatureProvider
    {
        public string ProviderTypeName => "UserField";

        private double _ambientTemp_C = 25.0;
        private readonly PropertyResolver _resolver;

        public UserFieldProvider(PropertyResolver resolver, double ambientTemp_C = 25.0)
        {
            _resolver = resolver;
            _ambientTemp_C = ambientTemp_C;
        }

        /// <summary>
        /// Get surface temperature from user field (UserString).
        /// </summary>
        /// <param name="objectId">Object identifier</param>
        /// <param name="semanticClass">Semantic class</param>
        /// <param name="timeState">Time state</param>
        /// <returns>Temperature in Kelvin and description</returns>
        public (double tempK, string source) GetSurfaceTemperature(
            Guid objectId, string semanticClass, DateTime timeState)
        {
            // Resolve thermal properties to get UserFieldKey
            var thermal = _resolver.ResolveThermalProperties(objectId, semanticClass);

            if (string.IsNullOrEmpty(thermal.UserFieldKey))
            {
                // Fallback to ambient if no user field key
                double ambientK = _ambientTemp_C + 273.15;
                // The description distinguishes "no key configured" here from "key set but value
                // missing or unparsable" at the end.
                return (ambientK, $"UserField[not_set]");
            }

            // Read temperature from user field in RhinoObject UserString
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                var obj = doc.Objects.FindId(objectId);
                if (obj != null)
                {
                    var userFieldValue = obj.Attributes.GetUserString(thermal.UserFieldKey);
                    // Parsed with the invariant culture first, then the current culture as a
                    // fallback; the value is read as Celsius.
                    if (!string.IsNullOrEmpty(userFieldValue) &&
                        (double.TryParse(userFieldValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double temp_C) ||
                         double.TryParse(userFieldValue, NumberStyles.Float, CultureInfo.CurrentCulture, out temp_C)))
                    {
                        // Convert from Celsius to Kelvin
                        double temp_K = temp_C + 273.15;
                        return (temp_K, $"UserField[{thermal.UserFieldKey}]");
                    }
                }
            }

            // Fallback to ambient if user field not found or invalid
            double fallbackK = _ambientTemp_C + 273.15;
            // Also reached when there is no active document or the object is not found.
            return (fallbackK, $"UserField[missing]");
        }
    }

    /// <summary>
    /// Provider that uses simplified energy balance calculation.
    /// Placeholder implementation.
    /// </summary>
    public class EnergyBalanceProvider : ISurfaceTemperatureProvider
    {
        public string ProviderTypeName => "EnergyBalance";

        private double _ambientTemp_C = 25.0;
        private readonly PropertyResolver _resolver;

        public EnergyBalanceProvider(PropertyResolver resolver, double ambientTemp_C = 25.0)
        {
            _resolver = resolver;
            _ambientTemp_C = ambientTemp_C;
        }

        /// <summary>
        /// Get surface temperature using energy balance (placeholder).
        /// </summary>
        /// <param name="objectId">Object identifier</param>
        /// <param name="semanticClass">Semantic class</param>
        /// <param name="timeState">Time state</param>
        /// <returns>Temperature in Kelvin and description</returns>
        public (double tempK, string source) GetSurfaceTemperature(
            Guid objectId, string semanticClass, DateTime timeState)
        {
            // Placeholder: For now, use category offset
            var thermal = _resolver.ResolveThermalProperties(objectId, semanticClass);
            double ambientK = _ambientTemp_C + 273.15;
            // Unlike CategoryOffsetProvider, no diurnal factor and no clamp are applied.
            double temperature_K = ambientK + thermal.CategoryOffset_K;

            return (temperature_K, $"EnergyBalance[placeholder]");
        }
    }
}
