using System;

namespace Normero.Features.SunStudy.Core
{
    /// <summary>
    /// Higher-precision solar position, laid out as the solar position algorithm of Reda and
    /// Andreas: terrestrial time through ΔT, apparent longitude with nutation and aberration,
    /// apparent sidereal time, topocentric parallax and atmospheric refraction. The geometric
    /// longitude comes from the mean orbital elements (as in <see cref="SolarCalculator"/>), not
    /// from the full periodic tables, so results agree with the reference algorithm to a few
    /// thousandths of a degree.
    ///
    /// Same inputs and sign conventions as <see cref="SolarCalculator.Calculate"/>: local time,
    /// latitude and longitude in degrees (east positive), and tz in hours with local = UTC + tz.
    /// </summary>
    public static class SolarCalculatorSpa
    {
        /// <summary>Standard atmosphere used for refraction (mbar, °C).</summary>
        private const double PressureMbar = 1010.0;
        private const double TemperatureC = 10.0;

        public static SunPosition Calculate(DateTime dateTime, double latitude, double longitude, double timezoneOffset)
        {
            if (latitude < -90 || latitude > 90)
                throw new ArgumentOutOfRangeException(nameof(latitude), "Latitude must be between -90 and 90 degrees");
            if (longitude < -180 || longitude > 180)
                throw new ArgumentOutOfRangeException(nameof(longitude), "Longitude must be between -180 and 180 degrees");

            DateTime utc = dateTime.AddHours(-timezoneOffset);

            double jd = SolarCalculator.GetJulianDay(utc);
            double deltaT = DeltaTSeconds(utc.Year + (utc.Month - 0.5) / 12.0);
            double jde = jd + deltaT / 86400.0;

            // Julian centuries from J2000.0, in terrestrial (T) and universal (Tu) time.
            double T = (jde - 2451545.0) / 36525.0;
            double Tu = (jd - 2451545.0) / 36525.0;

            // Geometric mean longitude, mean anomaly and eccentricity of the Earth's orbit.
            double L0 = Normalize(280.46646 + T * (36000.76983 + T * 0.0003032));
            double M = Normalize(357.52911 + T * (35999.05029 - T * 0.0001537));
            double e = 0.016708634 - T * (0.000042037 + T * 0.0000001267);

            // Equation of centre, true longitude and radius vector (AU).
            double C = (1.914602 - T * (0.004817 + T * 0.000014)) * SinD(M)
                     + (0.019993 - T * 0.000101) * SinD(2 * M)
                     + 0.000289 * SinD(3 * M);
            double trueLongitude = L0 + C;
            double trueAnomaly = M + C;
            double R = 1.000001018 * (1 - e * e) / (1 + e * CosD(trueAnomaly));

            // Nutation in longitude and obliquity (principal terms, arcseconds).
            double omega = Normalize(125.04452 - 1934.136261 * T + 0.0020708 * T * T + T * T * T / 450000.0);
            double Lsun = Normalize(280.4665 + 36000.7698 * T);
            double Lmoon = Normalize(218.3165 + 481267.8813 * T);
            double deltaPsi = (-17.20 * SinD(omega) - 1.32 * SinD(2 * Lsun) - 0.23 * SinD(2 * Lmoon) + 0.21 * SinD(2 * omega)) / 3600.0;
            double deltaEps = (9.20 * CosD(omega) + 0.57 * CosD(2 * Lsun) + 0.10 * CosD(2 * Lmoon) - 0.09 * CosD(2 * omega)) / 3600.0;

            // True obliquity of the ecliptic.
            double eps0 = 23.0 + 26.0 / 60.0 + (21.448 - T * (46.8150 + T * (0.00059 - T * 0.001813))) / 3600.0;
            double eps = eps0 + deltaEps;

            // Apparent longitude: nutation plus annual aberration.
            double aberration = -20.4898 / (3600.0 * R);
            double lambda = trueLongitude + deltaPsi + aberration;

            // Geocentric right ascension and declination (ecliptic latitude taken as zero).
            double alpha = Normalize(SolarCalculator.RadToDeg(Math.Atan2(SinD(lambda) * CosD(eps), CosD(lambda))));
            double delta = SolarCalculator.RadToDeg(Math.Asin(SinD(eps) * SinD(lambda)));

            // Apparent sidereal time at Greenwich and local hour angle.
            double theta0 = 280.46061837 + 360.98564736629 * (jd - 2451545.0)
                          + Tu * Tu * (0.000387933 - Tu / 38710000.0);
            double nu = Normalize(theta0 + deltaPsi * CosD(eps));
            double H = Normalize(nu + longitude - alpha);

            // Topocentric correction for parallax (observer at sea level).
            double xi = 8.794 / (3600.0 * R);
            double u = SolarCalculator.RadToDeg(Math.Atan(0.99664719 * TanD(latitude)));
            double x = CosD(u);
            double y = 0.99664719 * SinD(u);
            double deltaAlpha = SolarCalculator.RadToDeg(Math.Atan2(-x * SinD(xi) * SinD(H), CosD(delta) - x * SinD(xi) * CosD(H)));
            double deltaTopo = SolarCalculator.RadToDeg(Math.Atan2((SinD(delta) - y * SinD(xi)) * CosD(deltaAlpha),
                                                   CosD(delta) - x * SinD(xi) * CosD(H)));
            double Htopo = H - deltaAlpha;

            // Topocentric elevation without refraction.
            double sinE0 = SinD(latitude) * SinD(deltaTopo) + CosD(latitude) * CosD(deltaTopo) * CosD(Htopo);
            double e0 = SolarCalculator.RadToDeg(Math.Asin(Math.Max(-1.0, Math.Min(1.0, sinE0))));

            // Atmospheric refraction, applied while the sun's upper limb can still be above the
            // horizon (sun radius plus horizontal refraction).
            double refraction = 0;
            if (e0 >= -(0.26667 + 0.5667))
                refraction = (PressureMbar / 1010.0) * (283.0 / (273.0 + TemperatureC))
                           * 1.02 / (60.0 * TanD(e0 + 10.3 / (e0 + 5.11)));
            double elevation = e0 + refraction;

            // Azimuth clockwise from north.
            double gamma = SolarCalculator.RadToDeg(Math.Atan2(SinD(Htopo),
                                               CosD(Htopo) * SinD(latitude) - TanD(deltaTopo) * CosD(latitude)));
            double azimuth = Normalize(gamma + 180.0);

            return new SunPosition
            {
                Azimuth = azimuth,
                Elevation = elevation,
                Direction = SolarCalculator.CalculateDirection(azimuth, elevation),
                DateTime = utc,
                Latitude = latitude,
                Longitude = longitude
            };
        }

