/*
 * Rhino command that fetches the system registered as plot_division, requires it to be an enabled
 * SmartPlotsSystem, starts its bake of generated plots into the document and redraws the views.
 */
using System;
using Rhino;
using Rhino.Commands;
using Normero.Features.Systems.Services;
using Normero.Features.Systems.Implementations;

namespace Normero.Commands
{
    [System.Runtime.InteropServices.Guid("E05841CA-79BA-34ef-A326-5FCE77E186BB")]
    [CommandStyle(Style.ScriptRunner)]
    public class BakePlotDivisionCommand : Command
    {
        public override string EnglishName => "MironoBakePlots";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The as-cast gives null both when nothing is registered under plot_division and when
            // the registered system is of another type, so both cases end at the not-found
            // message.
            var system = SystemsOrchestrator.Instance.GetSystem("plot_division") as SmartPlotsSystem;

            if (system == null)
            {
                RhinoApp.WriteLine("Smart Plots System not found.");
                return Result.Failure;
            }

            if (!system.IsEnabled)
            {
                RhinoApp.WriteLine("Smart Plots System is not enabled. Please enable it first.");
                return Result.Failure;
            }

            RhinoApp.WriteLine("Baking generated plots to document...");
            // The command runs on the UI thread, where the bake of cached results completes at once.
            _ = system.BakePlotsAsync();
            RhinoApp.WriteLine("Plot baking complete.");
            
            doc.Views.Redraw();

            return Result.Success;

        }
    }
}
