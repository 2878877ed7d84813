/*
 * Builds lists of sun positions by sampling SolarCalculator at times of day across sets of dates,
 * then turns those lists into SunKey records or a total of sunlit hours. GenerateDay is the core
 * sampler. The date-range, year and cardinal-day methods call it once per date and concatenate the
 * results in date order, while GenerateFixedTime takes one sample per date. Night positions are
 * dropped during generation when onlyDaytime is true, and ToSunKeys and GetTotalSunlightHours
 * count only IsDaytime positions in any case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normero.Features.Semantic.Interop;
using static Normero.Features.Semantic.Interop.OptiXNative;

namespace Normero.Features.SunStudy.Core
{
    public static class TimePeriodGenerator
    {
        /// <summary>
        /// Samples run from startHour up to but not including endHour. For example, hours 6 to 18
        /// at a 60-minute interval give 12 samples, from 6:00 to 17:00. Minutes are added to the
        /// midnight of date, so its own time of day is ignored, and an endHour above 24 spills into
        /// the next day.
        /// </summary>
        public static List<SunPosition> GenerateDay(DateTime date, double latitude, double longitude, 
                                                     double timezoneOffset = 0, double intervalMinutes = 60,
                                                     bool onlyDaytime = true, double startHour = 0, double endHour = 24)
        {
            var positions = new List<SunPosition>();
            var baseDate = date.Date;

            // Without this check, a zero or negative interval would keep the loop below from ever
            // advancing toward endMin.
            if (intervalMinutes <= 0)
                throw new ArgumentException("Interval must be greater than zero", nameof(intervalMinutes));

            // Convert hours to minutes of day for precision
            double startMin = startHour * 60;
            double endMin = endHour * 60;

            for (double currentMin = startMin; currentMin < endMin; currentMin += intervalMinutes)
            {
                var currentDateTime = baseDate.AddMinutes(currentMin);
                var position = SolarCalculator.Calculate(currentDateTime, latitude, longitude, timezoneOffset);
                
                // With onlyDaytime false, night positions are kept as well, so later counts rely
                // on the IsDaytime filters in ToSunKeys and GetTotalSunlightHours.
                if (!onlyDaytime || position.IsDaytime)
                {
                    positions.Add(position);
                }
            }

            return positions;
        }

        /// <summary>
        /// Both end dates are included, and the loop steps dayInterval days at a time. For example,
        /// Jan 1 to Jan 10 with an interval of 3 samples Jan 1, 4, 7 and 10.
        /// </summary>
        public static List<SunPosition> GenerateDateRange(DateTime startDate, DateTime endDate, 
                                                           double latitude, double longitude,
                                                           double timezoneOffset = 0, int dayInterval = 1,
                                                           double timeIntervalMinutes = 60,
                                                           bool onlyDaytime = true,
                                                           double startHour = 0, double endHour = 24)
        {
            var positions = new List<SunPosition>();
            
            for (var date = startDate.Date; date <= endDate.Date; date = date.AddDays(dayInterval))
            {
                var dayPositions = GenerateDay(date, latitude, longitude, timezoneOffset, timeIntervalMinutes, onlyDaytime, startHour, endHour);
                positions.AddRange(dayPositions);
            }

            return positions;
        }

        public static List<SunPosition> GenerateYear(int year, double latitude, double longitude,
                                                      double timezoneOffset = 0, double timeIntervalMinutes = 60,
                                                      bool onlyDaytime = true, double startHour = 0, double endHour = 24)
        {
            var positions = new List<SunPosition>();

            // The array holds month numbers, and each one is sampled on the 21st of that month,
            // giving 12 days per year.
            int[] monthMiddleDays = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };
            
            foreach (var month in monthMiddleDays)
            {
                var date = new DateTime(year, month, 21);
                var dayPositions = GenerateDay(date, latitude, longitude, timezoneOffset, timeIntervalMinutes, onlyDaytime, startHour, endHour);
                positions.AddRange(dayPositions);
            }

            return positions;
        }

        public static List<SunPosition> GenerateCardinalDays(int year, double latitude, double longitude,
                                                               double timezoneOffset = 0, double timeIntervalMinutes = 60,
                                                               bool onlyDaytime = true, double startHour = 0, double endHour = 24)
        {
            var positions = new List<SunPosition>();

            // These fixed calendar dates sit near the equinoxes and solstices, so the exact
            // astronomical day can differ by a day in some years.
            var dates = new[]
            {
                new DateTime(year, 3, 20),
                new DateTime(year, 6, 21),
                new DateTime(year, 9, 22),
                new DateTime(year, 12, 21)
            };

            foreach (var date in dates)
            {
                var dayPositions = GenerateDay(date, latitude, longitude, timezoneOffset, timeIntervalMinutes, onlyDaytime, startHour, endHour);
                positions.AddRange(dayPositions);
            }

            return positions;
        }

        public static List<SunPosition> GenerateFixedTime(DateTime startDate, DateTime endDate, TimeSpan time,
                                                           double latitude, double longitude,
                                                           double timezoneOffset = 0, int dayInterval = 1,
                                                           bool onlyDaytime = true)
        {
            var positions = new List<SunPosition>();

            // Both end dates are included, with one sample per date at the given offset from
            // midnight.
            for (var date = startDate.Date; date <= endDate.Date; date = date.AddDays(dayInterval))
            {
                var currentDateTime = date.Add(time);
                var position = SolarCalculator.Calculate(currentDateTime, latitude, longitude, timezoneOffset);
                
                if (!onlyDaytime || position.IsDaytime)
                {
                    positions.Add(position);
                }
            }

            return positions;
        }

        /// <summary>
        /// TimeIndex is each position's rank after the daytime filter, so the indices run from 0
        /// without gaps even where night samples or day boundaries fell between positions.
        /// Direction and elevation are narrowed from double to float.
        /// </summary>
        public static SunKey[] ToSunKeys(List<SunPosition> positions, float minutesPerStep = 60)
        {
            return positions
                .Where(p => p.IsDaytime)
                .Select((p, index) => new SunKey
                {
                    Direction = new Float3 { x = (float)p.Direction.X, y = (float)p.Direction.Y, z = (float)p.Direction.Z },
                    Elevation = (float)p.Elevation,
                    TimeIndex = index
                })
                .ToArray();
        }

        public static double GetTotalSunlightHours(List<SunPosition> positions, double minutesPerStep = 60)
        {
            // Each daytime position counts as one step of minutesPerStep. For example, 10 daytime
            // positions at 30 minutes each give 5 hours, so the caller must pass the interval that
            // was used to generate the positions.
            int daytimeSteps = positions.Count(p => p.IsDaytime);
            return daytimeSteps * minutesPerStep / 60.0;
        }
    }
}
