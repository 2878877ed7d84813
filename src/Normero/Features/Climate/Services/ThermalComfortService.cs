/*
 * Computes outdoor and indoor thermal comfort figures from air temperature, radiant temperature,
 * wind speed and relative humidity given as a fraction from 0 to 1. ComputeUTCI checks the input
 * range, floors the wind speed and derives vapour pressure before it evaluates a large regression
 * polynomial and looks up a category. ComputePMV clamps its inputs, seeds a clothing temperature
 * from OperativeTemperature, refines it by iteration and turns the resulting heat balance into PMV
 * and PPD. ComputeStressIndices combines heat index, wind chill and humidex, and
 * ComputeAdaptiveComfort derives a neutral temperature with its comfort bands. The class holds no
 * fields, so calls share no state, and most invalid inputs come back as NaN rather than as
 * exceptions.
 */
using System;

namespace Normero.Features.Climate.Services
{
    /// <summary>
    /// Implements advanced thermal comfort metrics for outdoor environments.
    /// </summary>
    public class ThermalComfortService
    {
        /// <summary>
        /// Bundles the UTCI value in °C, the radiant temperature passed in and its stress label;
        /// when inputs are rejected, UTCI is NaN and Category reads Out of Range.
        /// </summary>
        public struct ThermalComfortResult
        {
            public double UTCI { get; set; }
            /// <summary>
            /// Echoes the caller's Tmrt_C unchanged, on the out-of-range path as well.
            /// </summary>
            public double Tmrt_C { get; set; }
            public string Category { get; set; }
        }

        /// <summary>
        /// Computes Universal Thermal Climate Index (UTCI) using the 6th order polynomial regression.
        /// Applicable across range: Ta -50°C to 50°C, Tmrt-30 to 70°C, Va 0.5 to 17m/s, Pa 0 to 5kPa
        /// </summary>
        public ThermalComfortResult ComputeUTCI(double Ta_C, double Tmrt_C, double windSpeed_10m_ms, double relativeHumidity_0_1)
        {
            // Calculate D_Tr = Tmrt - Ta
            double d_tr = Tmrt_C - Ta_C;

            // Validate UTCI specified bounds
            if (Ta_C < -50.0 || Ta_C > 50.0 || d_tr < -30.0 || d_tr > 70.0)
            {
                // Only air temperature and the radiant-minus-air difference are checked; wind and
                // humidity are not. For example, Ta 20 °C with Tmrt 95 °C gives d_tr 75, which is
                // above 70, so NaN is returned and the polynomial is skipped.
                return new ThermalComfortResult { UTCI = double.NaN, Tmrt_C = Tmrt_C, Category = "Out of Range" };
            }

            // Clamp the wind speed to the lower bound of the polynomial's range.
            double vel = AdjustWindTo1_1m(windSpeed_10m_ms);

            // Calculate vapor pressure Pa in kPa from RH [0-1]
            double pa_pr = VapourPressure_kPa(Ta_C, relativeHumidity_0_1);

            // Compute UTCI index
            double utci = UtciPolynomial(Ta_C, d_tr, vel, pa_pr);

            // d_tr, the floored wind and the vapour pressure must all be ready before
            // UtciPolynomial runs, and the category is taken from the finished value, so a NaN
            // from the polynomial would also map to Out of Range.
            return new ThermalComfortResult
            {
                UTCI = utci,
                Tmrt_C = Tmrt_C,
                Category = ClassifyUTCI(utci)
            };
        }

        /// <summary>
        /// Maps UTCI temperatures to standard thermal stress categories.
        /// </summary>
        public string ClassifyUTCI(double utci)
        {
            // NaN must be caught first because every comparison below is false for NaN, so it
            // would otherwise fall through to Extreme Cold Stress.
            if (double.IsNaN(utci)) return "Out of Range";

            // Thresholds run from hottest downwards with strict greater-than, so each value lands
            // in the first band it exceeds: 30 gives Moderate Heat Stress, while exactly 26 falls
            // to No Thermal Stress.
            if (utci > 46.0) return "Extreme Heat Stress";
            if (utci > 38.0) return "Very Strong Heat Stress";
            if (utci > 32.0) return "Strong Heat Stress";
            if (utci > 26.0) return "Moderate Heat Stress";
            // The neutral band runs from just above 9 up to 26 inclusive; exactly 9 is reported as
            // Slight Cold Stress.
            if (utci > 9.0) return "No Thermal Stress";
            if (utci > 0.0) return "Slight Cold Stress";
            if (utci > -13.0) return "Moderate Cold Stress";
            if (utci > -27.0) return "Strong Cold Stress";
            if (utci > -40.0) return "Very Strong Cold Stress";
            return "Extreme Cold Stress";
        }

