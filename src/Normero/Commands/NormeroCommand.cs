/*
 * Command that opens the Normero web panel and reports any exception, with its stack trace, as a
 * failure.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.DocObjects;
using Normero.Core.Panels;

namespace Normero.Commands
{
    /// <summary>
    /// Opens the main Normero panel, located by the GUID of the WebPanel type.
    /// </summary>
    public class NormeroCommand : Command
    {
        public NormeroCommand()
        {
            Instance = this;
        }

        public static NormeroCommand Instance { get; private set; }

        public override string EnglishName => "Normero";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                // typeof(WebPanel).GUID is the value of a Guid attribute on that class when
                // present, otherwise a generated id, so the panel must be registered under this
                // same id for OpenPanel to find it.
                var panelId = typeof(WebPanel).GUID;
                RhinoApp.WriteLine($"Opening Normero panel (ID: {panelId})...");
                Panels.OpenPanel(panelId);
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error opening Normero panel: " + ex.Message);
                RhinoApp.WriteLine("Stack trace: " + ex.StackTrace);
                return Result.Failure;
            }
        }
    }
}
