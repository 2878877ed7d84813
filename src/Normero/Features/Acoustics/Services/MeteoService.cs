using System;
using System.Collections.Generic;
using Normero.Features.Acoustics.Core;

namespace Normero.Features.Acoustics.Services
{
    /// <summary>
    /// Implements meteorological weighting (classes, curvature).
    /// </summary>
    public class MeteoService
    {
        /// <summary>
        /// Returns the standard meteorological classes typical of strategic noise mapping.
        /// </summary>
        public List<MeteoAttributes> GetStandardClasses()
        {
            // The weights add up to 1.0. The upwind class uses a negative wind speed.
            return new List<MeteoAttributes>
            {
                new MeteoAttributes { Name = "Category 1 (Downwind)", Weight = 0.2, WindSpeed = 4.0, VerticalTemperatureGradient = 0.1 },
                new MeteoAttributes { Name = "Category 2 (Neutral)", Weight = 0.6, WindSpeed = 0.0, VerticalTemperatureGradient = 0.0 },
                new MeteoAttributes { Name = "Category 3 (Upwind)", Weight = 0.2, WindSpeed = -4.0, VerticalTemperatureGradient = -0.1 }
            };
        }

        /// <summary>
        /// Computes the radius of curvature of the acoustic rays: R = -c0 / (0.6*dT/dz + 0.1*v)
        /// </summary>
        public double ComputeRayRadius(MeteoAttributes meteo, double referenceSpeed = 340.0)
        {
            // For example, the downwind class gives 0.1·0.6 + 4·0.1 = 0.46, so R = −340/0.46 ≈
            // −739 m. The neutral class gives exactly 0, which returns an infinite radius (a
            // straight ray).
            double curvature = (meteo.VerticalTemperatureGradient * 0.6) + (meteo.WindSpeed * 0.1);
            if (Math.Abs(curvature) < 1e-6) return double.PositiveInfinity;
            return -referenceSpeed / curvature;
        }
    }
}
