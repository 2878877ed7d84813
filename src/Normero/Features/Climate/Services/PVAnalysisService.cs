/*
 * Estimates PV output from paired samples of absorbed irradiance and cell temperature. It scales a
 * reference efficiency by a linear temperature factor, then multiplies by irradiance and area.
 * AnalyzePVPanel walks the samples once, summing power, tracking the peak and averaging the
 * efficiency.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Normero.Features.Climate.Services
{
    /// <summary>
    /// Calculates solar power generation potential for PV surfaces (Req 7.4).
    /// </summary>
    public class PVAnalysisService
    {
        public class PVModuleSpecs
        {
            public string Name { get; set; } = "Standard Mono-Si";
            public double ReferenceEfficiency { get; set; } = 0.20; // 20% at STC (1000 W/m2, 25 C)
            public double TemperatureCoefficient { get; set; } = -0.004; // -0.4% per degree C above STC
            public double NominalOperatingCellTemp { get; set; } = 45.0;
        }

        public class PVEnergyResult
        {
            public double TotalEnergy_kWh { get; set; }
            public double AverageEfficiency { get; set; }
            public double PeakPower_W { get; set; }
            public List<double> HourlyYield_Wh { get; set; } = new();
        }

        /// <summary>
        /// Computes the electricity output of a PV module.
        /// Efficiency = eta_ref * (1 + gamma * (Tc - T_ref))
        /// Yield = Irradiance * Area * Efficiency
        /// </summary>
        public PVEnergyResult AnalyzePVPanel(
            double area_m2, 
            double[] absorbedShortwave_Wm2, 
            double[] surfaceTemp_C, 
            PVModuleSpecs specs)
        {
            var result = new PVEnergyResult();
            double totalEnergy = 0;
            double maxPow = 0;
            double effSum = 0;

            // surfaceTemp_C is indexed in step with the irradiance array, so it must be at least
            // as long.
            for (int i = 0; i < absorbedShortwave_Wm2.Length; i++)
            {
                double I = absorbedShortwave_Wm2[i];
                double T_c = surfaceTemp_C[i];

                // At 45 C with the default coefficient the factor is 1 - 0.004*20 = 0.92, giving
                // 0.184 efficiency. The 0.1 floor keeps very hot samples from reaching zero or
                // negative efficiency. At that efficiency, 800 W/m2 on 2 m2 yields 294.4 W.
                double tempFactor = 1.0 + specs.TemperatureCoefficient * (T_c - 25.0);
                double eff = specs.ReferenceEfficiency * Math.Max(0.1, tempFactor);
                
                double p_out = I * area_m2 * eff; // Watts
                
                // Summing watts and dividing by 1000 gives kWh only when each sample covers one
                // hour.
                totalEnergy += p_out;
                maxPow = Math.Max(maxPow, p_out);
                effSum += eff;
                
                result.HourlyYield_Wh.Add(p_out);
            }

            result.TotalEnergy_kWh = totalEnergy / 1000.0;
            result.PeakPower_W = maxPow;
            // Dividing by at least 1 makes an empty series return 0 instead of NaN.
            result.AverageEfficiency = effSum / Math.Max(1, absorbedShortwave_Wm2.Length);

            return result;
        }
    }
}
