// Part of the stand-in for the Rhino host (RhinoCommon): the save-file dialog. The headless host has no
// user; as on Rhino's command line in a script, the file name is the running script's next word.
namespace Rhino.UI
{
    public class SaveFileDialog
    {
        public string Title { get; set; } = "";
        public string Filter { get; set; } = "";
        public string DefaultExt { get; set; } = "";
        public string FileName { get; set; } = "";

        /// <summary>True when a file name was given (the script's next word), which becomes FileName.</summary>
        public bool ShowSaveDialog()
        {
            var name = Rhino.Input.Prompt.Ask(string.IsNullOrEmpty(Title) ? "File name" : Title, null);
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (!string.IsNullOrEmpty(DefaultExt) && !Path.HasExtension(name)) name += "." + DefaultExt.TrimStart('.');
            FileName = name;
            return true;
        }
    }
}
