/*
 * Turns a local clock time and a site latitude and longitude into sun azimuth, elevation and a
 * unit direction vector. Calculate shifts the input to UTC, converts it to a Julian day through
 * GetJulianDay, derives declination and the equation of time from Julian centuries, and then gets
 * altitude and azimuth from the hour angle; CalculateDirection turns those two angles into a
 * vector. All trigonometry runs in radians through DegToRad and RadToDeg, while every angle stored
 * or returned is in degrees. The annual illuminance pass calls Calculate once per hour, and
 * CalculateHighPrecision hands the same arguments to SolarCalculatorSpa.
 */
using System;
using Rhino.Geometry;
using Normero.Features.SunStudy.Core;

namespace Normero.Features.SunStudy.Core
{
    public static class SolarCalculator
    {
                /// <summary>Calculate solar position for a given date/time and location.</summary>
                public static SunPosition Calculate(DateTime dateTime, double latitude, double longitude, double timezoneOffset)
                {
                        // Validate inputs
                        if (latitude < -90 || latitude > 90)
                                throw new ArgumentOutOfRangeException(nameof(latitude), "Latitude must be between -90 and 90 degrees");
                        // Only latitude and longitude are range-checked; timezoneOffset is used as
                        // given, and a bad value only shifts the UTC instant.
                        if (longitude < -180 || longitude > 180)
                                throw new ArgumentOutOfRangeException(nameof(longitude), "Longitude must be between -180 and 180 degrees");

                        // Convert to UTC
                        DateTime utc = dateTime.AddHours(-timezoneOffset);

                        // Calculate Julian day
                        double jd = GetJulianDay(utc);
                        // Julian centuries from JD 2451545.0; GetJulianDay for 2000-01-01 12:00
                        // UTC returns exactly 2451545.0, so jc is 0 at that instant.
                        double jc = (jd - 2451545.0) / 36525.0;

                        // Solar geometric mean longitude (degrees)
                        double L0 = (280.46646 + jc * (36000.76983 + jc * 0.0003032)) % 360.0;

                        // Solar geometric mean anomaly (degrees)
                        double M = 357.52911 + jc * (35999.05029 - 0.0001537 * jc);

                        // Earth's orbit eccentricity
                        double e = 0.016708634 - jc * (0.000042037 + 0.0000001267 * jc);

                        // Solar equation of center (degrees)
                        double Y = Math.Sin(DegToRad(M)) * (1.914602 - jc * (0.004817 + 0.000014 * jc)) +
                                             Math.Sin(DegToRad(2 * M)) * (0.019993 - 0.000101 * jc) +
                                             Math.Sin(DegToRad(3 * M)) * 0.000289;

                        // Apparent solar longitude
                        double omega = 125.04 - 1934.136 * jc;
                        double lambda = L0 + Y - 0.00569 - 0.00478 * Math.Sin(DegToRad(omega));

                        // Earth's obliquity
                        double epsilon0 = 23.0 + (26.0 + (21.448 - jc * (46.815 + jc * (0.00059 - jc * 0.001813))) / 60.0) / 60.0;
                        double epsilon = epsilon0 + 0.00256 * Math.Cos(DegToRad(omega));

                        // Solar declination (degrees)
                        double delta = RadToDeg(Math.Asin(Math.Sin(DegToRad(epsilon)) * Math.Sin(DegToRad(lambda))));

                        // Equation of time (minutes)
                        double u = Math.Tan(DegToRad(epsilon / 2)) * Math.Tan(DegToRad(epsilon / 2));
                        // Result is in minutes: RadToDeg gives degrees, and the factor 4 converts
                        // degrees of rotation to minutes, since the Earth turns 1° every 4
                        // minutes.
                        double eqTime = 4 * RadToDeg(u * Math.Sin(2 * DegToRad(L0)) - 2 * e * Math.Sin(DegToRad(M)) +
                                                 4 * e * u * Math.Sin(DegToRad(M)) * Math.Cos(2 * DegToRad(L0)) -
                                                 0.5 * u * u * Math.Sin(4 * DegToRad(L0)) -
                                                 1.25 * e * e * Math.Sin(2 * DegToRad(M)));

                        // True solar time (minutes)
                        double trueSolarTime = (utc.Hour * 60 + utc.Minute + utc.Second / 60.0 + eqTime + 4 * longitude) % 1440;
                        // Folded into the range [0, 1440).
                        if (trueSolarTime < 0) trueSolarTime += 1440;

                        // Hour angle
                        double hourAngle = (trueSolarTime / 4 < 0) ? (trueSolarTime / 4 + 180.0) : (trueSolarTime / 4 - 180.0);

                        // Altitude
                        double sinAlt = Math.Sin(DegToRad(latitude)) * Math.Sin(DegToRad(delta)) +
                                                        Math.Cos(DegToRad(latitude)) * Math.Cos(DegToRad(delta)) * Math.Cos(DegToRad(hourAngle));
                        // Rounding can push sinAlt slightly past ±1, and Math.Acos would then
                        // return NaN.
                        sinAlt = Math.Max(-1.0, Math.Min(1.0, sinAlt));
                        double zenith = RadToDeg(Math.Acos(sinAlt));
                        // Because Acos(sin alt) is the zenith angle, elevation is its complement;
                        // negative elevation means the sun is below the horizon.
                        double elevation = 90.0 - zenith;

                        // Azimuth
                        double azimuth;
                        // At the zenith the azimuth formula divides by sin(zenith) ≈ 0, so a fixed
                        // 180° is used.
                        if (Math.Abs(zenith) < 0.001)
                        {
                                azimuth = 180.0;
                        }
                        else
                        {
                                double cosAz = (Math.Sin(DegToRad(latitude)) * sinAlt - Math.Sin(DegToRad(delta))) /
                                                          (Math.Cos(DegToRad(latitude)) * Math.Sin(DegToRad(zenith)));
                                // Clamped for the same NaN reason as sinAlt.
                                cosAz = Math.Max(-1.0, Math.Min(1.0, cosAz));
                                double az = RadToDeg(Math.Acos(cosAz));
                                // A positive hour angle is afternoon. With az = 90, afternoon
                                // gives 270 and morning gives (540 − 90) % 360 = 90, so azimuth
                                // runs clockwise from the direction CalculateDirection maps to +Y.
                                if (hourAngle > 0)
                                {
                                        azimuth = (az + 180.0) % 360;
                                }
                                else
                                {
                                        azimuth = (540.0 - az) % 360;
                                }
                        }

                        // Convert to direction vector
                        var direction = CalculateDirection(azimuth, elevation);

                        // DateTime holds the UTC instant, not the local time that was passed in.
                        return new SunPosition
                        {
                                Azimuth = azimuth,
                                Elevation = elevation,
                                Direction = direction,
                                DateTime = utc,
                                Latitude = latitude,
                                Longitude = longitude
                        };
                }