        // --- Helper Equations ---

        /// <summary>
        /// Calculates vapor pressure in kPa given temperature in °C and fraction relative humidity [0,1].
        /// Uses Tetens formula.
        /// </summary>
        private static double VapourPressure_kPa(double Ta_C, double RH_0_1)
        {
            // Saturation pressure in hPa at Ta; at 0 °C the exponent is zero, which gives 6.107
            // hPa.
            double pa_hpa = 6.107 * Math.Pow(10.0, 7.5 * Ta_C / (237.3 + Ta_C));
            // Scales by relative humidity and divides by ten, so 0 °C at RH 0.5 yields 0.30535
            // kPa. RH is not clamped here, so values outside 0 to 1 pass straight into the
            // polynomial.
            return RH_0_1 * pa_hpa / 10.0; // convert hPa to kPa
        }

        /// <summary>
        /// Clamps the wind speed to the polynomial's lower bound of 0.5 m/s.
        /// </summary>
        private static double AdjustWindTo1_1m(double va_10m)
        {
            // Speeds below 0.5 m/s, including negative ones, become 0.5. Faster speeds, even those
            // above 17 m/s, are returned as given, and no height change is applied.
            return Math.Max(0.5, va_10m);
        }

        /// <summary>
        /// Applies a power-law vertical wind profile adjustment (exponent 0.2) from 10 meters down to 1.1 meters.
        /// </summary>
        public static double WindAt1_1m(double va_10m)
        {
            // The profile factor (1.1/10)^0.2 is about 0.643, so 5 m/s at 10 m becomes roughly
            // 3.22 m/s.
            double va = va_10m * Math.Pow(1.1 / 10.0, 0.2);
            // Floors the result at 0.1 m/s, which takes effect for 10 m speeds below about 0.156
            // m/s.
            return Math.Max(0.1, va);
        }

