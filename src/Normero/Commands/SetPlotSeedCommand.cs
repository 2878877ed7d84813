/*
 * Command that stores a generation seed from 1 to 100 on selected plots. It keeps only selected
 * objects whose urban 2d preset data has the preset id plots, then asks for the seed. It writes
 * the seed as generation_seed into each plot's params and saves that data back through the
 * semantic key service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Normero.Features.Semantic.Services;

namespace Normero.Commands
{
    /// <summary>
    /// Command to set a persistent "seed" on plots for variation control.
    /// Allows user to quickly generate different variations by incrementing seed.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class SetPlotSeedCommand : Command
    {
        public override string EnglishName => "MironoSetPlotSeed";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Get selected objects
            var selectedObjects = doc.Objects.GetSelectedObjects(false, false).ToList();
            
            if (!selectedObjects.Any())
            {
                RhinoApp.WriteLine("No objects selected. Please select plot(s) first.");
                return Result.Cancel;
            }

            // Check if they are plots
            var plotIds = new List<Guid>();
            foreach (var obj in selectedObjects)
            {
                var data = SemanticKeyManagementService.Instance.GetPresetData(obj.Id, "urban", "2d");
                // The match on the preset id is exact; objects with no urban 2d data give null and
                // are dropped.
                if (data?.PresetId == "plots")
                    plotIds.Add(obj.Id);
            }

            if (!plotIds.Any())
            {
                RhinoApp.WriteLine("No plots selected. Please select plot objects.");
                return Result.Cancel;
            }

            // Get seed from user
            int seed = 1;
            // The limits 1 and 100 are passed to the prompt, and 1 is the default shown; a
            // cancelled prompt returns its own result.
            var result = RhinoGet.GetInteger("Enter variation seed number (1-100)", false, ref seed, 1, 100);
            
            if (result != Result.Success) return result;

            // The range check is repeated after the prompt, so a value outside 1 to 100 ends the
            // command before anything is written.
            if (seed < 1 || seed > 100)
            {
                RhinoApp.WriteLine("Seed must be between 1 and 100.");
                return Result.Cancel;
            }

            // Apply seed to all selected plots
            int appliedSeed = 0;
            foreach (var plotId in plotIds)
            {
                // Data is read again for each plot; a plot whose data now reads as null is skipped
                // and not counted.
                var existingData = SemanticKeyManagementService.Instance.GetPresetData(plotId, "urban", "2d");
                if (existingData != null)
                {
                    if (existingData.Params == null)
                        existingData.Params = new Dictionary<string, object>();
                    
                    existingData.Params["generation_seed"] = seed;
                    
                    // Each plot is saved on its own with its own params, so the seed is set
                    // without replacing other plots' params.
                    SemanticKeyManagementService.Instance.SetPresetData(
                        new[] { plotId }, "urban", existingData, "2d");
                        
                    appliedSeed++;
                }
            }

            RhinoApp.WriteLine($"✓ Set seed to {seed} for {appliedSeed} plot(s)");
            RhinoApp.WriteLine($"Run 'MironoGenerateBlocks' to regenerate blocks with new seed.");
            
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
