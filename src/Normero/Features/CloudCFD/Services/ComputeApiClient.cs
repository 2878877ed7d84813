/*
 * Wraps a JSON REST service that uses JWT tokens. Authentication stores an access/refresh token
 * pair, and later calls go through RequestAsync, which sends the access token with the "JWT"
 * scheme, refreshes and retries once on a 401, and turns the body into nested dictionaries and
 * lists. Project and task helpers build endpoints and query strings, and GetOrCreateAsync searches
 * first and posts only when no reusable match is found. ExtractList reads the "results" array,
 * which either the server sends or ParseJson creates by wrapping a top-level array. Passwords come
 * from an environment variable or from a per-user DPAPI-encrypted file in application data.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Normero.Features.CloudCFD.Services;

/// <summary>
/// HTTP client for the Compute API.
/// </summary>
public sealed class ComputeApiClient : IDisposable
{
    /// <summary>
    /// One shared client for every request; it owns the handler and is released in Dispose.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    /// <summary>
    /// Empty until AuthenticateAsync succeeds; RequestAsync and the upload methods still attach it
    /// while it is empty.
    /// </summary>
    public string AccessToken { get; private set; } = "";
    /// <summary>
    /// While this is empty, RequestAsync skips its refresh-and-retry step on a 401.
    /// </summary>
    public string RefreshToken { get; private set; } = "";

    public ComputeApiClient(string url, bool verifySsl = false)
    {
        // TrimEnd strips every trailing slash, not just one.
        _baseUrl = url.TrimEnd('/');
        var handler = new HttpClientHandler();
        // A request that runs past 15 seconds ends with an exception, which AuthenticateAsync
        // reports as a connection error.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
    }

    // -------------------------------------------------------------------
    // Auth
    // -------------------------------------------------------------------

    public async Task<(bool Success, bool NeedsAccount, string? Error)> AuthenticateAsync(string username, string password)
    {
        try
        {
            // Sent with authenticated false, so a stale access token is not attached to the login
            // request.
            var result = await PostAsync("/auth-jwt/get/", new Dictionary<string, object?>
            {
                ["username"] = username,
                ["password"] = password,
            }, authenticated: false);

            // A missing "access" or "refresh" key leaves that token empty instead of failing the
            // call.
            AccessToken = result.TryGetValue("access", out var a) ? a?.ToString() ?? "" : "";
            RefreshToken = result.TryGetValue("refresh", out var r) ? r?.ToString() ?? "" : "";
            return (true, false, null);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            // EnsureSuccessStatusCode in PostAsync sets StatusCode, so only a 401 reaches this
            // branch and reports NeedsAccount.
            return (false, true, "Authentication failed — no account or wrong password");
        }
        catch (Exception ex)
        {
            // Catches every other failure: non-401 HTTP errors, timeouts and unparseable response
            // bodies.
            return (false, false, "Connection error: " + ex.Message);
        }
    }

    /// <summary>
    /// Probes the token with a GET of the project list. RequestAsync already tries one refresh on a
    /// 401, so this catch is reached only when that refresh failed or no refresh token exists.
    /// Exceptions other than a 401 escape from the probe to the caller.
    /// </summary>
    public async Task<bool> EnsureValidTokenAsync()
    {
        if (string.IsNullOrEmpty(AccessToken)) return false;
        try
        {
            await RequestAsync(HttpMethod.Get, "/api/project/");
            return true;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
        }

        // A second refresh attempt, posting the refresh token the same way TryRefreshTokenAsync
        // does.
        if (!string.IsNullOrEmpty(RefreshToken))
        {
            try
            {
                var result = await PostAsync("/auth-jwt/refresh/", new Dictionary<string, object?>
                {
                    ["refresh"] = RefreshToken,
                }, authenticated: false);

                AccessToken = result.TryGetValue("access", out var a) ? a?.ToString() ?? "" : "";
                // Only the access token is replaced; the refresh token stays as it was.
                return !string.IsNullOrEmpty(AccessToken);
            }
            catch { return false; }
        }
        return false;
    }

    // -------------------------------------------------------------------
    // Credentials
    // -------------------------------------------------------------------

    public static string GetDefaultUsername() => Environment.UserName + "@company.example";

    /// <summary>
    /// The environment variable wins over the file; a non-empty value is returned without touching
    /// disk.
    /// </summary>
    public static string? GetStoredPassword()
    {
        var env = Environment.GetEnvironmentVariable("COMPUTE_PASSWORD");
        if (!string.IsNullOrEmpty(env)) return env;

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!string.IsNullOrEmpty(appData))
        {
            // The file holds base64 text of a DPAPI blob in CurrentUser scope with no extra
            // entropy, which must match what SavePassword writes.
            var filePath = Path.Combine(appData, "Compute.txt");
            try
            {
                // Trim drops a trailing newline, so the base64 decode does not fail on a
                // hand-edited file.
                if (File.Exists(filePath))
                    return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        Convert.FromBase64String(File.ReadAllText(filePath).Trim()), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                // Ignore file access errors (e.g. Cloud storage file lock), files this user cannot
                // decrypt, and platforms without the Windows data protection API
            }
        }
        // Null means neither source gave a usable password.
        return null;
    }

    /// <summary>
    /// Overwrites any earlier file; every failure, including an unsupported platform, leaves the
    /// call silently without effect.
    /// </summary>
    public static void SavePassword(string password)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (string.IsNullOrEmpty(appData)) return;
        try
        {
            var filePath = Path.Combine(appData, "Compute.txt");
            // Encrypted for the current Windows user; elsewhere Protect throws and nothing is stored.
            File.WriteAllText(filePath, Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser)));
        }
        catch (Exception)
        {
            // Ignore file access errors (e.g. Cloud storage file lock)
        }
    }

    // -------------------------------------------------------------------
    // Projects
    // -------------------------------------------------------------------

    public async Task<Dictionary<string, object?>> GetOrCreateProjectAsync(
        string name, string? number = null, bool create = true)
    {
        // Only name+number are used for the search query.
        var query = new Dictionary<string, string> { ["name"] = name };
        // With number null the search is by name only, so a project with any number can be matched
        // and reused.
        if (number != null) query["number"] = number;

        var createData = new Dictionary<string, object?>
        {
            ["name"] = name,
        };
        if (number != null) createData["number"] = number;

        // hasConfig is false, so whenever create is true and the search finds a project, the
        // newest match is reused.
        return await GetOrCreateAsync("/api/project/", query, createData, create, hasConfig: false);
    }

    /// <summary>
    /// Searches by name and parent only; config, dependency, comment, status and metadata are sent
    /// only when a new task is posted.
    /// </summary>
    public async Task<Dictionary<string, object?>> GetOrCreateTaskAsync(
        string projectUid, string name,
        string? parentUid,
        Dictionary<string, object?>? config = null,
        string? dependentOn = null,
        string? comment = null,
        bool create = true,
        string? status = null,
        Dictionary<string, object?>? metaData = null)
    {
        // Query only name + parent for searching.
        var query = new Dictionary<string, string> { ["name"] = name };
        if (parentUid != null) query["parent"] = parentUid;

        var createData = new Dictionary<string, object?> { ["name"] = name };
        if (parentUid != null) createData["parent"] = parentUid;
        if (config != null) createData["config"] = config;
        if (dependentOn != null) createData["dependent_on"] = dependentOn;
        if (comment != null) createData["comment"] = comment;
        if (status != null) createData["status"] = status;
        if (metaData != null) createData["meta_data"] = metaData;

        // Passing a config with create true skips reuse: even when a task named "mesh" already
        // exists under the parent, a new one is posted.
        return await GetOrCreateAsync(
            $"/api/project/{projectUid}/task/", query, createData, create,
            hasConfig: config != null);
    }

    public async Task<Dictionary<string, object?>> PatchTaskAsync(
        string projectUid, string taskUid, Dictionary<string, object?> data)
    {
        // PATCH sends only the fields in data, through RequestAsync with its refresh-and-retry.
        return await RequestAsync(
            HttpMethod.Patch,
            $"/api/project/{projectUid}/task/{taskUid}/",
            data);
    }

    // -------------------------------------------------------------------
    // File upload
    // -------------------------------------------------------------------

    public async Task UploadStlAsync(string taskUid, byte[] stlBytes, string filename = "cfdGeom")
    {
        // ".stl" is appended to filename, so the default gives ".../triSurface/cfdGeom.stl/".
        var endpoint = $"/api/task/{taskUid}/file/foam/constant/triSurface/{filename}.stl/";
        // Built by hand instead of through RequestAsync because the body is raw bytes, not
        // serialized JSON.
        var request = new HttpRequestMessage(HttpMethod.Put, _baseUrl + endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("JWT", AccessToken);
        request.Content = new ByteArrayContent(stlBytes);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        var response = await _http.SendAsync(request);
        // EnsureValidTokenAsync probes and may refresh the token; when it returns true the upload
        // is sent once more with the current token.
        if (response.StatusCode == HttpStatusCode.Unauthorized && await EnsureValidTokenAsync())
        {
            // A new message and content are built because HttpClient will not send the same
            // HttpRequestMessage twice.
            request = new HttpRequestMessage(HttpMethod.Put, _baseUrl + endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("JWT", AccessToken);
            request.Content = new ByteArrayContent(stlBytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            response = await _http.SendAsync(request);
        }
        // Throws HttpRequestException when the retry also fails or when no valid token could be
        // obtained.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// path is inserted as given, slashes included, so "foam/system/a.json" targets
    /// "/api/task/{taskUid}/file/foam/system/a.json/".
    /// </summary>
    public async Task UploadJsonAsync(string taskUid, byte[] jsonBytes, string path)
    {
        var endpoint = $"/api/task/{taskUid}/file/{path}/";
        var request = new HttpRequestMessage(HttpMethod.Put, _baseUrl + endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("JWT", AccessToken);
        request.Content = new ByteArrayContent(jsonBytes);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        // Retries once on a 401, in the same way as UploadStlAsync.
        var response = await _http.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.Unauthorized && await EnsureValidTokenAsync())
        {
            request = new HttpRequestMessage(HttpMethod.Put, _baseUrl + endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("JWT", AccessToken);
            request.Content = new ByteArrayContent(jsonBytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            response = await _http.SendAsync(request);
        }
        response.EnsureSuccessStatusCode();
    }

    // -------------------------------------------------------------------
    // Queries
    // -------------------------------------------------------------------

    public async Task<List<Dictionary<string, object?>>> ListProjectsAsync()
    {
        // Returns only the items under "results" in this single response; no further requests are
        // made.
        return ExtractList(await RequestAsync(HttpMethod.Get, "/api/project/"));
    }

    public async Task<Dictionary<string, object?>> GetTaskAsync(
        string projectUid, string taskUid)
    {
        return await RequestAsync(HttpMethod.Get,
            $"/api/project/{projectUid}/task/{taskUid}/");
    }

    public async Task<List<Dictionary<string, object?>>> ListTasksAsync(
        string projectUid, string? parentUid = null)
    {
        var endpoint = $"/api/project/{projectUid}/task/";
        // parentUid is appended as a "parent" query parameter so the server filters to that task's
        // children.
        if (parentUid != null) endpoint += $"?parent={parentUid}";
        return ExtractList(await RequestAsync(HttpMethod.Get, endpoint));
    }

    public async Task<(Dictionary<string, object?> Parent, List<Dictionary<string, object?>> Children)>
        GetTaskTreeAsync(string projectUid, string parentTaskUid)
    {
        // The parent and the children are fetched one after the other, not at the same time.
        var parent = await GetTaskAsync(projectUid, parentTaskUid);
        var children = await ListTasksAsync(projectUid, parentTaskUid);
        // Ascending ordinal compare of the "created" text; a child without "created" compares as
        // null and sorts first. ISO timestamps in one format sort by time this way.
        children.Sort((a, b) => string.Compare(
            a.GetValueOrDefault("created")?.ToString(),
            b.GetValueOrDefault("created")?.ToString(),
            StringComparison.Ordinal));
        return (parent, children);
    }

    /// <summary>
    /// Lists the task's log entries, then fetches each entry by its uid. Failures are swallowed, so
    /// the caller gets whatever text was collected.
    /// </summary>
    public async Task<List<string>> GetTaskLogsAsync(string taskUid)
    {
        var logs = new List<string>();
        try
        {
            var result = await RequestAsync(HttpMethod.Get, $"/api/task/{taskUid}/log/");
            var logItems = ExtractList(result);
            foreach (var item in logItems)
            {
                var uid = ExtractUid(item);
                if (!string.IsNullOrEmpty(uid))
                {
                    try
                    {
                        var logResult = await RequestAsync(HttpMethod.Get, $"/api/task/{taskUid}/log/{uid}/");
                        // A fetched entry without a "log" key adds nothing, and the list then
                        // holds fewer items than there are entries.
                        if (logResult.TryGetValue("log", out var logValue))
                        {
                            logs.Add(logValue?.ToString() ?? "");
                        }
                    }
                    catch (Exception) { }
                }
                else if (item.TryGetValue("log", out var logItem))
                {
                    // An entry with no uid is read from its inline "log" field, if it has one.
                    logs.Add(logItem?.ToString() ?? "");
                }
            }
        }
        catch (Exception) { }
        // Empty if the first listing call failed; partial if only some per-entry fetches failed.
        return logs;
    }

    public async Task<Dictionary<string, object?>> CancelTaskAsync(
        string projectUid, string taskUid)
    {
        // Cancellation is only a PATCH that sets status to "cancelled".
        return await RequestAsync(HttpMethod.Patch,
            $"/api/project/{projectUid}/task/{taskUid}/",
            new Dictionary<string, object?> { ["status"] = "cancelled" });
    }

    /// <summary>Extract the UID from a task dict, handling API version differences.</summary>
    public static string ExtractUid(Dictionary<string, object?> obj)
    {
        // The first key present wins even when its value is null: {"uid": null, "id": 5} gives "",
        // not "5".
        if (obj.TryGetValue("uid", out var primary)) return primary?.ToString() ?? "";
        if (obj.TryGetValue("UID", out var upper)) return upper?.ToString() ?? "";
        // A numeric id is parsed as a boxed int, so ToString gives its decimal form, such as "42".
        if (obj.TryGetValue("id", out var id)) return id?.ToString() ?? "";
        return "";
    }

    // -------------------------------------------------------------------
    // Internal
    // -------------------------------------------------------------------

    private async Task<Dictionary<string, object?>> RequestAsync(
        HttpMethod method, string endpoint, Dictionary<string, object?>? data = null)
    {
        // Central authenticated call: it sends, retries once after a refresh on a 401, checks the
        // status and parses the body.
        var request = new HttpRequestMessage(method, _baseUrl + endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("JWT", AccessToken);
        if (data != null)
        {
            // Nested dictionaries such as a task config are serialized as JSON objects inside the
            // body.
            var json = JsonSerializer.Serialize(data);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        var response = await _http.SendAsync(request);

        // Only one retry; a second 401 falls through to EnsureSuccessStatusCode and throws.
        if (response.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(RefreshToken))
        {
            if (await TryRefreshTokenAsync())
            {
                // The message and content are rebuilt, since a sent HttpRequestMessage cannot be
                // sent again.
                request = new HttpRequestMessage(method, _baseUrl + endpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("JWT", AccessToken);
                if (data != null)
                {
                    var json = JsonSerializer.Serialize(data);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }
                response = await _http.SendAsync(request);
            }
        }

        // The HttpRequestException thrown here carries StatusCode, which the 401 filters in
        // AuthenticateAsync and EnsureValidTokenAsync depend on.
        response.EnsureSuccessStatusCode();
        var responseBody = await response.Content.ReadAsStringAsync();
        // Empty bodies, such as from a 204 reply, become an empty dictionary instead of a parse
        // error.
        if (string.IsNullOrWhiteSpace(responseBody))
            return new Dictionary<string, object?>();

        // A top-level JSON array comes back wrapped under "results".
        return ParseJson(responseBody);
    }

    /// <summary>POST helper for auth endpoints (no auth header needed).</summary>
    private async Task<Dictionary<string, object?>> PostAsync(
        string endpoint, Dictionary<string, object?> data, bool authenticated = true)
    {
        // Unlike RequestAsync, this makes no refresh-and-retry on a 401, so token endpoints do not
        // call themselves.
        var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + endpoint);
        // The header is sent only when the caller asks for it and a token exists.
        if (authenticated && !string.IsNullOrEmpty(AccessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("JWT", AccessToken);

        string json = JsonSerializer.Serialize(data);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var responseBody = await response.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(responseBody))
            return new Dictionary<string, object?>();
        return ParseJson(responseBody);
    }

    /// <summary>
    /// Any failure returns false and leaves AccessToken unchanged; a reply without "access" clears
    /// it to "" and also returns false.
    /// </summary>
    private async Task<bool> TryRefreshTokenAsync()
    {
        try
        {
            var result = await PostAsync("/auth-jwt/refresh/", new Dictionary<string, object?>
            {
                ["refresh"] = RefreshToken,
            }, authenticated: false);

            AccessToken = result.TryGetValue("access", out var a) ? a?.ToString() ?? "" : "";
            return !string.IsNullOrEmpty(AccessToken);
        }
        catch { return false; }
    }

    /// <summary>
    /// Finds or creates an object: GET with the query as a query string, reuse a match, else POST
    /// createData plus any query fields it lacks.
    /// </summary>
    private async Task<Dictionary<string, object?>> GetOrCreateAsync(
        string endpoint, Dictionary<string, string> query,
        Dictionary<string, object?> createData, bool create, bool hasConfig)
    {
        var params_ = new List<string>();
        // Keys and values are percent-escaped, so name "Wing A" with number "7" gives
        // "?name=Wing%20A&number=7".
        foreach (var (key, val) in query)
            params_.Add($"{Uri.EscapeDataString(key)}={Uri.EscapeDataString(val)}");
        var qs = params_.Count > 0 ? "?" + string.Join("&", params_) : "";

        var result = await RequestAsync(HttpMethod.Get, endpoint + qs);
        var items = ExtractList(result);

        // Reuses a match unless both create and hasConfig are true; with create false, a match is
        // always returned.
        if (items.Count > 0 && !(create && hasConfig))
        {
            // Descending ordinal sort on "created", so items[0] is the newest match by timestamp
            // text.
            items.Sort((a, b) => string.Compare(
                b.GetValueOrDefault("created")?.ToString(),
                a.GetValueOrDefault("created")?.ToString(),
                StringComparison.Ordinal));
            return items[0];
        }

        if (!create)
        {
            // Joining the dictionary prints its pairs, as in "No object found: [name, Wing],
            // [number, 7]".
            throw new KeyNotFoundException(
                "No object found: " + string.Join(", ", query));
        }

        // Merge query params into create data so create path gets full coverage
        // (query has the name+number used for searching; createData has everything else)
        var mergedData = new Dictionary<string, object?>(createData);
        // createData wins on a shared key; a query field is copied only when createData lacks that
        // key.
        foreach (var (key, val) in query)
            if (!mergedData.ContainsKey(key))
                mergedData[key] = val;

        // The POST response body is returned as the new object.
        return await RequestAsync(HttpMethod.Post, endpoint, mergedData);
    }

    /// <summary>
    /// Items that are not JSON objects are dropped, and a missing or non-list "results" gives an
    /// empty list.
    /// </summary>
    private static List<Dictionary<string, object?>> ExtractList(
        Dictionary<string, object?> result)
    {
        if (result.TryGetValue("results", out var results) &&
            results is List<object?> list)
        {
            return list.OfType<Dictionary<string, object?>>().ToList();
        }
        return new List<Dictionary<string, object?>>();
    }

    // -------------------------------------------------------------------
    // JSON parsing helpers
    // -------------------------------------------------------------------

    private static Dictionary<string, object?> ParseJson(string json)
    {
        // The JsonDocument is disposed once the tree is copied into plain objects. Invalid JSON
        // throws JsonException.
        using var doc = JsonDocument.Parse(json);
        return ElementToDict(doc.RootElement);
    }

    /// <summary>
    /// Only the root array is wrapped; arrays nested deeper go through ElementToList and stay plain
    /// lists. A root that is neither object nor array makes EnumerateObject throw.
    /// </summary>
    private static Dictionary<string, object?> ElementToDict(JsonElement element)
    {
        // Handle top-level arrays
        if (element.ValueKind == JsonValueKind.Array)
        {
            // Wrap arrays under a standard "results" key for ExtractList compatibility
            var items = new List<object?>();
            foreach (var item in element.EnumerateArray())
                items.Add(ElementToObject(item));
            return new Dictionary<string, object?> { ["results"] = items };
        }

        var dict = new Dictionary<string, object?>();
        foreach (var prop in element.EnumerateObject())
            dict[prop.Name] = ElementToObject(prop.Value);
        return dict;
    }

    /// <summary>
    /// Numbers become int when they fit and double otherwise: 42 gives int, while 3.5 and
    /// 3000000000 give double. JSON null falls to the default arm and becomes an empty string, not
    /// null.
    /// </summary>
    private static object? ElementToObject(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => ElementToDict(element),
        JsonValueKind.Array => ElementToList(element),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt32(out int i) ? i : element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => element.ToString(),
    };

    /// <summary>
    /// Each element is converted recursively, so arrays of objects become lists of dictionaries.
    /// </summary>
    private static List<object?> ElementToList(JsonElement element)
    {
        var list = new List<object?>();
        foreach (var item in element.EnumerateArray())
            list.Add(ElementToObject(item));
        return list;
    }

    /// <summary>
    /// Disposing the HttpClient also disposes the handler created in the constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
