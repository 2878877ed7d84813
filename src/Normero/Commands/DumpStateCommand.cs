using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Rhino;
using Rhino.Commands;

namespace Normero.Commands
{
    public class DumpStateCommand : Command
    {
        public DumpStateCommand()
        {
            Instance = this;
        }

        public static DumpStateCommand Instance { get; private set; }

        public override string EnglishName => "MironoDumpState";

        /// <summary>
        /// Writes every object that has at least one "mirono:" user-string key to JSON, tagged with
        /// its Rhino guid, layer, type and selection state.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("=== Normero AI State Dump ===");
            
            var dump = new List<Dictionary<string, string>>();
            
            foreach (var obj in doc.Objects.GetObjectList(Rhino.DocObjects.ObjectType.AnyObject))
            {
                var objDict = new Dictionary<string, string>();
                bool foundSemantic = false;
                
                var userStrings = obj.Attributes.GetUserStrings();
                if (userStrings != null && userStrings.Count > 0)
                {
                    // Extract everything starting with mirono:
                    foreach (var key in userStrings.AllKeys)
                    {
                        // Keys match case-sensitively, so "Mirono:" keys are left out.
                        if (key.StartsWith("mirono:"))
                        {
                            foundSemantic = true;
                            objDict[key] = userStrings[key];
                        }
                    }
                    
                    if (foundSemantic)
                    {
                        // Include Rhino metadata for context linking
                        objDict["rhino:guid"] = obj.Id.ToString();
                        objDict["rhino:layer"] = doc.Layers[obj.Attributes.LayerIndex].Name;
                        // Assumes any object with semantic keys has geometry; a null Geometry
                        // would throw here.
                        objDict["rhino:type"] = obj.Geometry.ObjectType.ToString();
                        objDict["rhino:selected"] = obj.IsSelected(false) > 0 ? "true" : "false";
                        
                        dump.Add(objDict);
                    }
                }
            }
            
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(dump, options);
            
            string basePath = GetProjectRootOrDesktop();
            // The UTC second-resolution timestamp keeps one file per run; two runs in the same
            // second overwrite each other.
            string timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            string filePath = Path.Combine(basePath, $"normero_state_{timestamp}.json");
            string latestFilePath = Path.Combine(basePath, "normero_live_state.json");
            
            try 
            {
                // The timestamped copy is written first, so a failure on the live file can leave
                // only the history copy updated.
                File.WriteAllText(filePath, json);
                // The live file is overwritten on every run, so it always holds the latest dump.
                File.WriteAllText(latestFilePath, json);
                
                RhinoApp.WriteLine($"Dumped {dump.Count} semantic objects.");
                RhinoApp.WriteLine($"Saved to: {latestFilePath}");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Failed to write dump file: {ex.Message}");
                return Result.Failure;
            }
            
            return Result.Success;
        }
        
        /// <summary>
        /// Walks up from the build output to the first folder named Normero that contains
        /// .agent/context. Any IO error, or reaching the root, falls back to the Desktop.
        /// </summary>
        private string GetProjectRootOrDesktop()
        {
            // Try to find project root by traversing up from the build output directory
            try
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Stops before the filesystem root, so a folder at the root itself is never
                // checked.
                while (dir != null && dir.Parent != null)
                {
                    if (dir.Name.Equals("Normero", StringComparison.OrdinalIgnoreCase))
                    {
                        string contextDir = Path.Combine(dir.FullName, ".agent", "context");
                        if (Directory.Exists(contextDir)) return contextDir;
                    }
                    dir = dir.Parent;
                }
            }
            catch {}
            
            return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }
    }
}