        /// <summary>
        /// UTCI 6th order polynomial. Inputs: ta (°C), d_tr (°C), vel (m/s), pa_pr (kPa).
        /// </summary>
        private static double UtciPolynomial(double ta, double d_tr, double vel, double pa_pr)
        {
            // Each input's powers are built once by repeated multiplication, so the long sum below
            // reuses them instead of calling Math.Pow for every term.
            double ta2 = ta * ta;
            double ta3 = ta2 * ta;
            double ta4 = ta3 * ta;
            double ta5 = ta4 * ta;
            double ta6 = ta5 * ta;

            double vel2 = vel * vel;
            double vel3 = vel2 * vel;
            double vel4 = vel3 * vel;
            double vel5 = vel4 * vel;
            double vel6 = vel5 * vel;

            double d_tr2 = d_tr * d_tr;
            double d_tr3 = d_tr2 * d_tr;
            double d_tr4 = d_tr3 * d_tr;
            double d_tr5 = d_tr4 * d_tr;
            double d_tr6 = d_tr5 * d_tr;


            double pa_pr2 = pa_pr * pa_pr;
            double pa_pr3 = pa_pr2 * pa_pr;
            double pa_pr4 = pa_pr3 * pa_pr;
            double pa_pr5 = pa_pr4 * pa_pr;
            double pa_pr6 = pa_pr5 * pa_pr;

            // UTCI is returned as air temperature plus an offset polynomial in ta, vel, d_tr and
            // pa_pr, with terms of total degree up to six, grouped by rising power of pa_pr and
            // then d_tr. Each coefficient must stay paired with its own monomial, since moving or
            // dropping one term shifts every result. Inputs outside the ranges in the summary are
            // extrapolated without any warning.
            return ta + (0.607562052    ) +
                (-0.0227712343  ) *  ta +
                (0.000806470249) *  ta2 +
                (-0.000154271372) * ta3 +
                (-0.00000324651735) * ta4 +
                (0.0000000732602852) * ta5 +
                (0.00000000135959073) * ta6 +
                (-2.2583652   ) *  vel +
                (0.0880326035 ) *  ta * vel +
                (0.00216844454) *  ta2 * vel +
                (-0.0000153347087) * ta3 * vel +
                (-0.000000572983704) * ta4 * vel +
                (-0.0000000025509) * ta5 * vel +
                (-0.751269505 ) *  vel2 +
                (-0.00408350271) * ta * vel2 +
                (-0.0000521670675) * ta2 * vel2 +
                (0.00000194544667) * ta3 * vel2 +
                (0.0000000114099531) * ta4 * vel2 +
                (0.158137256  ) *  vel3 +
                (-0.0000657263143) * ta * vel3 +
                (0.000000222697524) * ta2 * vel3 +
                (-0.0000000416117031) * ta3 * vel3 +
                (-0.0127762753) * vel4 +
                (0.00000966891875) * ta * vel4 +
                (0.00000000252785852) * ta2 * vel4 +
                (0.000456306672) * vel5 +
                (-0.000000174202546) * ta * vel5 +
                (-0.00000591491269) * vel6 +
                (0.398374029  ) *  d_tr +
                (0.000183945314) * ta * d_tr +
                (-0.00017375451) * ta2 * d_tr +
                (-0.000000760781159) * ta3 * d_tr +
                (0.0000000377830287) * ta4 * d_tr +
                (0.000000000543079673) * ta5 * d_tr +
                (-0.0200518269) * vel * d_tr +
                (0.000892859837) * ta * vel * d_tr +
                (0.00000345433048) * ta2 * vel * d_tr +
                (-0.000000377925774) * ta3 * vel * d_tr +
                (-0.00000000169699377) * ta4 * vel * d_tr +
                (0.000169992415) * vel2 * d_tr +
                (-0.0000499204314) * ta * vel2 * d_tr +
                (0.000000247417178) * ta2 * vel2 * d_tr +
                (0.0000000107596466) * ta3 * vel2 * d_tr +
                (0.0000849242932) * vel3 * d_tr +
                (0.00000135191328) * ta * vel3 * d_tr +
                (-0.00000000621531254) * ta2 * vel3 * d_tr +
                (-0.00000499410301) * vel4 * d_tr +
                (-0.0000000189489258) * ta * vel4 * d_tr +
                (0.0000000815300114) * vel5 * d_tr +
                (0.00075504309) * d_tr2 +
                (-0.0000565095215) * ta * d_tr2 +
                (-0.000000452166564) * ta2 * d_tr2 +
                (0.0000000246688878) * ta3 * d_tr2 +
                (0.000000000242674348) * ta4 * d_tr2 +
                (0.00015454725) * vel * d_tr2 +
                (0.0000052411097) * ta * vel * d_tr2 +
                (-0.0000000875874982) * ta2 * vel * d_tr2 +
                (-0.00000000150743064) * ta3 * vel * d_tr2 +
                (-0.0000156236307) * vel2 * d_tr2 +
                (-0.000000133895614) * ta * vel2 * d_tr2 +
                (0.00000000249709824) * ta2 * vel2 * d_tr2 +
                (0.000000651711721) * vel3 * d_tr2 +
                (0.00000000194960053) * ta * vel3 * d_tr2 +
                (-0.0000000100361113) * vel4 * d_tr2 +
                (-0.0000121206673) * d_tr3 +
                (-0.000000218203660) * ta * d_tr3 +
                (0.00000000751269482) * ta2 * d_tr3 +
                (0.0000000000979063848) * ta3 * d_tr3 +
                (0.00000125006734) * vel * d_tr3 +
                (-0.00000000181584736) * ta * vel * d_tr3 +
                (-0.000000000352197671) * ta2 * vel * d_tr3 +
                (-0.0000000336514630) * vel2 * d_tr3 +
                (0.000000000135908359) * ta * vel2 * d_tr3 +
                (0.000000000417032620) * vel3 * d_tr3 +
                (-0.00000000130369025) * d_tr4 +
                (0.000000000413908461) * ta * d_tr4 +
                (0.00000000000922652254) * ta2 * d_tr4 +
                (-0.000000005082203840) * vel * d_tr4 +
                (-0.0000000000224730961) * ta * vel * d_tr4 +
                (0.000000000117139133) * vel2 * d_tr4 +
                (0.000000000662154879) * d_tr5 +
                (0.000000000000403863260) * ta * d_tr5 +
                (0.00000000000195087203) * vel * d_tr5 +
                (-0.00000000000473602469) * d_tr6 +
                (5.12733497  ) *  pa_pr +
                (-0.312788561 ) *  ta * pa_pr +
                (-0.0196701861) *  ta2 * pa_pr +
                (0.00099969087) *  ta3 * pa_pr +
                (0.00000951738512) * ta4 * pa_pr +
                (-0.000000466426341) * ta5 * pa_pr +
                (0.548050612   ) *  vel * pa_pr +
                (-0.00330552823) * ta * vel * pa_pr +
                (-0.0016411944 ) *  ta2 * vel * pa_pr +
                (-0.00000516670694) * ta3 * vel * pa_pr +
                (0.000000952692432) * ta4 * vel * pa_pr +
                (-0.0429223622 ) *  vel2 * pa_pr +
                (0.00500845667 ) *  ta * vel2 * pa_pr +
                (0.00000100601257) * ta2 * vel2 * pa_pr +
                (-0.00000181748644) * ta3 * vel2 * pa_pr +
                (-0.00125813502) * vel3 * pa_pr +
                (-0.000179330391) * ta * vel3 * pa_pr +
                (0.00000234994441) * ta2 * vel3 * pa_pr +
                (0.000129735808) * vel4 * pa_pr +
                (0.0000012906487) * ta * vel4 * pa_pr +
                (-0.00000228558686) * vel5 * pa_pr +
                (-0.0369476348) * d_tr * pa_pr +
                (0.00162325322) * ta * d_tr * pa_pr +
                (-0.0000314279680) * ta2 * d_tr * pa_pr +
                (0.00000259835559) * ta3 * d_tr * pa_pr +
                (-0.0000000477136523) * ta4 * d_tr * pa_pr +
                (0.0086420339) * vel * d_tr * pa_pr +
                (-0.000687405181) * ta * vel * d_tr * pa_pr +
                (-0.00000913863872) * ta2 * vel * d_tr * pa_pr +
                (0.000000515916806) * ta3 * vel * d_tr * pa_pr +
                (-0.0000359217476) * vel2 * d_tr * pa_pr +
                (0.0000328696511) * ta * vel2 * d_tr * pa_pr +
                (-0.000000710542454) * ta2 * vel2 * d_tr * pa_pr +
                (-0.0000124382300) * vel3 * d_tr * pa_pr +
                (-0.00000000738584400) * ta * vel3 * d_tr * pa_pr +
                (0.000000220609296) * vel4 * d_tr * pa_pr +
                (-0.000732469180) * d_tr2 * pa_pr +
                (-0.0000187381964) * ta * d_tr2 * pa_pr +
                (0.00000480925239) * ta2 * d_tr2 * pa_pr +
                (-0.0000000875492040) * ta3 * d_tr2 * pa_pr +
                (0.0000277862930) * vel * d_tr2 * pa_pr +
                (-0.00000506004592) * ta * vel * d_tr2 * pa_pr +
                (0.000000114325367) * ta2 * vel * d_tr2 * pa_pr +
                (0.00000253016723) * vel2 * d_tr2 * pa_pr +
                (-0.0000000172857035) * ta * vel2 * d_tr2 * pa_pr +
                (-0.0000000395079398) * vel3 * d_tr2 * pa_pr +
                (-0.000000359413173) * d_tr3 * pa_pr +
                (0.000000704388046) * ta * d_tr3 * pa_pr +
                (-0.0000000189309167) * ta2 * d_tr3 * pa_pr +
                (-0.000000479768731) * vel * d_tr3 * pa_pr +
                (0.00000000796079978) * ta * vel * d_tr3 * pa_pr +
                (0.00000000162897058) * vel2 * d_tr3 * pa_pr +
                (0.0000000394367674) * d_tr4 * pa_pr +
                (-0.00000000118566247) * ta * d_tr4 * pa_pr +
                (0.000000000334678041) * vel * d_tr4 * pa_pr +
                (-0.000000000115606447) * d_tr5 * pa_pr +
                (-2.80626406) * pa_pr2 +
                (0.548712484) * ta * pa_pr2 +
                (-0.00399428410) * ta2 * pa_pr2 +
                (-0.000954009191) * ta3 * pa_pr2 +
                (0.0000193090978) * ta4 * pa_pr2 +
                (-0.308806365) * vel * pa_pr2 +
                (0.0116952364) * ta * vel * pa_pr2 +
                (0.000495271903) * ta2 * vel * pa_pr2 +
                (-0.0000190710882) * ta3 * vel * pa_pr2 +
                (0.00210787756) * vel2 * pa_pr2 +
                (-0.000698445738) * ta * vel2 * pa_pr2 +
                (0.0000230109073) * ta2 * vel2 * pa_pr2 +
                (0.000417856590) * vel3 * pa_pr2 +
                (-0.0000127043871) * ta * vel3 * pa_pr2 +
                (-0.00000304620472) * vel4 * pa_pr2 +
                (0.0514507424) * d_tr * pa_pr2 +
                (-0.00432510997) * ta * d_tr * pa_pr2 +
                (0.0000899281156) * ta2 * d_tr * pa_pr2 +
                (-0.000000714663943) * ta3 * d_tr * pa_pr2 +
                (-0.000266016305) * vel * d_tr * pa_pr2 +
                (0.000263789586) * ta * vel * d_tr * pa_pr2 +
                (-0.00000701199003) * ta2 * vel * d_tr * pa_pr2 +
                (-0.000106823306) * vel2 * d_tr * pa_pr2 +
                (0.00000361341136) * ta * vel2 * d_tr * pa_pr2 +
                (0.000000229748967) * vel3 * d_tr * pa_pr2 +
                (0.000304788893) * d_tr2 * pa_pr2 +
                (-0.0000642070836) * ta * d_tr2 * pa_pr2 +
                (0.00000116257971) * ta2 * d_tr2 * pa_pr2 +
                (0.00000768023384) * vel * d_tr2 * pa_pr2 +
                (-0.000000547446896) * ta * vel * d_tr2 * pa_pr2 +
                (-0.0000000359937910) * vel2 * d_tr2 * pa_pr2 +
                (-0.00000436497725) * d_tr3 * pa_pr2 +
                (0.000000168737969) * ta * d_tr3 * pa_pr2 +
                (0.0000000267489271) * vel * d_tr3 * pa_pr2 +
                (0.00000000323926897) * d_tr4 * pa_pr2 +
                (-0.0353874123) * pa_pr3 +
                (-0.221201190) * ta * pa_pr3 +
                (0.0155126038) * ta2 * pa_pr3 +
                (-0.000263917279) * ta3 * pa_pr3 +
                (0.0453433455) * vel * pa_pr3 +
                (-0.00432943862) * ta * vel * pa_pr3 +
                (0.000145389826) * ta2 * vel * pa_pr3 +
                (0.000217508610) * vel2 * pa_pr3 +
                (-0.0000666724702) * ta * vel2 * pa_pr3 +
                (0.0000333217140) * vel3 * pa_pr3 +
                (-0.00226921615) * d_tr * pa_pr3 +
                (0.000380261982) * ta * d_tr * pa_pr3 +
                (-0.00000000545314314) * ta2 * d_tr * pa_pr3 +
                (-0.000796355448) * vel * d_tr * pa_pr3 +
                (0.0000253458034) * ta * vel * d_tr * pa_pr3 +
                (-0.00000631223658) * vel2 * d_tr * pa_pr3 +
                (0.000302122035) * d_tr2 * pa_pr3 +
                (-0.00000477403547) * ta * d_tr2 * pa_pr3 +
                (0.00000173825715) * vel * d_tr2 * pa_pr3 +
                (-0.000000409087898) * d_tr3 * pa_pr3 +
                (0.614155345) * pa_pr4 +
                (-0.0616755931) * ta * pa_pr4 +
                (0.00133374846) * ta2 * pa_pr4 +
                (0.00355375387) * vel * pa_pr4 +
                (-0.000513027851) * ta * vel * pa_pr4 +
                (0.000102449757) * vel2 * pa_pr4 +
                (-0.00148526421) * d_tr * pa_pr4 +
                (-0.00004114691830) * ta * d_tr * pa_pr4 +
                (-0.00000680434415) * vel * d_tr * pa_pr4 +
                (-0.00000977675906) * d_tr2 * pa_pr4 +
                (0.0882773108) * pa_pr5 +
                (-0.00301859306) * ta * pa_pr5 +
                (0.00104452989) * vel * pa_pr5 +
                (0.000247090539) * d_tr * pa_pr5 +
                (0.00148348065) * pa_pr6;
        }

