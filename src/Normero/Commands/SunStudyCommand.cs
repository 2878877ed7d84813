/*
 * Registers a Rhino command that runs a sunlight-hours study on one picked surface, polysurface or
 * mesh, and draws the result as a coloured mesh. RunCommand asks in order for the object, a
 * latitude and longitude, and a period choice. It then builds hourly sun positions for today, for
 * this year's cardinal days or for this year's monthly samples, starts the OptiX lifecycle
 * manager, loads every document object into the analyzer's scene, and picks surface or vertex
 * analysis by the geometry's shape. Results are printed, a heatmap mesh is added to the document,
 * and the user may export them under one base file name.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using Normero.Features.Area.Storage;
using Normero.Features.SunStudy.Adapters;
using Normero.Features.SunStudy.Core;
using Normero.Features.SunStudy.Visualization;

namespace Normero.Commands
{
    public class SunStudyCommand : Command
    {
        /// <summary>
        /// Set by the constructor, so it holds the most recently constructed instance, or null
        /// before any is built.
        /// </summary>
        public static SunStudyCommand Instance { get; private set; }

        public override string EnglishName => "MironoSunStudy";

        public SunStudyCommand()
        {
            Instance = this;
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("╔══════════════════════════════════════════╗");
            RhinoApp.WriteLine("║        Sun Study Analysis                ║");
            RhinoApp.WriteLine("╚══════════════════════════════════════════╝");
            RhinoApp.WriteLine("");

            // Step 1: Select geometry (surface, polysurface or mesh)
            var go = new GetObject();
            go.SetCommandPrompt("Select surface or mesh for sun study");
            // Only surface, polysurface and mesh objects can be picked; other object types are
            // filtered out.
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Mesh;
            go.Get();

            // A cancel or any other non-success ends the command with that same result before any
            // further prompt.
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            var obj = go.Object(0).Object();
            if (obj == null)
                return Result.Failure;

            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("Enter location coordinates:");

            // Step 2: Get latitude and longitude
            double latitude = 40.7128;    // Default: New York City
            double longitude = -74.0060;

            // Input is limited to -90..90. On cancel or any other non-success the default is put
            // back, so the study carries on instead of ending.
            if (RhinoGet.GetNumber("Latitude", true, ref latitude, -90.0, 90.0) != Result.Success)
                latitude = 40.7128;

            // Input is limited to -180..180; a failed prompt restores the default longitude in the
            // same way.
            if (RhinoGet.GetNumber("Longitude", true, ref longitude, -180.0, 180.0) != Result.Success)
                longitude = -74.0060;

            RhinoApp.WriteLine($"Location: Lat={latitude:F4}°, Long={longitude:F4}°");
            RhinoApp.WriteLine("");

            // Step 3: Choose time period (1=Single Day, 2=Cardinal Days, 3=Full Year)
            RhinoApp.WriteLine("Select analysis period:");
            RhinoApp.WriteLine("  1. Single Day (today)");
            RhinoApp.WriteLine("  2. Cardinal Days (solstices & equinoxes)");
            RhinoApp.WriteLine("  3. Full Year (monthly samples)");

            int periodChoice = 1;
            // The choice is limited to 1..3, and cancelling falls back to the single-day study.
            if (RhinoGet.GetInteger("Analysis period", true, ref periodChoice, 1, 3) != Result.Success)
                periodChoice = 1;

            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("Generating sun positions...");

            // Step 4: Generate sun positions
            List<SunPosition> sunPositions = null;
            // This is the local clock date: its day drives option 1 and its year drives options 2
            // and 3.
            DateTime currentDate = DateTime.Now;

            switch (periodChoice)
            {
                case 1: // Single day
                    // Samples are hourly across the full 0 to 24 window with a zero timezone
                    // offset; onlyDaytime asks the generator to keep daytime samples only.
                    sunPositions = TimePeriodGenerator.GenerateDay(
                        currentDate, latitude, longitude,
                        timezoneOffset: 0, intervalMinutes: 60,
                        onlyDaytime: true, startHour: 0, endHour: 24);
                    RhinoApp.WriteLine($"  Single day: {currentDate:yyyy-MM-dd}");
                    break;

                case 2: // Cardinal days
                    sunPositions = TimePeriodGenerator.GenerateCardinalDays(
                        currentDate.Year, latitude, longitude,
                        timezoneOffset: 0, timeIntervalMinutes: 60,
                        onlyDaytime: true, startHour: 0, endHour: 24);
                    RhinoApp.WriteLine($"  Cardinal days: {currentDate.Year}");
                    break;

                case 3: // Full year
                    sunPositions = TimePeriodGenerator.GenerateYear(
                        currentDate.Year, latitude, longitude,
                        timezoneOffset: 0, timeIntervalMinutes: 60,
                        onlyDaytime: true, startHour: 0, endHour: 24);
                    RhinoApp.WriteLine($"  Full year: {currentDate.Year}");
                    break;
            }

            if (sunPositions == null)
            {
                RhinoApp.WriteLine("Error: Failed to generate sun positions");
                return Result.Failure;
            }

            RhinoApp.WriteLine($"  {sunPositions.Count} sun positions");
            // The 60 passed here is the same minute step that was used to generate the positions.
            RhinoApp.WriteLine($"  {TimePeriodGenerator.GetTotalSunlightHours(sunPositions, 60):F1} total daylight hours");
            RhinoApp.WriteLine("");

            // Step 5: Analyze sunlight
            RhinoApp.WriteLine("Starting OptiX GPU analysis...");

            SunStudyAnalyzer.AnalysisResult result;
            // Surface analysis uses a 30 by 30 grid. The step is the same 60 minutes as the sun
            // positions, and timezone 0 matches the offset used when generating them.
            var config = new SunStudyAnalyzer.AnalysisConfig
            {
                Location = new LocationState { Latitude = latitude, Longitude = longitude, Timezone = 0 },
                MinutesPerStep = 60,
                GridResolutionU = 30,
                GridResolutionV = 30
            };

            // Everything from renderer start to export is inside this try, so a thrown error
            // prints its message and returns failure instead of escaping the command; the earlier
            // prompts are outside it.
            try
            {
                // Start the renderer as the panel's handlers do, and trace against the document's
                // objects.
                if (!Normero.Features.Semantic.Interop.OptiXLifecycleManager.Instance.Initialize())
                {
                    RhinoApp.WriteLine($"Error: {Normero.Features.Semantic.Interop.OptiXLifecycleManager.Instance.LastError}");
                    return Result.Failure;
                }
                // The scene holds the id of every object in the document, including the selected
                // one.
                SunStudyAnalyzer.SetSceneFromObjects(doc, doc.Objects.Select(o => o.Id).ToList());

                // Get surface from Brep or Surface or Mesh
                var brep = obj.Geometry as Brep;
                Mesh joinedMesh = null;
                // A polysurface with several faces, or a face with a real trim, is meshed and analysed
                // at its vertices so every face counts within its trims; an untrimmed single face is
                // analysed on its surface.
                if (brep != null && (brep.Faces.Count > 1 || brep.Faces.Count == 1 && Normero.Core.Geometry.GridGenerator.FaceHasMeaningfulTrim(brep.Faces[0])))
                {
                    // Each face is meshed with default parameters and all parts are appended into
                    // one mesh; if meshing returns null, the joined mesh stays empty and is still
                    // analysed.
                    var brepMeshes = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
                    joinedMesh = new Mesh();
                    if (brepMeshes != null)
                    {
                        foreach (var part in brepMeshes)
                            joinedMesh.Append(part);
                    }
                    // joinedMesh is set only on this branch, and later it selects vertex colouring
                    // for the heatmap instead of the grid mesh.
                    result = SunStudyAnalyzer.AnalyzeMeshVertices(doc, joinedMesh, sunPositions, config);
                }
                else if (brep != null && brep.Faces.Count > 0)
                {
                    // Only the first face's underlying surface is used, and this branch is reached
                    // just for a brep with exactly one untrimmed face.
                    Surface surface = brep.Faces[0].UnderlyingSurface();
                    result = SunStudyAnalyzer.AnalyzeSurface(doc, surface, sunPositions, config);
                }
                else
                {
                    // When the object is not a brep with faces, a bare surface is tried first and
                    // then a mesh; any other geometry ends the command with failure.
                    var surface = obj.Geometry as Surface;
                    if (surface != null)
                    {
                        result = SunStudyAnalyzer.AnalyzeSurface(doc, surface, sunPositions, config);
                    }
                    else
                    {
                        var mesh = obj.Geometry as Mesh;
                        if (mesh != null)
                        {
                            result = SunStudyAnalyzer.AnalyzeMeshVertices(doc, mesh, sunPositions, config);
                        }
                        else
                        {
                            RhinoApp.WriteLine("Error: Unsupported geometry type");
                            return Result.Failure;
                        }
                    }
                }

                RhinoApp.WriteLine($"  Analysis completed in {result.Duration.TotalSeconds:F2}s");
                RhinoApp.WriteLine($"  Processed {result.TotalRays:N0} rays");
                RhinoApp.WriteLine("");

                // Step 6: Display results
                RhinoApp.WriteLine("═══ Results ═══");
                RhinoApp.WriteLine($"Max Sunlight: {result.MaxSunlightHours:F1} hours");
                RhinoApp.WriteLine($"Min Sunlight: {result.MinSunlightHours:F1} hours");
                RhinoApp.WriteLine($"Avg Sunlight: {result.AverageSunlightHours:F1} hours");
                RhinoApp.WriteLine("");

                // Step 7: Create heatmap visualization
                RhinoApp.WriteLine("Creating visualization...");
                // A mesh, or a polysurface meshed above, has no (u, v) grid: its own vertices are coloured with their hours, as the panel's study does.
                var coloredMesh = (obj.Geometry as Mesh ?? joinedMesh) is Mesh inputMesh
                    ? Normero.Core.Geometry.StudyMeshFallback.CreateColoredMeshFromGeometry(inputMesh,
                        result.GridPoints.Select(p => p.Position).ToList(), result.SunlightHours, Normero.Core.Geometry.HeatmapPresets.Sun, null, null, out _)
                    : SunStudyAnalyzer.CreateColoredMesh(result);
                // A null heatmap is skipped without a message, and the printed statistics still
                // stand.
                if (coloredMesh != null)
                {
                    var meshId = doc.Objects.AddMesh(coloredMesh);
                    RhinoApp.WriteLine($"  Added heatmap mesh (ID: {meshId})");
                }

                doc.Views.Redraw();

                // Step 8: Export option
                RhinoApp.WriteLine("");
                int exportChoice = 0;
                // Export happens only when the prompt succeeds and the answer is 1; with the
                // default of 0, cancelling skips it.
                if (RhinoGet.GetInteger("Export results? (0=No, 1=Yes)", true, ref exportChoice, 0, 1) == Result.Success &&
                    exportChoice == 1)
                {
                    // The filter lists the three output suffixes, so an existing result file can
                    // be picked as the target.
                    var saveDialog = new SaveFileDialog
                    {
                        Title = "Export Sun Study Results",
                        Filter = "All Files|*_results.csv;*_statistics.txt;*_sun_positions.csv",
                        DefaultExt = "csv"
                    };

                    if (saveDialog.ShowSaveDialog())
                    {
                        // Extract base name (remove extensions)
                        var fileName = saveDialog.FileName;
                        // When the picked name ends in a known suffix, everything from its last
                        // underscore on is cut to recover a base name; for example
                        // site_results.csv becomes site.
                        if (fileName.EndsWith("_results.csv") || fileName.EndsWith("_statistics.txt") ||
                            fileName.EndsWith("_sun_positions.csv"))
                        {
                            fileName = fileName.Substring(0, fileName.LastIndexOf('_'));
                        }

                        // The exporter gets the result and the base name, and each returned entry
                        // is printed on its own line below.
                        var exportedFiles = SunStudyExporter.ExportComplete(result, fileName);

                        RhinoApp.WriteLine("");
                        RhinoApp.WriteLine("Exported files:");
                        foreach (var file in exportedFiles)
                        {
                            RhinoApp.WriteLine($"  {file}");
                        }
                    }
                }

                RhinoApp.WriteLine("");
                RhinoApp.WriteLine("✓ Sun study analysis complete");
                RhinoApp.WriteLine("");

                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("");
                RhinoApp.WriteLine($"Error: {ex.Message}");
                RhinoApp.WriteLine("");
                return Result.Failure;
            }
        }
    }
}
