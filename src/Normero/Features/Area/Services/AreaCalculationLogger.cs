/*
 * Writes one plain-text debug file per call, for either an area breakdown (LogCalculationPayload)
 * or the vertical edges of a stack graph (LogGraphSnapshot). Each call picks its target folder
 * when it runs: the session path from SessionManager if it is non-empty and can be created,
 * otherwise the fallback folder fixed once by the static constructor. Both methods take the same
 * lock, build the whole text in a StringBuilder and write it in one WriteAllText call. Any
 * exception raised while building or writing is caught and dropped, so a logging failure never
 * reaches the area calculation that called it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Rhino;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Area.Core;
using Normero.Features.Semantic.Graph;

namespace Normero.Features.Area.Services
{
    /// <summary>
    /// Logger for area calculation debugging and analysis.
    /// Logs complete payload including geometry info, calculation parameters,
    /// face classifications, and results for later debugging.
    /// </summary>
    public static class AreaCalculationLogger
    {
        /// <summary>
        /// Set only by the static constructor, so it stays the same for the life of the process. It
        /// is used whenever the session path is missing or cannot be created.
        /// </summary>
        private static readonly string FallbackLogDirectory;
        /// <summary>
        /// Shared by both log methods, so only one file is built and written at a time. Names have
        /// one-second resolution, so a second call for the same id prefix in the same second
        /// overwrites the first file instead of racing it.
        /// </summary>
        private static readonly object LogLock = new object();
        
        /// <summary>
        /// Walks up from the assembly folder to the first ancestor that contains a "logs" folder.
        /// For example, if the assembly is in X/bin/Debug and X/logs exists, files go to
        /// X/logs/area-calculations. If no such folder exists, they go to the temp path under
        /// Normero/area-calculations.
        /// </summary>
        static AreaCalculationLogger()
        {
            // Find solution root by navigating up from current directory
            string currentDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The walk starts at the assembly folder itself, so a "logs" folder right beside the
            // assembly already counts as a match.
            string solutionRoot = currentDir;
            
            // Walk up to find the solution root (where logs exists)
            while (solutionRoot != null && !Directory.Exists(Path.Combine(solutionRoot, "logs")))
            {
                // GetParent returns null at the filesystem root; the break then leaves
                // solutionRoot at the root, which is why the match is checked again below.
                DirectoryInfo parent = Directory.GetParent(solutionRoot);
                if (parent == null) break;
                solutionRoot = parent.FullName;
            }
            
            // The loop can stop without a match, either at the root or because GetDirectoryName
            // gave null. This second check separates those cases from a real find.
            if (solutionRoot != null && Directory.Exists(Path.Combine(solutionRoot, "logs")))
            {
                FallbackLogDirectory = Path.Combine(solutionRoot, "logs", "area-calculations");
            }
            else
            {
                // Used when no ancestor folder has "logs", for example when the assembly is
                // installed outside a source tree.
                FallbackLogDirectory = Path.Combine(Path.GetTempPath(), "Normero", "area-calculations");
            }

            // Ensure fallback directory exists
            try
            {
                // CreateDirectory builds every missing level and does nothing if the folder
                // already exists. If it fails here, later writes into the missing folder throw,
                // and the log methods' catch blocks drop them.
                Directory.CreateDirectory(FallbackLogDirectory);
            }
            catch (Exception)
            {
                // Ignore if we can't create the directory
            }
        }

        /// <summary>
        /// Gets the session path for area calculations logs.
        /// Falls back to the fallback log directory if no session path is available.
        /// </summary>
        private static string GetAreaCalculationsDirectory()
        {
            // Try using SessionManager to get the session path
            string sessionPath = SessionManager.GetPanelAreaCalculationsPath();
            // A null or empty session path goes straight to the fallback folder.
            if (!string.IsNullOrEmpty(sessionPath))
            {
                try
                {
                    // Creating the session folder can throw, for example on an invalid path or
                    // denied access. The catch below then returns the fallback folder instead.
                    if (!Directory.Exists(sessionPath))
                    {
                        Directory.CreateDirectory(sessionPath);
                    }
                    // The session path wins whenever it exists or could be created, so logs follow
                    // the current session once SessionManager supplies a path.
                    return sessionPath;
                }
                catch (Exception)
                {
                    // SessionManager not set up, will fall through to fallback
                }
            }
            
            // Fallback to solution logs
            return FallbackLogDirectory;
        }

        /// <summary>
        /// Logs the calculation payload including geometry and calculation details.
        /// </summary>
        /// <param name="objectId">ID of the object being calculated</param>
        /// <param name="breakdown">Area breakdown result</param>
        /// <param name="doc">Rhino document</param>
        /// <param name="totalBrepArea">Total brep area from raw geometry</param>
        /// <param name="classifiedArea">Sum of classified faces area</param>
        /// <param name="floorFaceCount">Number of floor faces</param>
        /// <param name="roofFaceCount">Number of roof faces</param>
        /// <param name="facadeFaceCount">Number of facade faces</param>
        /// <param name="soffitFaceCount">Number of soffit faces</param>
        public static void LogCalculationPayload(
            Guid objectId,
            AreaBreakdown breakdown,
            RhinoDoc doc,
            double totalBrepArea,
            double classifiedArea,
            int floorFaceCount,
            int roofFaceCount,
            int facadeFaceCount,
            int soffitFaceCount,
            string testCaseName = null)
        {
            // This guard sits outside the try because nothing can be logged without a breakdown,
            // and the doc is needed for the units line.
            if (breakdown == null || doc == null) return;

            try
            {
                lock (LogLock)
                {
                    DateTime now = DateTime.Now;
                    // The name has one-second resolution, and Substring(0, 8) takes the first hex
                    // group of the Guid's default text. The result looks like
                    // "yyyy-MM-dd_HH-mm-ss_3f2a9c1e.log", with the test case name inserted before
                    // the id prefix when one is given.
                    string timestamp = now.ToString("yyyy-MM-dd_HH-mm-ss");
                    string fileName = testCaseName != null
                        ? $"{timestamp}_{testCaseName}_{objectId.ToString().Substring(0, 8)}.log"
                        : $"{timestamp}_{objectId.ToString().Substring(0, 8)}.log";
                    // The folder is resolved on each call, so a session path that SessionManager
                    // provides later is picked up without a restart.
                    string filePath = Path.Combine(GetAreaCalculationsDirectory(), fileName);

                    var sb = new StringBuilder();
                    sb.AppendLine("========================================");
                    sb.AppendLine("AREA CALCULATION DEBUG PAYLOAD");
                    sb.AppendLine("========================================");
                    sb.AppendLine();
                    
                    if (testCaseName != null)
                    {
                        sb.AppendLine($"Test Case: {testCaseName}");
                        sb.AppendLine();
                    }

                    sb.AppendLine($"ObjectId: {objectId}");
                    sb.AppendLine($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine($"Doc Units: {doc.ModelUnitSystem}");
                    sb.AppendLine();

                    // Calculation Results
                    sb.AppendLine("--- FINAL BREAKDOWN ---");
                    sb.AppendLine($"Floor Area:   {breakdown.FloorArea:F4}");
                    sb.AppendLine($"Roof Area:    {breakdown.RoofArea:F4}");
                    sb.AppendLine($"Facade Area:  {breakdown.FacadeArea:F4}");
                    // Only floor, roof and facade are summed here; soffit appears only as a face
                    // count below.
                    sb.AppendLine($"Total:        {(breakdown.FloorArea + breakdown.RoofArea + breakdown.FacadeArea):F4}");
                    sb.AppendLine();

                    // Diagnostic Info
                    sb.AppendLine("--- DIAGNOSTIC INFO ---");
                    sb.AppendLine($"StackMethod:    {breakdown.StackMethod ?? "null"}");
                    sb.AppendLine($"CoverageMethod: {breakdown.CoverageMethod ?? "null"}");
                    sb.AppendLine($"LevelCount:     {breakdown.LevelCount}");
                    sb.AppendLine($"SemanticType:   {breakdown.SemanticType ?? "null"}");
                    // ContextWeight is nullable: the ?. operator gives null when it has no value,
                    // and that null prints as "null" instead of a number.
                    sb.AppendLine($"ContextWeight:  {breakdown.ContextWeight?.ToString("F4") ?? "null"}");
                    sb.AppendLine($"ErrorMessage:   {breakdown.ErrorMessage ?? "none"}");
                    sb.AppendLine($"ClusterId:      {breakdown.ClusterId?.ToString() ?? "null"}");
                    sb.AppendLine($"SpaceId:        {breakdown.SpaceId?.ToString() ?? "null"}");
                    sb.AppendLine();

                    // Classification Summary
                    sb.AppendLine("--- CLASSIFICATION SUMMARY ---");
                    sb.AppendLine($"TotalBrepArea:    {totalBrepArea:F4}");
                    sb.AppendLine($"ClassifiedArea:   {classifiedArea:F4}");
                    // The gap is a percentage of the raw brep area, and Abs makes
                    // over-classification count the same as under-classification. For example, a
                    // total of 200 with 190 classified gives 5.00%, and 210 classified also gives
                    // 5.00%. A total of zero or less prints 0 and skips the division.
                    double discrepancy = totalBrepArea > 0 ? Math.Abs(totalBrepArea - classifiedArea) / totalBrepArea * 100 : 0;
                    sb.AppendLine($"Discrepancy:      {discrepancy:F2}%");
                    sb.AppendLine();
                    sb.AppendLine($"Face Counts:");
                    sb.AppendLine($"  Floor:   {floorFaceCount}");
                    sb.AppendLine($"  Roof:    {roofFaceCount}");
                    sb.AppendLine($"  Facade:  {facadeFaceCount}");
                    sb.AppendLine($"  Soffit:  {soffitFaceCount}");
                    // This total counts soffit faces too, unlike the area total in the breakdown
                    // section.
                    sb.AppendLine($"  Total:   {floorFaceCount + roofFaceCount + facadeFaceCount + soffitFaceCount}");
                    sb.AppendLine();

                    // Face Analysis Details (if available)
                    if (breakdown.FaceAnalysisResults != null && breakdown.FaceAnalysisResults.Count > 0)
                    {
                        sb.AppendLine("--- FACE ANALYSIS RESULTS (Top 10) ---");
                        // Negative widths left-align each header, so the headers line up with the
                        // row format below.
                        sb.AppendLine($"{"Index",-6} {"Area",-12} {"Classification",-12} {"NormalZ",-10} {"CenterZ",-10} Reason");
                        sb.AppendLine(new string('-', 120));

                        // Faces are sorted by area, largest first, and cut to ten.
                        // OrderByDescending is stable, so faces with equal areas keep their input
                        // order.
                        var sortedFaces = System.Linq.Enumerable.Take(
                            System.Linq.Enumerable.OrderByDescending(breakdown.FaceAnalysisResults, f => f.Area), 
                            10);

                        foreach (var face in sortedFaces)
                        {
                            // In "{x,-12:F4}" the alignment is applied after the F4 formatting, so
                            // each number is padded to the same column as its header.
                            sb.AppendLine($"{face.FaceIndex,-6} {face.Area,-12:F4} {face.Classification,-12} {face.AverageNormalZ,-10:F4} {face.CenterZ,-10:F4} {face.ClassificationReason}");
                        }
                        
                        // For example, 14 analysed faces print ten rows followed by "... (4 more
                        // faces)".
                        if (breakdown.FaceAnalysisResults.Count > 10)
                        {
                            sb.AppendLine($"... ({breakdown.FaceAnalysisResults.Count - 10} more faces)");
                        }
                        sb.AppendLine();
                    }

                    sb.AppendLine("========================================");

                    // WriteAllText creates the file, or replaces one with the same name.
                    File.WriteAllText(filePath, sb.ToString());
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs the graph/edge information for stack/level debugging.
        /// </summary>
        /// <param name="objectId">Object ID</param>
        /// <param name="edges">List of graph edges</param>
        /// <param name="boundingBoxes">Dictionary of object bounding boxes</param>
        /// <param name="minVerticalOffset">Minimum vertical offset for level detection</param>
        public static void LogGraphSnapshot(
            Guid objectId,
            List<GraphEdge> edges,
            Dictionary<Guid, (double MinZ, double MaxZ)> boundingBoxes,
            double minVerticalOffset,
            string testCaseName = null)
        {
            // There is no null guard on the arguments. A null boundingBoxes throws at the first
            // ContainsKey, the catch swallows it, and no file is written because the write comes
            // last.
            try
            {
                lock (LogLock)
                {
                    DateTime now = DateTime.Now;
                    string timestamp = now.ToString("yyyy-MM-dd_HH-mm-ss");
                    string fileName = testCaseName != null
                        ? $"{timestamp}_{testCaseName}_graph_{objectId.ToString().Substring(0, 8)}.log"
                        : $"{timestamp}_graph_{objectId.ToString().Substring(0, 8)}.log";
                    string filePath = Path.Combine(GetAreaCalculationsDirectory(), fileName);

                    var sb = new StringBuilder();
                    sb.AppendLine("========================================");
                    sb.AppendLine("GRAPH SNAPSHOT - STACK/LEVEL DEBUG");
                    sb.AppendLine("========================================");
                    sb.AppendLine();
                    
                    if (testCaseName != null)
                    {
                        sb.AppendLine($"Test Case: {testCaseName}");
                        sb.AppendLine();
                    }

                    sb.AppendLine($"ObjectId: {objectId}");
                    sb.AppendLine($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine();
                    // This is the threshold that each "Is Above" line below is compared against.
                    sb.AppendLine($"MIN_VERTICAL_OFFSET: {minVerticalOffset:F4}");
                    sb.AppendLine();

                    // Current object bbox
                    if (boundingBoxes.ContainsKey(objectId))
                    {
                        // The current object's box section appears only when the dictionary has an
                        // entry for objectId.
                        var currentBbox = boundingBoxes[objectId];
                        sb.AppendLine("--- CURRENT OBJECT BBOX ---");
                        sb.AppendLine($"MinZ: {currentBbox.MinZ:F4}");
                        sb.AppendLine($"MaxZ: {currentBbox.MaxZ:F4}");
                        sb.AppendLine($"Height: {currentBbox.MaxZ - currentBbox.MinZ:F4}");
                        sb.AppendLine();
                    }

                    // Edges
                    sb.AppendLine($"--- EDGES ({edges?.Count ?? 0} total) ---");
                    // A null edges list and an empty one both give the "(No edges)" text, and the
                    // header above prints a count of 0 for either.
                    if (edges != null && edges.Count > 0)
                    {
                        foreach (var edge in edges)
                        {
                            sb.AppendLine($"Target: {edge.TargetId}");
                            // The edge types are the keys of EdgeWeights, joined with commas.
                            sb.AppendLine($"  Edge Types: {string.Join(", ", edge.EdgeWeights.Keys)}");
                            sb.AppendLine($"  Vertical Offset: {edge.VerticalOffset:F4}");
                            
                            // Get target bbox and check if it's above
                            if (boundingBoxes.ContainsKey(edge.TargetId))
                            {
                                var targetBbox = boundingBoxes[edge.TargetId];
                                sb.AppendLine($"  Target BBox: MinZ={targetBbox.MinZ:F4}, MaxZ={targetBbox.MaxZ:F4}");
                                
                                // The gap needs both boxes, so an edge whose target box is
                                // missing, or whose source box is missing, gets no gap lines.
                                if (boundingBoxes.ContainsKey(objectId))
                                {
                                    var currentBbox = boundingBoxes[objectId];
                                    // The gap is positive when the target starts above the current
                                    // top. For example, current MaxZ 3.0 and target MinZ 3.2 give
                                    // a gap of 0.2, which prints True with an offset of 0.1.
                                    // Target MinZ 2.9 gives -0.1 and prints False.
                                    double gap = targetBbox.MinZ - currentBbox.MaxZ;
                                    sb.AppendLine($"  Gap (target.MinZ - current.MaxZ): {gap:F4}");
                                    // The test is strictly greater than, so a gap equal to the
                                    // offset prints False.
                                    sb.AppendLine($"  Is Above (gap > MIN_VERTICAL_OFFSET): {gap > minVerticalOffset}");
                                }
                            }
                            sb.AppendLine();
                        }
                    }
                    else
                    {
                        sb.AppendLine("(No edges)");
                        sb.AppendLine();
                    }

                    sb.AppendLine("========================================");

                    // The whole snapshot lands in one write, after all of it has been built.
                    File.WriteAllText(filePath, sb.ToString());
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gets the current log directory path.
        /// </summary>
        public static string GetLogDirectory() => GetAreaCalculationsDirectory();
    }
}