        /// <summary>
        /// Calculates operative temperature using the DIN EN ISO 7730 standard.
        /// </summary>
        /// <param name="Ta_C">Air temperature (C)</param>
        /// <param name="Tr_C">Mean radiant temperature (C)</param>
        /// <param name="va_ms">Relative air speed (m/s)</param>
        public static double OperativeTemperature(double Ta_C, double Tr_C, double va_ms)
        {
            // Converts to kelvin because the radiative coefficient depends on the cube of the
            // absolute mean temperature; the convective coefficient is the larger of a natural
            // term from the temperature difference and a forced term from air speed, with negative
            // speed treated as zero.
            double ta_k = Ta_C + 273.15;
            double tr_k = Tr_C + 273.15;

            // Mean temperature
            double t_mean = (ta_k + tr_k) / 2.0;
            // Calculate radiative heat transfer coefficient
            double hr = 4.0 * 0.97 * 5.67e-8 * t_mean * t_mean * t_mean; // sigma * em * t_mean^3 approx

            // Calculate convective heat transfer coefficient
            double hc = Math.Max(2.38 * Math.Pow(Math.Abs(Ta_C - Tr_C), 0.25), 12.1 * Math.Sqrt(Math.Max(va_ms, 0.0)));

            // Operative temperature
            double op_temp = (hc * Ta_C + hr * Tr_C) / (hc + hr);
            // Weights each temperature by its heat transfer coefficient, so equal Ta and Tr return
            // that same temperature. For Ta 20, Tr 30 and va 0.1, hr is about 5.83 and hc is the
            // natural 4.23 rather than the forced 3.83, giving about 25.8 °C.
            return op_temp;
        }

