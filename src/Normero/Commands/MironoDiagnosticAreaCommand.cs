/*
 * Writes an area diagnostic report for every selected Rhino object to a text log, then prints the
 * log path and opens it. Each object's geometry goes through
 * AreaCalculator.ComputeContextAwareArea with debug mode forced on. The returned result supplies
 * every printed value: area totals, method names, level count, brep-versus-classified metrics,
 * face counts and, when present, a per-face table. The log is rewritten from scratch on each run,
 * so only the latest selection is kept.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using System;
using System.Linq;
using Normero.Features.Area.Adapters;
using Normero.Features.Area.Core;
using Normero.Features.Semantic.Core;

namespace Normero.Commands;

public class MironoDiagnosticAreaCommand : Command
{
    /// <summary>
    /// Name the user types in Rhino to run this command.
    /// </summary>
    public override string EnglishName => "MironoDiagnosticArea";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Get selected objects
        var selectedObjects = doc.Objects.GetSelectedObjects(false, false).ToArray();

        // Returning before the writer opens means an empty selection leaves any earlier report
        // untouched.
        if (selectedObjects.Length == 0)
        {
            RhinoApp.WriteLine("No objects selected. Please select an object first.");
            return Result.Cancel;
        }

        // Write to NORMERO/logs folder
        var logPath = Path.Combine(@"c:\github\Normero\logs", "diagnostic.txt");
        // The folder is created first because opening a StreamWriter on a path whose directory is
        // missing throws.
        var logDir = Path.GetDirectoryName(logPath);
        if (!string.IsNullOrEmpty(logDir))
        {
            Directory.CreateDirectory(logDir);
        }
        // append: false truncates the file, so each run replaces the previous report.
        using (var writer = new StreamWriter(logPath, append: false))
        {
            writer.WriteLine("========================================");
            writer.WriteLine("AREA DIAGNOSTIC OUTPUT");
            writer.WriteLine($"Timestamp: {DateTime.Now}");
            writer.WriteLine("========================================");
            writer.WriteLine();

            foreach (var selected in selectedObjects)
            {
                // Objects without geometry are skipped silently, yet they still count toward the
                // "Analyzed N objects" total printed later.
                if (selected?.Geometry == null) continue;

                writer.WriteLine($"Object ID: {selected.Id}");
                writer.WriteLine($"Geometry Type: {selected.Geometry.GetType().Name}");
                writer.WriteLine();

                // Calculate area using context-aware method
                var tolerance = doc.ModelAbsoluteTolerance;
                // Called once per object with the document's absolute tolerance. forceDebugMode is
                // true for every call, and the fifth argument is passed as null.
                var result = AreaCalculator.ComputeContextAwareArea(
                    selected.Geometry,
                    doc,
                    selected.Id,
                    tolerance,
                    null,
                    forceDebugMode: true);

                writer.WriteLine("--- AREAS ---");
                writer.WriteLine($"Floor:   {result.FloorArea:F4}");
                writer.WriteLine($"Roof:    {result.RoofArea:F4}");
                writer.WriteLine($"Facade:  {result.FacadeArea:F4}");
                // Total sums floor, roof and facade only; soffit faces appear just as a count
                // further down.
                writer.WriteLine($"Total:   {result.FloorArea + result.RoofArea + result.FacadeArea:F4}");
                writer.WriteLine();

                writer.WriteLine("--- DIAGNOSTICS ---");
                writer.WriteLine($"StackMethod:    {result.StackMethod ?? "null"}");
                writer.WriteLine($"CoverageMethod: {result.CoverageMethod ?? "null"}");
                writer.WriteLine($"LevelCount:     {result.LevelCount}");
                writer.WriteLine();

                // Show metrics
                writer.WriteLine("--- METRICS ---");
                writer.WriteLine($"TotalBrepArea:   {result.TotalBrepArea:F4}");
                writer.WriteLine($"ClassifiedArea:  {result.ClassifiedArea:F4}");

                // Guards the division. For example, TotalBrepArea 200 and ClassifiedArea 190 give
                // |10| / 200 * 100 = 5.00%. When TotalBrepArea is zero or less, the Discrepancy
                // line is left out.
                if (result.TotalBrepArea > 0)
                {
                    var discrepancy = Math.Abs(result.TotalBrepArea - result.ClassifiedArea) / result.TotalBrepArea * 100;
                    writer.WriteLine($"Discrepancy:     {discrepancy:F2}%");
                }
                writer.WriteLine();

                writer.WriteLine("--- FACE COUNTS ---");
                writer.WriteLine($"Floor:   {result.FloorFaceCount}");
                writer.WriteLine($"Roof:    {result.RoofFaceCount}");
                writer.WriteLine($"Facade:  {result.FacadeFaceCount}");
                writer.WriteLine($"Soffit:  {result.SoffitFaceCount}");
                writer.WriteLine();

                // Show all face analysis results
                if (result.FaceAnalysisResults != null && result.FaceAnalysisResults.Count > 0)
                {
                    writer.WriteLine("--- FACE ANALYSIS (All Faces) ---");
                    // Negative widths left-align each header to match the row format below; Reason
                    // comes last and is unpadded so long text does not break the columns.
                    writer.WriteLine($"{"Index",-6} {"Area",-12} {"Classification",-12} {"NormalZ",-10} {"CenterZ",-10} Reason");
                    writer.WriteLine(new string('-', 120));

                    // Rows are ordered by area, largest first, so FaceIndex is what ties a row
                    // back to its face in the geometry.
                    foreach (var face in result.FaceAnalysisResults.OrderByDescending(f => f.Area))
                    {
                        writer.WriteLine($"{face.FaceIndex,-6} {face.Area,-12:F4} {face.Classification,-12} {face.AverageNormalZ,-10:F4} {face.CenterZ,-10:F4} {face.ClassificationReason}");
                    }
                }

                writer.WriteLine();
                writer.WriteLine("========================================");
                writer.WriteLine();
            }
        }

        // These lines count every selected object, including any skipped for missing geometry.
        RhinoApp.WriteLine($"Diagnostic written to: {logPath}");
        RhinoApp.WriteLine($"Analyzed {selectedObjects.Length} objects");

        // Open the file in Notepad without blocking the command
        System.Threading.Tasks.Task.Run(() => System.Diagnostics.Process.Start("notepad.exe", logPath));

        return Result.Success;
    }
}
