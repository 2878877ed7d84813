using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rhino;
using RhinoHost;
using Xunit;

namespace Normero.Tests.Support;

[CollectionDefinition("Host")]
public class HostCollection : ICollectionFixture<HostFixture> { }

/// <summary>
/// The program's start, once for every test of the "Host" collection: the example host loads the shipped
/// scene and the plug-in, opens the panel, and plays the page. The outside-server stand-ins (stubs/services
/// on 127.0.0.1:5080, azurite on :10002) are started by .ci/run.
/// </summary>
public sealed class HostFixture : IDisposable
{
    public const string Services = "http://127.0.0.1:5080";
    public const string Tenant = "7d1d3d55-1b0a-4f3c-9a55-3c2f2b6f0e11";
    public const string ClientId = "normero-tests";
    public const string User = "ana@company.example";

    private readonly StringBuilder _output = new();
    private readonly object _outputLock = new();

    public NormeroHost Host { get; } = new();
    public string Home { get; }

    public HostFixture()
    {
        Home = Directory.CreateTempSubdirectory("normero-home").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        var config = Path.Combine(Home, "config", "Normero");
        Directory.CreateDirectory(config);
        Directory.CreateDirectory(Path.Combine(Home, "data"));
        File.WriteAllText(Path.Combine(config, "auth_config.json"), JsonSerializer.Serialize(new
        {
            TenantId = Tenant,
            ClientId,
            Authority = $"{Services}/{Tenant}",
            KeyVaultUrl = Services,
        }));
        // The weather-file downloader reads its site from the climate cache's metadata once, when the panel opens.
        var climate = Path.Combine(Home, "data", "Normero", "climate");
        Directory.CreateDirectory(climate);
        File.WriteAllText(Path.Combine(climate, "cache_metadata.json"), JsonSerializer.Serialize(new { BaseUrl = Services }));
        Console.SetOut(new Tee(Console.Out, this));
        Host.PageMessage += Append;
        Assert.Equal(Rhino.PlugIns.LoadReturnCode.Success, Host.Start(Path.Combine(AppContext.BaseDirectory, "scene.json")));
    }

    public RhinoDoc Doc => RhinoDoc.ActiveDoc;

    /// <summary>Everything written to the console and posted to the page so far.</summary>
    public string Output { get { lock (_outputLock) return _output.ToString(); } }

    private void Append(string text) { lock (_outputLock) _output.AppendLine(text); }

    /// <summary>Sends the page's request and returns the response's payload.</summary>
    public async Task<JsonNode?> Request(string command, object? payload = null)
    {
        var response = await Host.Request(command, payload).WaitAsync(TimeSpan.FromMinutes(3));
        return response["payload"];
    }

    /// <summary>Saves the document; returns the string under the key as the file gets it, when the BeginSaveDocument handlers have run.</summary>
    public string? Save(string path, string key)
    {
        string? written = null;
        EventHandler<DocumentSaveEventArgs> write = (_, e) => written = e.Document.Strings.GetValue(key);
        RhinoDoc.BeginSaveDocument += write;
        try { Rhino.Runtime.HostStandIn.SaveDocument(Doc, path); }
        finally { RhinoDoc.BeginSaveDocument -= write; }
        return written;
    }

    /// <summary>Runs a Rhino command script and returns what it wrote.</summary>
    public string RunScript(string script)
    {
        var start = Output.Length;
        Host.RunScript(script);
        return Output[start..];
    }

    /// <summary>A token from the sign-in stand-in; extra form fields (expires_in, scope, client_id...) override.</summary>
    public static async Task<JsonNode> Token(params (string Key, string Value)[] extra)
    {
        var form = new Dictionary<string, string> { ["grant_type"] = "password", ["client_id"] = ClientId, ["username"] = User };
        foreach (var (k, v) in extra) form[k] = v;
        using var http = new HttpClient();
        var r = await http.PostAsync($"{Services}/{Tenant}/oauth2/v2.0/token", new FormUrlEncodedContent(form));
        r.EnsureSuccessStatusCode();
        return JsonNode.Parse(await r.Content.ReadAsStringAsync())!;
    }

    /// <summary>Signs the page in with a fresh token (validateToken), as the web UI does after its login.</summary>
    public async Task SignIn()
    {
        var token = await Token();
        var result = await Request("validateToken", new { token = token["id_token"]!.ToString() });
        Assert.True(result?["success"]?.GetValue<bool>() == true, result?.ToJsonString());
    }

    /// <summary>A secret as the Key Vault stand-in serves it.</summary>
    public static async Task<string> Secret(string name)
    {
        using var http = new HttpClient();
        using var get = new HttpRequestMessage(HttpMethod.Get, $"{Services}/secrets/{name}?api-version=7.4");
        get.Headers.Authorization = new("Bearer", (await Token())["access_token"]!.ToString());
        var secret = JsonNode.Parse(await (await http.SendAsync(get)).EnsureSuccessStatusCode().Content.ReadAsStringAsync())!;
        return secret["value"]!.ToString();
    }

    /// <summary>A table of the storage the plug-in writes to (the connection string the Key Vault stand-in serves).</summary>
    public static async Task<Azure.Data.Tables.TableClient> Table(string name)
    {
        var table = new Azure.Data.Tables.TableClient(await Secret("AuditTableConnectionString"), name);
        await table.CreateIfNotExistsAsync();
        return table;
    }

    public void Dispose() => Host.Stop();

    private sealed class Tee(TextWriter inner, HostFixture fixture) : TextWriter
    {
        public override Encoding Encoding => inner.Encoding;
        public override void Write(char value) { inner.Write(value); lock (fixture._outputLock) fixture._output.Append(value); }
        public override void WriteLine(string? value) { inner.WriteLine(value); fixture.Append(value ?? ""); }
    }
}
