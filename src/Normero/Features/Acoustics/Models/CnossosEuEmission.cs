using System;

namespace Normero.Features.Acoustics.Models
{
    /// <summary>
    /// Line-source emission after CNOSSOS-EU (Directive (EU) 2015/996, Annex II). Every method
    /// returns a directional sound power per metre, L_W', in the 27 one-third-octave bands from
    /// 25 Hz to 10 kHz (index 16 = 1 kHz), unweighted, in dB re 1 pW/m.
    /// </summary>
    /// <remarks>
    /// The model is defined in the eight octave bands 63 Hz–8 kHz. Each octave's power is split
    /// evenly over its three one-third bands (−10·lg 3 dB each), and the three bands below 50 Hz
    /// take the 63 Hz octave level, since the model has no band there.
    /// </remarks>
    public static class CnossosEuEmission
    {
        private const int NumBands = 27;
        private const int NumOctaves = 8;

        // Reference speed of the road model (km/h) and its range of validity.
        private const double RoadRefSpeed = 70.0;
        private const double RoadMinSpeed = 20.0;
        private const double RoadMaxSpeed = 130.0;

        // Reference speed of the rail rolling spectrum (km/h).
        private const double RailRefSpeed = 100.0;
        private const double RailMinSpeed = 10.0;

        // Road coefficients per octave band 63 Hz–8 kHz (Appendix F, Table F-1).
        // Category 1: light motor vehicles.
        private static readonly double[] AR1 = { 79.7, 85.7, 84.5, 90.2, 97.3, 93.9, 84.1, 74.3 };
        private static readonly double[] BR1 = { 30.0, 41.5, 38.9, 25.7, 32.5, 37.2, 39.0, 40.0 };
        private static readonly double[] AP1 = { 94.5, 89.2, 88.0, 85.9, 84.2, 86.9, 83.3, 76.1 };
        private static readonly double[] BP1 = { -1.3, 7.2, 7.7, 8.0, 8.0, 8.0, 8.0, 8.0 };
        // Category 3: heavy vehicles.
        private static readonly double[] AR3 = { 87.0, 91.7, 94.1, 100.7, 100.8, 94.3, 87.1, 82.5 };
        private static readonly double[] BR3 = { 30.0, 33.5, 31.3, 25.4, 31.8, 37.1, 38.6, 40.6 };
        private static readonly double[] AP3 = { 104.4, 100.6, 101.7, 101.0, 100.1, 95.9, 91.3, 85.3 };
        private static readonly double[] BP3 = { 0.0, 3.0, 4.6, 5.0, 5.0, 5.0, 5.0, 5.0 };

        // Road surface correction ΔL = α_i + β·lg(v/v_ref) for rolling noise and min(α_i, 0) for
        // propulsion noise, light (1) and heavy (3) vehicles. "dense" is the reference surface
        // (dense asphalt concrete), so any name not listed here gets no correction.
        private static readonly double[] PorousAlpha1 = { 0.5, 3.3, 2.4, 3.2, -1.3, -3.5, -2.6, 0.5 };
        private const double PorousBeta1 = -6.5;
        private static readonly double[] PorousAlpha3 = { 0.9, 1.4, 1.8, -0.4, -5.2, -4.6, -3.0, -1.4 };
        private const double PorousBeta3 = 0.2;

        // Rail: sound power of one train pass at the reference speed on ballasted track, per
        // octave band. Rolling noise grows with 30·lg(v/v_ref); traction noise at constant speed
        // does not depend on speed.
        private static readonly double[] RailRollingRef = { 110.0, 115.0, 119.0, 123.0, 126.0, 124.0, 118.0, 110.0 };
        // Track transfer relative to ballasted track.
        private static readonly double[] SlabTrackDelta = { 1.0, 2.0, 3.0, 3.0, 2.0, 1.0, 0.0, 0.0 };
        private static readonly double[] EmbeddedTrackDelta = { 2.0, 2.0, 1.0, 0.0, -1.0, -2.0, -2.0, -2.0 };
        private static readonly double[] DieselTraction = { 112.0, 116.0, 118.0, 117.0, 114.0, 110.0, 104.0, 96.0 };
        private static readonly double[] ElectricTraction = { 100.0, 104.0, 108.0, 110.0, 110.0, 108.0, 104.0, 98.0 };

        /// <summary>
        /// Total road traffic emission: rolling and propulsion noise summed energetically.
        /// </summary>
        public static float[] ComputeLwPerMeter(double flow, double speed, double heavyRatio, string surface)
        {
            var rolling = ComputeLwRollingPerMeter(flow, speed, heavyRatio, surface);
            var propulsion = ComputeLwPropulsionPerMeter(flow, speed, heavyRatio, surface);
            var total = new float[NumBands];
            for (int i = 0; i < NumBands; i++)
                total[i] = (float)(10.0 * Math.Log10(Math.Pow(10, rolling[i] / 10.0) + Math.Pow(10, propulsion[i] / 10.0)));
            return total;
        }

