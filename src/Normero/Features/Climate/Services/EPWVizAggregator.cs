/*
 * Turns a list of hourly weather records into chart-ready summaries: temperature and humidity
 * statistics per month, temperature statistics per day grouped by month, one wind sample per
 * record, and the coldest and hottest records. Aggregate makes one pass over the records. It
 * collects temperatures and humidities into lists keyed by month, and by month and day. It then
 * reduces those lists into the DTOs declared alongside it, which only hold the results.
 */
using System.Collections.Generic;
using System.Linq;
using static Normero.Core.Domain.Climate.EPWReader;

namespace Normero.Features.Climate.Services
{
    public static class EPWVizAggregator
    {
        public class MonthlyDataDto
        {
            public string Month { get; set; } = string.Empty;
            public double AvgTemp { get; set; }
            public double MaxTemp { get; set; }
            public double MinTemp { get; set; }
            public double AvgHumidity { get; set; }
        }

        public class DailyDataDto
        {
            public string Day { get; set; } = string.Empty;
            public double AvgTemp { get; set; }
            public double MaxTemp { get; set; }
            public double MinTemp { get; set; }
        }

        public class WindDataDto
        {
            public double Direction { get; set; }
            public double Speed { get; set; }
            public int Month { get; set; }
        }

        public class ExtremeDayDto
        {
            public int Month { get; set; }
            public int Day { get; set; }
            public double Temp { get; set; }
        }

        public class EPWVizDataDto
        {
            public List<MonthlyDataDto> Monthly { get; set; } = new List<MonthlyDataDto>();
            /// <summary>
            /// Keyed by month number 1 to 12. When Aggregate gets records, every month gets a key,
            /// with an empty list for months that had none.
            /// </summary>
            public Dictionary<int, List<DailyDataDto>> Daily { get; set; } = new Dictionary<int, List<DailyDataDto>>();
            public List<WindDataDto> WindData { get; set; } = new List<WindDataDto>();
            /// <summary>
            /// Stays at its default (Month 0, Day 0, Temp 0) when Aggregate gets no records, unlike
            /// the Month 1, Day 1 fallback used when records exist but none set an extreme.
            /// </summary>
            public ExtremeDayDto ColdestDay { get; set; } = new ExtremeDayDto();
            public ExtremeDayDto HottestDay { get; set; } = new ExtremeDayDto();
        }

        private static readonly string[] MonthNames = { "Jan", "Feb", "Mar", "Apr", "May", "Jun",
                                                       "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

        public static EPWVizDataDto Aggregate(EPWWeatherData weatherData)
        {
            // Each element is one record of HourlyData despite the local name; null or empty input
            // returns an all-empty DTO.
            var dailyData = weatherData.HourlyData;
            if (dailyData == null || dailyData.Count == 0)
                return new EPWVizDataDto();

            var monthlyTemps = new Dictionary<int, List<double>>();
            var monthlyHumidities = new Dictionary<int, List<double>>();
            var dailyTemps = new Dictionary<int, Dictionary<int, List<double>>>();

            // Creating all twelve buckets up front lets the loop and both reduction steps index by
            // month without checking keys.
            for (int month = 1; month <= 12; month++)
            {
                monthlyTemps[month] = new List<double>();
                monthlyHumidities[month] = new List<double>();
                dailyTemps[month] = new Dictionary<int, List<double>>();
            }

            var windData = new List<WindDataDto>();
            // Sentinels: any ordinary temperature is below MaxValue and above MinValue, so the
            // first such record replaces both.
            var coldestDay = new ExtremeDayDto { Month = 1, Day = 1, Temp = double.MaxValue };
            var hottestDay = new ExtremeDayDto { Month = 1, Day = 1, Temp = double.MinValue };

            foreach (var record in dailyData)
            {
                int month = record.Timestamp.Month;
                int day = record.Timestamp.Day;
                double temp = record.DryBulbTemp_C;
                // Humidity is multiplied by 100 before averaging, so a stored 0.65 averages as 65.
                double humidity = record.RelativeHumidity * 100.0;

                if (month >= 1 && month <= 12)
                {
                    monthlyTemps[month].Add(temp);
                    monthlyHumidities[month].Add(humidity);

                    if (!dailyTemps[month].ContainsKey(day))
                        dailyTemps[month][day] = new List<double>();

                    dailyTemps[month][day].Add(temp);
                }

                // Strict comparisons keep the earliest record on ties: if two days reach the same
                // minimum, the first one in the input is reported.
                if (temp < coldestDay.Temp)
                {
                    coldestDay = new ExtremeDayDto { Month = month, Day = day, Temp = temp };
                }

                if (temp > hottestDay.Temp)
                {
                    hottestDay = new ExtremeDayDto { Month = month, Day = day, Temp = temp };
                }

                // Wind is not aggregated. Every record adds one sample tagged with its month,
                // whether or not it passed the month check above.
                windData.Add(new WindDataDto
                {
                    Direction = record.WindDirection,
                    Speed = record.WindSpeed,
                    Month = record.Timestamp.Month
                });
            }

            var monthly = new List<MonthlyDataDto>();
            for (int i = 0; i < 12; i++)
            {
                int monthNum = i + 1;
                var temps = monthlyTemps[monthNum];
                var hums = monthlyHumidities[monthNum];

                // A month with no records reports 0.0 for every statistic, which looks the same as
                // a month that really averaged zero.
                monthly.Add(new MonthlyDataDto
                {
                    Month = MonthNames[i],
                    AvgTemp = temps.Count > 0 ? temps.Average() : 0.0,
                    MaxTemp = temps.Count > 0 ? temps.Max() : 0.0,
                    MinTemp = temps.Count > 0 ? temps.Min() : 0.0,
                    AvgHumidity = hums.Count > 0 ? hums.Average() : 0.0
                });
            }

            var dailyAgg = new Dictionary<int, List<DailyDataDto>>();
            for (int monthNum = 1; monthNum <= 12; monthNum++)
            {
                // Only days that had records appear, sorted ascending. Average, Max and Min cannot
                // see an empty list here, because each day list was created just before a
                // temperature was added.
                var sortedDays = dailyTemps[monthNum].Keys.OrderBy(x => x).ToList();
                dailyAgg[monthNum] = sortedDays.Select(dayNum =>
                {
                    var dayTemps = dailyTemps[monthNum][dayNum];
                    return new DailyDataDto
                    {
                        Day = dayNum.ToString(),
                        AvgTemp = dayTemps.Average(),
                        MaxTemp = dayTemps.Max(),
                        MinTemp = dayTemps.Min()
                    };
                }).ToList();
            }

            return new EPWVizDataDto
            {
                Monthly = monthly,
                Daily = dailyAgg,
                WindData = windData,
                ColdestDay = coldestDay.Temp != double.MaxValue ? coldestDay : new ExtremeDayDto { Month = 1, Day = 1, Temp = 0.0 },
                HottestDay = hottestDay.Temp != double.MinValue ? hottestDay : new ExtremeDayDto { Month = 1, Day = 1, Temp = 0.0 }
            };
        }
    }
}
