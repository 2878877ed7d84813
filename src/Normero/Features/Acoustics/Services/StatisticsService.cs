using System;
using System.Linq;

namespace Normero.Features.Acoustics.Services
{
    /// <summary>
    /// Calculates Directive 2002/49/EC strategic indicators and A-weighted spectra.
    /// </summary>
    public class StatisticsService
    {
        public StatisticsService() { }

        /// <summary>
        /// Computes Lden (Day-Evening-Night) indicator.
        /// Lden = 10 * log10( (12/24)*10^(Ld/10) + (4/24)*10^((Le+5)/10) + (8/24)*10^((Ln+10)/10) )
        /// </summary>
        public double CalculateLden(double lDay, double lEvening, double lNight)
        {
            // The weights are the hour counts per period, 12, 4 and 8, which add up to 24. For
            // example, Ld = Le = Ln = 60 gives about 66.4 dB.
            double sum = 12.0 * Math.Pow(10, lDay / 10.0) +
                         4.0 * Math.Pow(10, (lEvening + 5.0) / 10.0) +
                         8.0 * Math.Pow(10, (lNight + 10.0) / 10.0);
            return 10.0 * Math.Log10(sum / 24.0);
        }

        public double PowerSum(params double[] levels)
        {
            // An empty input returns 0 dB, not silence (negative infinity).
            if (levels == null || levels.Length == 0) return 0;
            return 10 * Math.Log10(levels.Sum(L => Math.Pow(10, L / 10.0)));
        }

        /// <summary>
        /// Produces an A-weighted spectrum for reporting from a 27-band Linear spectrum.
        /// </summary>
        public float[] ApplyAWeighting(float[] spectrumLp)
        {
            // One weight per band, from 25 Hz to 10 kHz, with 0 dB at 1 kHz (index 16). Bands
            // beyond 27 stay at 0 in the result instead of keeping their input level.
            double[] aW = { -44.7, -39.4, -34.6, -30.2, -26.2, -22.5, -19.1, -16.1, -13.4, -10.9, -8.6, -6.6, -4.8, -3.2, -1.9, -0.8, 0, 0.6, 1.0, 1.2, 1.3, 1.2, 1.0, 0.5, -0.1, -1.1, -2.5 };
            float[] result = new float[spectrumLp.Length];
            for (int i = 0; i < Math.Min(spectrumLp.Length, aW.Length); i++)
            {
                result[i] = (float)(spectrumLp[i] + aW[i]);
            }
            return result;
        }
    }
}
