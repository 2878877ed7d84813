/*
 * Command that prints selection diagnostics for the active document. It compares the plain
 * selected-object count, the count with lights and grips included, and a count from walking every
 * document object. It then lists each selected object's state and switches the selection area
 * service on to request a recalculation.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Normero.Features.Area.Services;

namespace Normero.Commands
{
    public class DiagnosticsCommand : Command
    {
        public DiagnosticsCommand()
        {
            // Each construction overwrites the static Instance, so it holds the last command
            // object built.
            Instance = this;
        }

        public static DiagnosticsCommand Instance { get; private set; }

        public override string EnglishName => "NormeRoDiagnostics";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("=== Normero Deep Selection Diagnostics ===");
            RhinoApp.WriteLine($"Active Doc: {doc.Name ?? "Untitled"} (Runtime ID: {doc.RuntimeSerialNumber})");
            
            var selectedObjects = doc.Objects.GetSelectedObjects(false, false).ToList();
            // The two flags include lights and grips, which the count on the line above leaves
            // out.
            var deepSelected = doc.Objects.GetSelectedObjects(true, true).ToList();
            
            RhinoApp.WriteLine($"Standard Selection Count: {selectedObjects.Count}");
            RhinoApp.WriteLine($"Deep Selection Count: {deepSelected.Count}");

            int iteratedCount = 0;
            foreach (var obj in doc.Objects)
            {
                // An object is counted if either form of the check, with or without sub-objects,
                // reports a non-zero selection state.
                if (obj.IsSelected(true) > 0 || obj.IsSelected(false) > 0)
                {
                    iteratedCount++;
                    RhinoApp.WriteLine($"Found Selected Object: {obj.ShortDescription(false)} (ID: {obj.Id})");
                    RhinoApp.WriteLine($"  - IsHidden: {obj.IsHidden}");
                    RhinoApp.WriteLine($"  - IsLocked: {obj.IsLocked}");
                    RhinoApp.WriteLine($"  - Layer: {doc.Layers[obj.Attributes.LayerIndex].Name}");
                    RhinoApp.WriteLine($"  - Geometry Type: {obj.Geometry?.ObjectType}");
                }
            }
            
            RhinoApp.WriteLine($"Manual Iterator Selection Count: {iteratedCount}");
            
            // Also trigger a manual area calc to see the log
            var areaService = Normero.Features.Area.Services.SelectionAreaService.Instance;
            // Instance is null until the service exists; the service is switched on before the
            // request and stays on afterwards.
            if (areaService != null)
            {
                RhinoApp.WriteLine("\nManually enabling and triggering AreaService...");
                areaService.Enable();
                areaService.RequestAreaUpdate();
            }
            
            RhinoApp.WriteLine("\n=== End Deep Diagnostics ===");
            return Result.Success;
        }
    }
}