        /// <summary>
        /// Rolling (tyre/road) noise: L_WR = A_R + B_R·lg(v/70) + ΔL_road, per vehicle category,
        /// turned into a line emission with 10·lg(Q/(1000·v)).
        /// </summary>
        /// <param name="flow">Vehicles per hour.</param>
        /// <param name="speed">Speed in km/h.</param>
        /// <param name="heavyFraction">Share of heavy vehicles, 0–1.</param>
        /// <param name="surface">Road surface name.</param>
        public static float[] ComputeLwRollingPerMeter(double flow, double speed, double heavyFraction, string surface)
        {
            double v = Math.Clamp(speed, RoadMinSpeed, RoadMaxSpeed);
            double lgV = Math.Log10(v / RoadRefSpeed);
            bool porous = IsPorous(surface);
            var oct = new double[NumOctaves];
            for (int k = 0; k < NumOctaves; k++)
            {
                double light = AR1[k] + BR1[k] * lgV + (porous ? PorousAlpha1[k] + PorousBeta1 * lgV : 0.0);
                double heavy = AR3[k] + BR3[k] * lgV + (porous ? PorousAlpha3[k] + PorousBeta3 * lgV : 0.0);
                oct[k] = RoadLine(light, heavy, flow, v, heavyFraction);
            }
            return ToThirdOctaves(oct);
        }

        /// <summary>
        /// Propulsion (engine, exhaust, transmission) noise: L_WP = A_P + B_P·(v−70)/70 + ΔL_road,
        /// per vehicle category, turned into a line emission with 10·lg(Q/(1000·v)).
        /// </summary>
        public static float[] ComputeLwPropulsionPerMeter(double flow, double speed, double heavyFraction, string surface)
        {
            double v = Math.Clamp(speed, RoadMinSpeed, RoadMaxSpeed);
            double dv = (v - RoadRefSpeed) / RoadRefSpeed;
            bool porous = IsPorous(surface);
            var oct = new double[NumOctaves];
            for (int k = 0; k < NumOctaves; k++)
            {
                double light = AP1[k] + BP1[k] * dv + (porous ? Math.Min(PorousAlpha1[k], 0.0) : 0.0);
                double heavy = AP3[k] + BP3[k] * dv + (porous ? Math.Min(PorousAlpha3[k], 0.0) : 0.0);
                oct[k] = RoadLine(light, heavy, flow, v, heavyFraction);
            }
            return ToThirdOctaves(oct);
        }

        /// <summary>
        /// Rail rolling noise from wheel/rail roughness: the pass spectrum at 100 km/h plus
        /// 30·lg(v/100) and the track's transfer, as a line emission of trainFlow trains per hour.
        /// </summary>
        /// <param name="trainFlow">Trains per hour.</param>
        /// <param name="maxSpeed">Train speed in km/h.</param>
        /// <param name="trackType">"ballast", "slab" or "embedded".</param>
        public static float[] ComputeRailLwRollingPerMeter(double trainFlow, double maxSpeed, string trackType)
        {
            double v = Math.Max(maxSpeed, RailMinSpeed);
            string track = (trackType ?? "").Trim().ToLowerInvariant();
            double[]? delta = track == "slab" ? SlabTrackDelta : track == "embedded" ? EmbeddedTrackDelta : null;
            var oct = new double[NumOctaves];
            for (int k = 0; k < NumOctaves; k++)
            {
                double lw = RailRollingRef[k] + 30.0 * Math.Log10(v / RailRefSpeed) + (delta != null ? delta[k] : 0.0);
                oct[k] = lw + LineTerm(trainFlow, v);
            }
            return ToThirdOctaves(oct);
        }

        /// <summary>
        /// Rail traction noise at constant speed: the pass spectrum of a diesel or electric
        /// traction unit, as a line emission of trainFlow trains per hour.
        /// </summary>
        /// <param name="trainType">"diesel" or "electric".</param>
        public static float[] ComputeRailLwTractionPerMeter(double trainFlow, double maxSpeed, string trainType)
        {
            double v = Math.Max(maxSpeed, RailMinSpeed);
            bool electric = (trainType ?? "").ToLowerInvariant().Contains("electric");
            var source = electric ? ElectricTraction : DieselTraction;
            var oct = new double[NumOctaves];
            for (int k = 0; k < NumOctaves; k++)
                oct[k] = source[k] + LineTerm(trainFlow, v);
            return ToThirdOctaves(oct);
        }

        private static bool IsPorous(string surface) =>
            (surface ?? "").Trim().ToLowerInvariant().Contains("porous");

        /// <summary>
        /// Energetic sum of light and heavy vehicles, each with its own share of the flow.
        /// </summary>
        private static double RoadLine(double lwLight, double lwHeavy, double flow, double v, double heavyFraction)
        {
            double h = Math.Clamp(heavyFraction, 0.0, 1.0);
            double e = Math.Pow(10, (lwLight + LineTerm(flow * (1.0 - h), v)) / 10.0)
                     + Math.Pow(10, (lwHeavy + LineTerm(flow * h, v)) / 10.0);
            return 10.0 * Math.Log10(Math.Max(e, 1e-10));
        }

        /// <summary>
        /// 10·lg(Q/(1000·v)): converts one vehicle's sound power into the power per metre of a
        /// steady stream of Q vehicles per hour at v km/h.
        /// </summary>
        private static double LineTerm(double perHour, double v)
        {
            if (perHour <= 0) return -200.0;
            return 10.0 * Math.Log10(perHour / (1000.0 * v));
        }

        private static float[] ToThirdOctaves(double[] octaves)
        {
            const double split = 4.771212547196624; // 10·lg 3
            var bands = new float[NumBands];
            for (int i = 0; i < 3; i++)
                bands[i] = (float)(octaves[0] - split);
            for (int k = 0; k < NumOctaves; k++)
                for (int j = 0; j < 3; j++)
                    bands[3 + 3 * k + j] = (float)(octaves[k] - split);
            return bands;
        }
    }
}