        /// <summary>
        /// ΔT = TT − UT in seconds for a decimal year, from the polynomial fits of Espenak and
        /// Meeus; the long-term parabola outside their ranges.
        /// </summary>
        private static double DeltaTSeconds(double year)
        {
            if (year >= 1986 && year < 2005)
            {
                double t = year - 2000;
                return 63.86 + 0.3345 * t - 0.060374 * t * t + 0.0017275 * t * t * t
                     + 0.000651814 * t * t * t * t + 0.00002373599 * t * t * t * t * t;
            }
            if (year >= 2005 && year < 2050)
            {
                double t = year - 2000;
                return 62.92 + 0.32217 * t + 0.005589 * t * t;
            }
            double u = (year - 1820) / 100.0;
            if (year >= 2050 && year < 2150)
                return -20 + 32 * u * u - 0.5628 * (2150 - year);
            return -20 + 32 * u * u;
        }

        private static double Normalize(double degrees)
        {
            double d = degrees % 360.0;
            return d < 0 ? d + 360.0 : d;
        }

        private static double SinD(double degrees) => Math.Sin(SolarCalculator.DegToRad(degrees));
        private static double CosD(double degrees) => Math.Cos(SolarCalculator.DegToRad(degrees));
        private static double TanD(double degrees) => Math.Tan(SolarCalculator.DegToRad(degrees));
    }
}
