/*
 * Sets SmartPlotsConduit's colour mode from a string, redraws the active document's views and
 * returns the mode that was applied. A null Mode resolves to typology, and any unrecognised string
 * resolves to Default.
 */
using Normero.Core.Infrastructure.Services;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Services;
using Normero.Features.Systems.Visualization;
using System.Threading.Tasks;
using Rhino;

namespace Normero.Features.Systems.Handlers
{
    /// <summary>
    /// Switches SmartPlotsConduit between default, typology, density and quality rendering.
    /// </summary>
    public class SetPlotColorModeHandler
    {
        public class SetPlotColorModeRequest
        {
            public string Mode { get; set; } = "typology"; // default | typology | density | quality
        }

        public class SetPlotColorModeResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public string Mode { get; set; } = "";
        }

        public Task<SetPlotColorModeResponse> HandleSetPlotColorModeAsync(SetPlotColorModeRequest request)
        {
            try
            {
                // Matching ignores letter case because the input is lowercased first, so "Density"
                // and "DENSITY" both select Density.
                var mode = (request.Mode ?? "typology").ToLowerInvariant() switch
                {
                    "density"  => SmartPlotsConduit.PlotColorMode.Density,
                    "typology" => SmartPlotsConduit.PlotColorMode.Typology,
                    "quality"  => SmartPlotsConduit.PlotColorMode.Quality,
                    _          => SmartPlotsConduit.PlotColorMode.Default,
                };

                SmartPlotsConduit.Instance.ColorMode = mode;
                // Without a redraw the new colours would not appear until the next view refresh.
                // With no active document the mode is still stored.
                RhinoDoc.ActiveDoc?.Views.Redraw();

                // The response echoes the resolved enum name, so an unrecognised input comes back
                // as "default".
                return Task.FromResult(new SetPlotColorModeResponse
                {
                    Success = true,
                    Mode = mode.ToString().ToLowerInvariant()
                });
            }
            catch (System.Exception ex)
            {
                PanelLogger.LogError($"SetPlotColorModeHandler: {ex.Message}");
                return Task.FromResult(new SetPlotColorModeResponse { Success = false, Mode = request.Mode ?? "", Error = ex.Message });
            }
        }
    }
}
