/*
 * Parses a weather file in the EPW text format into a location header and a list of hourly
 * records. LoadFile reads the whole file at once and takes site coordinates, time zone and
 * elevation from the LOCATION row. It then treats every non-blank line after the DATA PERIODS row
 * as an hourly row, converting selected columns and dropping any row that fails to parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Normero.Core.Domain.Climate
{
    public class EPWReader
    {
        public class EPWWeatherData
        {
            public string Location { get; set; } = string.Empty;
            public double Latitude { get; set; }
            public double Longitude { get; set; }
            public double TimeZone { get; set; }
            public double Elevation { get; set; }
            public List<EPWHourlyRecord> HourlyData { get; set; } = new List<EPWHourlyRecord>();
        }

        /// <summary>
        /// Timestamps fall on the hour, one hour earlier than the file's hour field. Humidity and
        /// cloudiness are fractions from 0 to 1 rather than the file's units.
        /// </summary>
        public class EPWHourlyRecord
        {
            public DateTime Timestamp { get; set; }
            public double DryBulbTemp_C { get; set; }
            public double DewPointTemp_C { get; set; }
            public double RelativeHumidity { get; set; }
            public double DirectNormalIrradiance { get; set; }
            public double DiffuseHorizontalIrradiance { get; set; }
            public double HorizontalInfraredRadiation { get; set; }
            public double WindSpeed { get; set; }
            public double WindDirection { get; set; }
            public double Cloudiness { get; set; }
        }

        public EPWWeatherData LoadFile(string epwPath)
        {
            if (!File.Exists(epwPath))
                throw new FileNotFoundException("EPW file not found", epwPath);

            var data = new EPWWeatherData();
            var lines = File.ReadAllLines(epwPath);

            // A file that exists but has no lines throws. A file with lines but no LOCATION row
            // still loads, with an empty location and zero coordinates.
            if (lines.Length == 0) throw new Exception("EPW file is empty");

            // Row 1: LOCATION
            var locationLine = lines.FirstOrDefault(l => l.StartsWith("LOCATION"));
            if (locationLine != null)
            {
                var parts = locationLine.Split(',');
                // Fields 6 to 9 are latitude, longitude, time-zone offset in hours and elevation,
                // and a shorter row leaves all of them at zero. A field that is not a number
                // throws out of LoadFile, since this parse is not guarded.
                if (parts.Length >= 10)
                {
                    data.Location = parts[1];
                    data.Latitude = double.Parse(parts[6], CultureInfo.InvariantCulture);
                    data.Longitude = double.Parse(parts[7], CultureInfo.InvariantCulture);
                    data.TimeZone = double.Parse(parts[8], CultureInfo.InvariantCulture);
                    data.Elevation = double.Parse(parts[9], CultureInfo.InvariantCulture);
                }
            }

            // Rows before the DATA PERIODS row are never read as data. Header prefixes are checked
            // again in case such rows follow it.
            bool inData = false;
            foreach (var line in lines)
            {
                if (line.StartsWith("DATA PERIODS"))
                {
                    inData = true;
                    continue;
                }

                if (inData && !string.IsNullOrWhiteSpace(line) && 
                    !line.StartsWith("LOCATION") && 
                    !line.StartsWith("DESIGN CONDITIONS") && 
                    !line.StartsWith("TYPICAL/EXTREME PERIODS") && 
                    !line.StartsWith("GROUND TEMPERATURES") && 
                    !line.StartsWith("HOLIDAYS/DAYLIGHT SAVINGS") && 
                    !line.StartsWith("COMMENTS 1") && 
                    !line.StartsWith("COMMENTS 2"))
                {
                    var parts = line.Split(',');
                    // Rows need at least 23 fields to be kept: this check rejects rows under 15,
                    // and rows of 15 to 22 fields fail at the higher indexes and are dropped by
                    // the catch.
                    if (parts.Length >= 15)
                    {
                        try
                        {
                            // The file numbers hours 1 to 24 for the hour ending then, so hour 1
                            // becomes 00:00 and hour 24 becomes 23:00 on the same day. An hour of
                            // 0 gives -1, which throws, and the row is skipped. The minute field
                            // is not read.
                            int year = int.Parse(parts[0]);
                            int month = int.Parse(parts[1]);
                            int day = int.Parse(parts[2]);
                            int hour = int.Parse(parts[3]);
                            
                            // Field 8 is percent, so 65 becomes 0.65; field 22 is sky cover in
                            // tenths, so 7 becomes 0.7. Pressure and the other columns are not
                            // read.
                            var record = new EPWHourlyRecord
                            {
                                Timestamp = new DateTime(year, month, day, hour - 1, 0, 0),
                                DryBulbTemp_C = double.Parse(parts[6], CultureInfo.InvariantCulture),
                                DewPointTemp_C = double.Parse(parts[7], CultureInfo.InvariantCulture),
                                RelativeHumidity = double.Parse(parts[8], CultureInfo.InvariantCulture) / 100.0,
                                HorizontalInfraredRadiation = double.Parse(parts[12], CultureInfo.InvariantCulture),
                                DirectNormalIrradiance = double.Parse(parts[14], CultureInfo.InvariantCulture),
                                DiffuseHorizontalIrradiance = double.Parse(parts[15], CultureInfo.InvariantCulture),
                                WindDirection = double.Parse(parts[20], CultureInfo.InvariantCulture),
                                WindSpeed = double.Parse(parts[21], CultureInfo.InvariantCulture),
                                Cloudiness = double.Parse(parts[22], CultureInfo.InvariantCulture) / 10.0
                            };
                            
                            // Rows are kept in file order; nothing checks for duplicate or missing
                            // hours.
                            data.HourlyData.Add(record);
                        }
                        catch (Exception)
                        {
                            // Skip malformed lines
                        }
                    }
                }
            }

            return data;
        }
    }
}
