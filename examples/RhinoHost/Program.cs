// The example host: loads the plug-in as Rhino does, opens its panel, then plays the page.
// Each stdin line that starts with '{' is posted as the page's web message; any other line runs as a
// Rhino command script, but "_-Open <scene file>" and "_-Save <path>" open and save the document as Rhino does.
// What the bridge posts back and what RhinoApp.WriteLine writes go to stdout.
// A folder dialog is answered with the folder in RHINOHOST_FOLDER; unset or empty, it is cancelled.
using RhinoHost;
using Rhino.PlugIns;

var host = new NormeroHost();
host.PageMessage += json => Console.WriteLine(json);
Eto.Headless.HeadlessPlatform.SelectFolder = (_, _) => Environment.GetEnvironmentVariable("RHINOHOST_FOLDER");
if (host.Start(args.Length > 0 ? args[0] : null) != LoadReturnCode.Success) return 1;

var responses = new List<Task>();
string? line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    if (line.StartsWith('{')) responses.Add(host.Post(line));
    else
    {
        Task.WaitAll(responses.ToArray(), TimeSpan.FromMinutes(5));
        if (line.StartsWith("_-Open ")) host.Open(line[7..].Trim().Trim('"'));
        else if (line.StartsWith("_-Save ")) host.Save(line[7..].Trim().Trim('"'));
        else host.RunScript(line);
    }
}
Task.WaitAll(responses.ToArray(), TimeSpan.FromMinutes(5));
host.Stop();
return 0;
