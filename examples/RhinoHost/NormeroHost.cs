// The host's part around the Normero plug-in: UI thread and Eto, the scene, NormeRoPlugIn and its
// commands, Idle, the Normero panel and its bridge, and the page's side of the browser engine.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Normero.Core.Plugin;
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime;

namespace RhinoHost;

public sealed class NormeroHost
{
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _pending = new();
    private readonly TaskCompletionSource _pageReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _nextId;

    public NormeRoPlugIn PlugIn { get; private set; } = null!;

    /// <summary>Everything the bridge posts to the page (responses and events), as JSON text.</summary>
    public event Action<string>? PageMessage;

    /// <summary>Starts the host, loads the scene (if any) and the plug-in, and opens the panel.</summary>
    public LoadReturnCode Start(string? scenePath)
    {
        HostStandIn.Start();
        CoreWebView2.MessagePostedToPage += (_, json) => FromBridge(json);
        CoreWebView2.ScriptSentToPage += (_, script) => { if (ScriptMessage(script) is { } json) FromBridge(json); };
        if (scenePath != null) SceneFile.Load(scenePath);
        PlugIn = HostStandIn.Invoke(() => new NormeRoPlugIn());
        HostStandIn.CreateCommands(typeof(NormeRoPlugIn).Assembly);
        var code = HostStandIn.LoadPlugIn(PlugIn, out var error);
        if (code != LoadReturnCode.Success) { Console.Error.WriteLine(error); return code; }
        HostStandIn.RaiseIdle();
        HostStandIn.RunScript("Normero");
        if (!_pageReady.Task.Wait(TimeSpan.FromSeconds(60))) Console.Error.WriteLine("The panel's bridge did not connect.");
        return code;
    }

    /// <summary>Posts a message as the page does and returns the bridge's response to it.</summary>
    public Task<JsonObject> Post(string json)
    {
        var message = JsonNode.Parse(json)!.AsObject();
        var id = message["requestId"]?.ToString() ?? (message["requestId"] = "host-" + Interlocked.Increment(ref _nextId)).ToString();
        var tcs = _pending.GetOrAdd(id, _ => new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously));
        CoreWebView2.Current!.PostWebMessageFromPage(message.ToJsonString());
        return tcs.Task;
    }

    /// <summary>Sends a page request for a command and returns the response.</summary>
    public Task<JsonObject> Request(string command, object? payload = null) =>
        Post(new JsonObject
        {
            ["type"] = "request",
            ["command"] = command,
            ["payload"] = System.Text.Json.JsonSerializer.SerializeToNode(payload ?? new { }),
        }.ToJsonString());

    public bool RunScript(string script) => HostStandIn.RunScript(script);

    /// <summary>Opens a scene file as Rhino opens a model: the current document closes first; a missing file keeps it.</summary>
    public void Open(string scenePath)
    {
        if (!File.Exists(scenePath)) { RhinoApp.WriteLine($"File not found: {scenePath}"); return; }
        HostStandIn.CloseDocument(RhinoDoc.ActiveDoc);
        SceneFile.Load(scenePath);
    }

    /// <summary>Saves the active document to the path as Rhino does (BeginSaveDocument, EndSaveDocument).</summary>
    public void Save(string path) => HostStandIn.SaveDocument(RhinoDoc.ActiveDoc, path);

    /// <summary>Closes the host as Rhino exits: Closing, then the plug-in unloads (OnShutdown).</summary>
    public void Stop() => HostStandIn.Exit(PlugIn);

    private void FromBridge(string json)
    {
        PageMessage?.Invoke(json);
        JsonObject? message;
        try { message = JsonNode.Parse(json) as JsonObject; } catch { return; }
        if (message?["command"]?.ToString() == "hostObjectReady") _pageReady.TrySetResult();
        if (message?["type"]?.ToString() == "response" && message["requestId"]?.ToString() is { } id
            && _pending.TryRemove(id, out var tcs))
            tcs.TrySetResult(message);
    }

    /// <summary>The message inside an event script: the JSON.parse('...') argument, unescaped.</summary>
    private static string? ScriptMessage(string script)
    {
        const string start = "JSON.parse('";
        var i = script.IndexOf(start, StringComparison.Ordinal);
        if (i < 0) return null;
        var sb = new StringBuilder();
        for (i += start.Length; i < script.Length && script[i] != '\''; i++)
        {
            if (script[i] != '\\' || ++i >= script.Length) { sb.Append(script[i]); continue; }
            sb.Append(script[i] switch { 'n' => '\n', 'r' => '\r', 't' => '\t', var c => c });
        }
        return sb.ToString();
    }
}
