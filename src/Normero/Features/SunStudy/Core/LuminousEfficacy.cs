namespace Normero.Features.SunStudy.Core
{
    /// <summary>
    /// Luminous efficacy constants used to convert
    /// radiant irradiance into illuminance (lux).
    ///
    /// Values:
    ///   - Direct beam from the sun: ~104 lm/W
    ///   - Overcast / cloudy diffuse sky: ~115 lm/W
    ///   - Clear-sky diffuse (CIEClear): ~150 lm/W
    ///
    /// A diffuse-sky Wm² read off an EPW/weather file is then converted as
    /// lux = Wm² × 150 if the sky model is CIEClear, otherwise × 115 — the
    /// sky model and the efficacy must be consistent so the denominator
    /// (open-horizontal reference used by DiffuseIrradiance) stays in
    /// matching units with the numerator (ray-weighted luminance value).
    /// </summary>
    public static class LuminousEfficacy
    {
        /// <summary>Direct-beam luminous efficacy (lm/W). Typical clear-midday value.</summary>
        public const double DirectBeamLmW = 104.0;

        /// <summary>CIE overcast (cloudy) sky diffuse luminous efficacy (lm/W).</summary>
        public const double OvercastSkyLmW = 115.0;

        /// <summary>CIE clear-sky diffuse luminous efficacy (lm/W).</summary>
        public const double ClearSkyLmW = 150.0;

        /// <summary>
        /// Beam efficacy with an elevation-dependent adjustment:
        /// 100 + 0.15·h lm/W for sun elevation h in degrees (clamped to 90°),
        /// and 0 when the sun is at or below the horizon.
        /// </summary>
        public static double DirectBeamEfficacy(double sunElevationDegrees)
        {
            // A sun at or below the horizon gives no beam efficacy, so the beam illuminance from
            // IrradianceToIlluminance becomes 0.
            if (sunElevationDegrees <= 0) return 0.0;
            if (sunElevationDegrees > 90) sunElevationDegrees = 90;
            // Worked example: at a sun elevation of 30° this gives 100 + 4.5 = 104.5 lm/W, and at
            // 90° it gives 113.5 lm/W.
            return 100.0 + 0.15 * sunElevationDegrees;
        }

        /// <summary>
        /// Diffuse-sky efficacy for the given CIE sky type. The caller then
        /// multiplies diffuse irradiance (Wm²) by this value to get diffuse
        /// illuminance (lux).
        /// </summary>
        /// <param name="type">Diffuse sky model (CIEClear or CIEOvercast).</param>
        /// <returns>Luminous efficacy of the diffuse component in lm/W.</returns>
        public static double DiffuseSkyEfficacy(DiffuseSkyModel.SkyType type)
        {
            // Any sky type other than clear uses the overcast efficacy.
            return type switch {
                DiffuseSkyModel.SkyType.CIEOvercast => OvercastSkyLmW,
                DiffuseSkyModel.SkyType.CIEClear    => ClearSkyLmW,
                _                                   => OvercastSkyLmW
            };
        }

        /// <summary>
        /// Radiant-to-luminous conversion: irradiance (Wm²) × efficacy (lm/W)
        /// = illuminance (lux). Exists purely for discoverability in callers.
        /// </summary>
        public static double IrradianceToIlluminance(double irradianceWm2, double efficacy_lm_W)
        {
            // A zero or negative input on either side gives 0 rather than a negative illuminance.
            if (irradianceWm2 <= 0 || efficacy_lm_W <= 0) return 0;
            return irradianceWm2 * efficacy_lm_W;
        }
    }
}