        /// <summary>
        /// Holds PMV capped at ±4, PPD in percent and the label from ClassifyPMV.
        /// </summary>
        public struct PmvResult
        {
            public double PMV { get; set; }
            public double PPD { get; set; }
            public string Category { get; set; }
        }

        /// <summary>
        /// Calculates PMV and PPD using ISO 7730 algorithm.
        /// </summary>
        public PmvResult ComputePMV(double Ta_C, double Tr_C, double va_ms, double rh_0_1, double met, double clo)
        {
            // Inputs are clamped rather than rejected: met below 0.8 is treated as 0.8, clo above
            // 2 as 2, negative air speed as still air, and humidity is kept within 0 to 1.
            met = Math.Clamp(met, 0.8, 5.0);
            clo = Math.Clamp(clo, 0.0, 2.0);
            va_ms = Math.Max(0.0, va_ms);
            rh_0_1 = Math.Clamp(rh_0_1, 0.0, 1.0);

            // Water vapour partial pressure, where the factor 100 turns the fraction into a
            // percentage for the exponential saturation term; at 20 °C and RH 0.5 this is about
            // 1169 Pa, the unit the loss terms below expect.
            double pa = rh_0_1 * 100.0 * 10.0 * Math.Exp(16.6536 - 4030.183 / (Ta_C + 235.0));
            // Clothing insulation at 0.155 per clo, so 1 clo gives 0.155.
            double icl = 0.155 * clo;
            // Scales met by 58.15; mw is set equal to m, so no external work is subtracted
            // anywhere below.
            double m = met * 58.15;
            double mw = m;

            // The clothing area factor switches formula at icl 0.078; at 1 clo (icl 0.155) it is
            // 1.05 + 0.645·0.155 ≈ 1.15.
            double fcl = icl <= 0.078 ? 1.0 + 1.29 * icl : 1.05 + 0.645 * icl;
            // Forced-convection coefficient from air speed; still air gives zero, so the
            // natural-convection value wins each comparison below.
            double hcf = 12.1 * Math.Sqrt(va_ms);

            // The loop and the back-conversion of tcl both use 273, so these offsets must change
            // together.
            double taa = Ta_C + 273.0;
            double tra = Tr_C + 273.0;

            // The operative temperature only seeds the first guess for the clothing surface; the
            // iteration refines it.
            double op_temp = OperativeTemperature(Ta_C, Tr_C, va_ms);
            // Initial clothing temperature in kelvin; more insulation shrinks its shift away from
            // air temperature.
            double tcla = taa + (35.5 - op_temp) / (3.5 * icl + 0.1);

            // p1 to p5 stay constant through the loop: p2 and p3 scale radiation and convection by
            // icl·fcl, p4 ties convection to air temperature, and p5 gathers the terms that do not
            // depend on clothing temperature.
            double p1 = icl * fcl;
            double p2 = p1 * 3.96;
            double p3 = p1 * 100.0;
            double p4 = p1 * taa;
            double p5 = 308.7 - 0.028 * mw + p2 * Math.Pow(tra / 100.0, 4.0);
            // xn and xf hold clothing temperature in kelvin divided by 100; xf starts at twice xn,
            // so the convergence test fails at the start and the loop body runs.
            double xn = tcla / 100.0;
            double xf = tcla / 50.0;
            double hcn;

            // Each pass averages the previous guess with the new estimate to damp oscillation and
            // recomputes convection as the larger of forced and natural. The loop stops once
            // successive values differ by at most 0.00015, or after 150 passes, in which case the
            // last xn is used as it stands.
            for (int i = 0; i < 150 && Math.Abs(xn - xf) > 0.00015; i++) {
                xf = (xf + xn) / 2.0;
                double hcn_val = 2.38 * Math.Pow(Math.Abs(100.0 * xf - taa), 0.25);
                hcn = hcf > hcn_val ? hcf : hcn_val;
                xn = (p5 + p4 * hcn - p2 * Math.Pow(xf, 4.0)) / (100.0 + p3 * hcn);
            }

            double tcl = 100.0 * xn - 273.0;

            // Heat flows
            double hcn_val2 = 2.38 * Math.Pow(Math.Abs(tcl - Ta_C), 0.25);
            // Recomputed with the final tcl so the convective loss uses the converged surface
            // temperature.
            double hc = hcf > hcn_val2 ? hcf : hcn_val2;

            // The six loss terms follow the ISO 7730 heat balance: skin diffusion, sweating,
            // latent and dry respiration, radiation from the clothing surface, and convection.
            // Each uses pa, m or the converged xn and tcl.
            double hl1 = 0.00305 * (5733.0 - 6.99 * mw - pa);
            // The sweating loss applies only when mw exceeds 58.15, which is exactly when met is
            // above 1.
            double hl2 = mw > 58.15 ? 0.42 * (mw - 58.15) : 0.0;
            double hl3 = 0.000017 * m * (5867.0 - pa);
            double hl4 = 0.0014 * m * (34.0 - Ta_C);
            double hl5 = 3.96 * fcl * (Math.Pow(xn, 4.0) - Math.Pow(tra / 100.0, 4.0));
            double hl6 = fcl * hc * (tcl - Ta_C);

            // The sensitivity coefficient falls as metabolic rate rises; at met 1 (m 58.15) it is
            // 0.303·e^-2.093 + 0.028 ≈ 0.065.
            double ts = 0.303 * Math.Exp(-0.036 * m) + 0.028;
            double thermal_load = mw - hl1 - hl2 - hl3 - hl4 - hl5 - hl6;
            double pmv = ts * (thermal_load);
            // Capping at ±4 bounds the PMV passed into the PPD formula and the category.
            pmv = Math.Max(-4.0, Math.Min(4.0, pmv));

            // PPD is 5 % at PMV 0 and the same for either sign; PMV 1 gives 100 − 95·e^-0.2514 ≈
            // 26.1 %, and the ±4 cap gives almost 100 %.
            double ppd = 100.0 - 95.0 * Math.Exp(-0.03353 * Math.Pow(pmv, 4.0) - 0.2179 * pmv * pmv);

            return new PmvResult
            {
                PMV = pmv,
                PPD = ppd,
                Category = ClassifyPMV(pmv)
            };
        }

