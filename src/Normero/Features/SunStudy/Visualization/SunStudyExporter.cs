/*
 * Writes a sun-study analysis result to disk as a grid CSV, a plain-text statistics report, a
 * sun-position CSV, or a hand-built JSON document. Each export method checks its arguments first,
 * then opens the target with a StreamWriter in UTF-8, replacing any existing file. It then walks
 * the result's grid points and sun positions by index. ExportComplete runs the three text exports
 * one after another under a shared base path and returns their file names. The grid exports read
 * SunlightHours at the same index as GridPoints, so the two collections must line up with one
 * value per point.
 */
using System;
using System.IO;
using System.Text;
using Normero.Features.SunStudy.Core;
using Normero.Features.SunStudy.Adapters;
using Normero.Core.Geometry;

namespace Normero.Features.SunStudy.Visualization
{
    /// <summary>
    /// Exports sun study analysis results to various formats.
    /// </summary>
    public static class SunStudyExporter
    {
        /// <summary>
        /// Exports analysis results to CSV format.
        /// </summary>
        /// <param name="result">Analysis result to export.</param>
        /// <param name="filePath">Output file path.</param>
        public static void ExportToCSV(SunStudyAnalyzer.AnalysisResult result, string filePath)
        {
            // Argument checks run before the StreamWriter is created, so a null result or empty
            // path never creates or truncates a file.
            if (result == null)
                throw new ArgumentNullException(nameof(result));

            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("File path cannot be empty", nameof(filePath));

            // Any existing file is overwritten. Values are formatted with the invariant culture, so
            // the decimal separator never collides with the CSV column separator.
            using (StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                // Write header
                writer.WriteLine("Index,X,Y,Z,NormalX,NormalY,NormalZ,SunlightHours");

                // Write data
                for (int i = 0; i < result.GridPoints.Count; i++)
                {
                    // Row i pairs grid point i with SunlightHours[i]. A SunlightHours array
                    // shorter than GridPoints throws partway through the loop, after the earlier
                    // rows are already in the file.
                    GridGenerator.GridPoint point = result.GridPoints[i];
                    float sunlight = result.SunlightHours[i];

                    // The row is built from two invariant-culture pieces joined into one line.
                    // Coordinates and normals get six decimals and sunlight gets three, so a point
                    // at (1.5, 2, 0) with 4 hours begins "0,1.500000,2.000000,0.000000," and ends
                    // ",4.000".
                    writer.WriteLine(FormattableString.Invariant($"{i},{point.Position.X:F6},{point.Position.Y:F6},{point.Position.Z:F6},") +
                                   FormattableString.Invariant($"{point.Normal.X:F6},{point.Normal.Y:F6},{point.Normal.Z:F6},{sunlight:F3}"));
                }
            }
        }

