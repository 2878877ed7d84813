/*
 * Command that asks for a material visualization mode, hands the current selection to a shared
 * MaterialConduit and turns the conduit on for any mode but None. The conduit is a static field
 * created on first run, so its mode and objects persist between runs.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Visualization;

namespace Normero.Commands
{
public class MironoShowMaterialPropertiesCommand : Command
{
    private static MaterialConduit _conduit;
    
    public MironoShowMaterialPropertiesCommand()
    {
        Instance = this;
    }
    
    ///<summary>The only instance of this command.</summary>
    public static MironoShowMaterialPropertiesCommand Instance { get; private set; }
    
    public override string EnglishName => "MironoShowMaterialProperties";
    
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (_conduit == null)
        {
            _conduit = new MaterialConduit();
        }
        
        var go = new GetOption();
        go.SetCommandPrompt("Select visualization mode");
        
        go.AddOption("None");
        go.AddOption("Albedo");
        go.AddOption("Emissivity");
        go.AddOption("VegetationMode");
        go.AddOption("TemperatureProvider");
        
        if (go.Get() != GetResult.Option)
            return Result.Cancel;
            
        int idx = go.OptionIndex();
        // Option indices start at 1, so None (1) maps to enum value 0 and TemperatureProvider (5)
        // to 4; the cast relies on the enum values following this option order.
        _conduit.Mode = (MaterialConduit.VisualizationMode)(idx - 1);
        // The conduit shows the selected objects, coloured for the chosen mode.
        _conduit.SetObjects(doc.Objects.GetSelectedObjects(false, false));
        _conduit.Enabled = _conduit.Mode != MaterialConduit.VisualizationMode.None;
        
        doc.Views.Redraw();
        
        return Result.Success;
    }
}
}