        /// <summary>
        /// Maps PMV [-3, 3] categories to standard classifications.
        /// </summary>
        public string ClassifyPMV(double pmv)
        {
            // NaN is tested first because it fails every comparison and would otherwise reach Hot.
            if (double.IsNaN(pmv)) return "Out of Range";
            // Values exactly on a boundary go to the class nearer Neutral, because negative bounds
            // use < and positive ones use <=: −0.5 and 0.5 are Neutral, −1.5 is Slightly Cool and
            // 2.5 is Warm.
            if (pmv < -2.5) return "Cold";
            if (pmv < -1.5) return "Cool";
            if (pmv < -0.5) return "Slightly Cool";
            if (pmv <= 0.5) return "Neutral";
            if (pmv <= 1.5) return "Slightly Warm";
            if (pmv <= 2.5) return "Warm";
            return "Hot";
        }

        /// <summary>
        /// Any of the three index values can be NaN when its own validity test fails;
        /// HumidexCategory then reads No Discomfort.
        /// </summary>
        public struct StressIndicesResult
        {
            public double HeatIndex_C { get; set; }
            public double WindChill_C { get; set; }
            public double Humidex_C { get; set; }
            public string HumidexCategory { get; set; }
        }

        /// <summary>
        /// Calculates secondary stress indices.
        /// </summary>
        public StressIndicesResult ComputeStressIndices(double Ta_C, double rh_0_1, double windSpeed_10m_ms)
        {
            // The three indices are computed independently; wind chill takes the 10 m wind
            // unchanged, without the WindAt1_1m adjustment.
            double heatIndex = ComputeHeatIndex(Ta_C, rh_0_1);
            double windChill = ComputeWindChill(Ta_C, windSpeed_10m_ms);
            double humidex = ComputeHumidex(Ta_C, rh_0_1);

            return new StressIndicesResult
            {
                HeatIndex_C = heatIndex,
                WindChill_C = windChill,
                Humidex_C = humidex,
                HumidexCategory = ClassifyHumidex(humidex)
            };
        }