                /// <summary>
                /// Returns a unit vector with azimuth 0 along +Y and 90 along +X. For example,
                /// elevation 30 and azimuth 180 give (0, −0.866, 0.5).
                /// </summary>
                internal static Vector3d CalculateDirection(double azimuth, double elevation)
                {
                        double azRad = DegToRad(azimuth);
                        double elRad = DegToRad(elevation);

                        double x = Math.Cos(elRad) * Math.Sin(azRad);
                        double y = Math.Cos(elRad) * Math.Cos(azRad);
                        double z = Math.Sin(elRad);

                        return new Vector3d(x, y, z);
                }

                internal static double GetJulianDay(DateTime utc)
                {
                        int year = utc.Year;
                        int month = utc.Month;
                        int day = utc.Day;
                        // Only hours, minutes and seconds are used; milliseconds are dropped.
                        double hour = utc.Hour + utc.Minute / 60.0 + utc.Second / 3600.0;

                        // January and February count as months 13 and 14 of the previous year,
                        // which keeps the month term continuous.
                        if (month <= 2)
                        {
                                year--;
                                month += 12;
                        }

                        int A = year / 100;
                        // Gregorian correction from integer century division. For 1999, A = 19 and
                        // B = 2 − 19 + 4 = −13.
                        int B = 2 - A + (A / 4);

                        // For 2000-01-01 12:00 the terms are 2452653 + 428 + 1 + 0.5 − 13 − 1524.5
                        // = 2451545.0.
                        double jd = Math.Floor(365.25 * (year + 4716)) + Math.Floor(30.6001 * (month + 1)) + 
                                            day + (hour / 24.0) + B - 1524.5;

                        return jd;
                }

                internal static double DegToRad(double degrees) => degrees * Math.PI / 180.0;
                internal static double RadToDeg(double radians) => radians * 180.0 / Math.PI;

        /// <summary>
        /// High-precision wrapper around
        /// <see cref="SolarCalculatorSpa"/>. The existing
        /// <see cref="Calculate"/> remains the hot-path calculation; this
        /// entry is for final KPI exports or per-hour annual passes.
        ///
        /// The <c>tz</c> parameter matches <see cref="Calculate"/>'s sign
        /// convention (hours added to UTC to get local time, no DST).
        /// </summary>
        public static SunPosition CalculateHighPrecision(
            DateTime dt, double lat, double lon, double tz)
        {
            // tz uses the same sign as Calculate, hours added to UTC to get local time.
            return SolarCalculatorSpa.Calculate(dt, lat, lon, tz);
        }
    }
}