        /// <summary>
        /// Exports analysis statistics to text file.
        /// </summary>
        /// <param name="result">Analysis result.</param>
        /// <param name="filePath">Output file path.</param>
        public static void ExportStatistics(SunStudyAnalyzer.AnalysisResult result, string filePath)
        {
            if (result == null)
                throw new ArgumentNullException(nameof(result));

            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("File path cannot be empty", nameof(filePath));

            using (StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                writer.WriteLine("=== Sun Study Analysis Statistics ===");
                writer.WriteLine();
                // This is the time of the export, not the time the analysis ran. The report lines
                // use the current culture, so decimal and group separators follow the machine's
                // settings.
                writer.WriteLine($"Analysis Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                writer.WriteLine($"Duration: {result.Duration.TotalSeconds:F2} seconds");
                writer.WriteLine();
                
                writer.WriteLine("Grid Information:");
                // N0 adds group separators and no decimals. For example, 12345 prints as "12,345"
                // under a culture that groups with commas.
                writer.WriteLine($"  Grid Points: {result.GridPoints.Count:N0}");
                writer.WriteLine($"  Sun Positions: {result.SunPositions.Count:N0}");
                writer.WriteLine($"  Total Rays: {result.TotalRays:N0}");
                writer.WriteLine();

                writer.WriteLine("Sunlight Statistics:");
                writer.WriteLine($"  Maximum: {result.MaxSunlightHours:F2} hours");
                writer.WriteLine($"  Minimum: {result.MinSunlightHours:F2} hours");
                writer.WriteLine($"  Average: {result.AverageSunlightHours:F2} hours");
                writer.WriteLine();

                // Calculate distribution
                int[] bins = new int[5]; // Very low, low, medium, high, very high
                // The distribution splits [Min, Max] into five equal-width bins. With Min 2, Max 7
                // and a value of 5.5, normalized is 0.7 and 0.7 * 5 = 3.5, which truncates to bin
                // 3 ("High").
                double range = result.MaxSunlightHours - result.MinSunlightHours;
                
                foreach (float sunlight in result.SunlightHours)
                {
                    // When every value is equal, or when Max is below Min, nothing is counted, so
                    // all five bins stay at zero.
                    if (range > 0)
                    {
                        double normalized = (sunlight - result.MinSunlightHours) / range;
                        // A value equal to Max normalizes to 1.0 and gives bin 5, so Math.Min
                        // folds it into bin 4 ("Very High").
                        int bin = Math.Min(4, (int)(normalized * 5));
                        bins[bin]++;
                    }
                }

                writer.WriteLine("Distribution:");
                string[] labels = { "Very Low", "Low", "Medium", "High", "Very High" };
                for (int i = 0; i < 5; i++)
                {
                    // The percentage is taken over all SunlightHours entries, including any that
                    // went uncounted. With an empty array this is 0.0 / 0, which yields NaN in
                    // double arithmetic.
                    double percentage = (double)bins[i] / result.SunlightHours.Length * 100;
                    writer.WriteLine($"  {labels[i]}: {bins[i]:N0} points ({percentage:F1}%)");
                }

                writer.WriteLine();
                writer.WriteLine("Sun Position Details:");
                if (result.SunPositions.Count > 0)
                {
                    // Start and End are simply the first and last stored entries. With a single
                    // position, both lines show the same entry.
                    var firstSun = result.SunPositions[0];
                    var lastSun = result.SunPositions[result.SunPositions.Count - 1];
                    
                    writer.WriteLine($"  Start Time: {firstSun.DateTime:HH:mm} (Az={firstSun.Azimuth:F1}°, El={firstSun.Elevation:F1}°)");
                    writer.WriteLine($"  End Time: {lastSun.DateTime:HH:mm} (Az={lastSun.Azimuth:F1}°, El={lastSun.Elevation:F1}°)");
                }
            }
        }

        /// <summary>
        /// Exports sun positions to CSV for visualization.
        /// </summary>
        /// <param name="result">Analysis result.</param>
        /// <param name="filePath">Output file path.</param>
        public static void ExportSunPositions(SunStudyAnalyzer.AnalysisResult result, string filePath)
        {
            if (result == null)
                throw new ArgumentNullException(nameof(result));

            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("File path cannot be empty", nameof(filePath));

            using (StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                // Write header
                writer.WriteLine("Index,DateTime,Azimuth,Elevation,DirectionX,DirectionY,DirectionZ,IsDaytime");

                // Write data
                for (int i = 0; i < result.SunPositions.Count; i++)
                {
                    SunPosition sun = result.SunPositions[i];
                    // IsDaytime is written through bool's ToString, so the column holds "True" or
                    // "False". The date uses a fixed numeric pattern, so it reads the same on
                    // every machine.
                    writer.WriteLine(FormattableString.Invariant($"{i},{sun.DateTime:yyyy-MM-dd HH:mm:ss},{sun.Azimuth:F6},{sun.Elevation:F6},") +
                                   FormattableString.Invariant($"{sun.Direction.X:F6},{sun.Direction.Y:F6},{sun.Direction.Z:F6},{sun.IsDaytime}"));
                }
            }
        }

        /// <summary>
        /// Exports all results to multiple files.
        /// </summary>
        /// <param name="result">Analysis result.</param>
        /// <param name="baseFilePath">Base file path (without extension).</param>
        public static string[] ExportComplete(SunStudyAnalyzer.AnalysisResult result, string baseFilePath)
        {
            if (result == null)
                throw new ArgumentNullException(nameof(result));

            if (string.IsNullOrEmpty(baseFilePath))
                throw new ArgumentException("Base file path cannot be empty", nameof(baseFilePath));

            // The array slots follow the order in which the files are written: results,
            // statistics, then sun positions.
            string[] exportedFiles = new string[3];

            // Export results CSV
            exportedFiles[0] = baseFilePath + "_results.csv";
            // If one export throws, the files already written stay on disk and the exception
            // propagates before the array is returned. Each call checks result and path again on
            // its own.
            ExportToCSV(result, exportedFiles[0]);

            // Export statistics
            exportedFiles[1] = baseFilePath + "_statistics.txt";
            ExportStatistics(result, exportedFiles[1]);

            // Export sun positions
            exportedFiles[2] = baseFilePath + "_sun_positions.csv";
            ExportSunPositions(result, exportedFiles[2]);

            return exportedFiles;
        }

        /// <summary>
        /// Exports analysis results to JSON format.
        /// </summary>
        /// <param name="result">Analysis result to export.</param>
        /// <param name="filePath">Output file path.</param>
        public static void ExportToJSON(SunStudyAnalyzer.AnalysisResult result, string filePath)
        {
            if (result == null)
                throw new ArgumentNullException(nameof(result));

            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("File path cannot be empty", nameof(filePath));

            using (StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                // No JSON library is used, so commas, brackets and quoting are all placed by hand.
                // The string values here are formatted dates, which contain no characters that
                // need escaping.
                writer.WriteLine("{");
                // The JSON is written by hand: numbers use the invariant culture, and the
                // analysis date is local time with no offset.
                writer.WriteLine($"  \"analysisDate\": \"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\",");
                writer.WriteLine(FormattableString.Invariant($"  \"duration\": {result.Duration.TotalSeconds:F2},"));
                // The counts are plain integers with no format string, so they are written without
                // group separators and stay valid JSON numbers.
                writer.WriteLine($"  \"gridPointCount\": {result.GridPoints.Count},");
                writer.WriteLine($"  \"sunPositionCount\": {result.SunPositions.Count},");
                writer.WriteLine($"  \"totalRays\": {result.TotalRays},");
                
                // These three values are fixed at two decimals, so the exact averages are rounded
                // in the JSON.
                writer.WriteLine("  \"statistics\": {");
                writer.WriteLine(FormattableString.Invariant($"    \"maxSunlightHours\": {result.MaxSunlightHours:F2},"));
                writer.WriteLine(FormattableString.Invariant($"    \"minSunlightHours\": {result.MinSunlightHours:F2},"));
                writer.WriteLine(FormattableString.Invariant($"    \"avgSunlightHours\": {result.AverageSunlightHours:F2}"));
                writer.WriteLine("  },");

                writer.WriteLine("  \"gridPoints\": [");
                for (int i = 0; i < result.GridPoints.Count; i++)
                {
                    GridGenerator.GridPoint point = result.GridPoints[i];
                    float sunlight = result.SunlightHours[i];

                    writer.Write("    {");
                    writer.Write($"\"index\": {i}, ");
                    writer.Write(FormattableString.Invariant($"\"position\": [{point.Position.X:F6}, {point.Position.Y:F6}, {point.Position.Z:F6}], "));
                    writer.Write(FormattableString.Invariant($"\"normal\": [{point.Normal.X:F6}, {point.Normal.Y:F6}, {point.Normal.Z:F6}], "));
                    writer.Write(FormattableString.Invariant($"\"sunlightHours\": {sunlight:F3}"));
                    // Every element except the last gets a trailing comma, which keeps the array
                    // valid. With zero grid points the loop writes nothing and the array is left
                    // empty.
                    writer.WriteLine(i < result.GridPoints.Count - 1 ? "}," : "}");
                }
                writer.WriteLine("  ],");

                writer.WriteLine("  \"sunPositions\": [");
                for (int i = 0; i < result.SunPositions.Count; i++)
                {
                    SunPosition sun = result.SunPositions[i];
                    writer.Write("    {");
                    writer.Write($"\"index\": {i}, ");
                    // The timestamp is written as a quoted string with no time-zone offset, in the
                    // same pattern as the sun-position CSV.
                    writer.Write($"\"dateTime\": \"{sun.DateTime:yyyy-MM-dd HH:mm:ss}\", ");
                    writer.Write(FormattableString.Invariant($"\"azimuth\": {sun.Azimuth:F6}, "));
                    writer.Write(FormattableString.Invariant($"\"elevation\": {sun.Elevation:F6}, "));
                    writer.Write(FormattableString.Invariant($"\"direction\": [{sun.Direction.X:F6}, {sun.Direction.Y:F6}, {sun.Direction.Z:F6}]"));
                    // The same trailing-comma rule applies here. Unlike the sun-position CSV,
                    // these objects carry no IsDaytime field.
                    writer.WriteLine(i < result.SunPositions.Count - 1 ? "}," : "}");
                }
                writer.WriteLine("  ]");

                // The closing brace finishes the document. Leaving the using block flushes and
                // closes the writer.
                writer.WriteLine("}");
            }
        }
    }
}