        public double ComputeHeatIndex(double Ta_C, double rh_0_1)
        {
            // Valid for T >= 80F (26.7C) and RH >= 40%
            double rhPercent = rh_0_1 * 100.0;
            // Below 26.7 °C or 40 % humidity the result is NaN rather than the air temperature.
            if (Ta_C < 26.7 || rhPercent < 40.0) return double.NaN;

            double T = Ta_C;
            // The regression works in °C and percent humidity; at 30 °C and 60 % the terms sum to
            // about 32.8 °C.
            return -8.78469475556 + 1.61139411 * T + 2.33854883889 * rhPercent + -0.14611605 * T * rhPercent + -0.012308094 * T * T + -0.0164248277778 * rhPercent * rhPercent + 0.002211732 * T * T * rhPercent + 0.00072546 * T * rhPercent * rhPercent + -0.000003582 * T * T * rhPercent * rhPercent;
        }

        public double ComputeWindChill(double Ta_C, double windSpeed_10m_ms)
        {
            // Valid for T <= 10C and w >= 1.3 m/s (4.8 kph)
            if (Ta_C > 10.0 || windSpeed_10m_ms < 1.3) return double.NaN;

            // The formula expects km/h, so m/s is multiplied by 3.6; at −10 °C and 5 m/s (18 km/h)
            // the result is about −17.4 °C.
            double v_kmh = windSpeed_10m_ms * 3.6;
            return 13.12 + 0.6215 * Ta_C - 11.37 * Math.Pow(v_kmh, 0.16) + 0.3965 * Ta_C * Math.Pow(v_kmh, 0.16);
        }

        public double ComputeHumidex(double Ta_C, double rh_0_1)
        {
            // Valid for T >= 15C
            if (Ta_C < 15.0) return double.NaN;

            // Dew point via the Magnus formula
            double alpha = 17.27 * Ta_C / (237.3 + Ta_C) + Math.Log(rh_0_1);
            // alpha adds ln(RH) to the temperature term, so RH 0 makes it negative infinity and
            // the humidex comes out NaN; at RH 1 the dew point equals Ta.
            double dewPoint_C = 237.3 * alpha / (17.27 - alpha);
            // Vapour pressure in hPa evaluated at the dew point; at 30 °C and RH 1 the dew point
            // of 30 gives about 42.5 hPa.
            double e = 6.112 * Math.Exp(17.67 * dewPoint_C / (dewPoint_C + 243.5));
            // Adds 0.5555 for each hPa above 10, so that example gives 30 + 0.5555·32.46 ≈ 48.0,
            // which is Dangerous Discomfort.
            return Ta_C + 0.5555 * (e - 10.0);
        }

        public string ClassifyHumidex(double humidex)
        {
            // NaN, including a humidex skipped below 15 °C, is reported as No Discomfort rather
            // than as out of range.
            if (double.IsNaN(humidex)) return "No Discomfort";
            // Bands include their lower edge and are checked from hottest downwards: exactly 30
            // gives Some Discomfort, while 29.9 gives No Discomfort.
            if (humidex >= 54.0) return "Heat Stroke Danger";
            if (humidex >= 45.0) return "Dangerous Discomfort";
            if (humidex >= 40.0) return "Great Discomfort";
            if (humidex >= 35.0) return "Evident Discomfort";
            if (humidex >= 30.0) return "Some Discomfort";
            return "No Discomfort";
        }

        /// <summary>
        /// Holds the neutral temperature, the 80 % and 90 % acceptability bands centred on it, and
        /// whether the given operative temperature lies inside the wider 80 % band.
        /// </summary>
        public struct AdaptiveComfortResult
        {
            public double NeutralTemperature_C { get; set; }
            public double UpperLimit80_C { get; set; }
            public double LowerLimit80_C { get; set; }
            public double UpperLimit90_C { get; set; }
            public double LowerLimit90_C { get; set; }
            public bool IsComfortable { get; set; }
        }

        public AdaptiveComfortResult ComputeAdaptiveComfort(double prevailingMeanOutdoor_C, double operativeTemp_C)
        {
            double t_rm = prevailingMeanOutdoor_C;
            // Adaptive neutral temperature from the prevailing mean outdoor temperature
            double t_n = 17.8 + 0.31 * t_rm;

            // The 80 % band is ±3.5 °C and the 90 % band ±2.5 °C; a prevailing mean of 20 °C gives
            // t_n 24.0, with bands of 20.5–27.5 and 21.5–26.5.
            double upper80 = t_n + 3.5;
            double lower80 = t_n - 3.5;
            double upper90 = t_n + 2.5;
            double lower90 = t_n - 2.5;

            // Comfort is judged only against the 80 % band, ends included, so 27.5 at t_n 24
            // counts as comfortable; the outdoor mean is not range-checked.
            bool comfortable = operativeTemp_C >= lower80 && operativeTemp_C <= upper80;

            return new AdaptiveComfortResult
            {
                NeutralTemperature_C = t_n,
                UpperLimit80_C = upper80,
                LowerLimit80_C = lower80,
                UpperLimit90_C = upper90,
                LowerLimit90_C = lower90,
                IsComfortable = comfortable
            };
        }
    }
}
