// Stands in for the cloud CFD compute API that ComputeApiClient calls: JWT sign-in for the accounts in
// compute-users.json, projects, tasks, the files uploaded to a task and its logs, all kept in memory. A task
// with a config starts once the task it depends on has finished, runs for a while and then finishes or
// fails from what it was given (e.g. write_mesh fails without geometry or on degenerate triangles); a task
// without a config takes its status from its sub-tasks.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Services;

public sealed class ComputeApi
{
    private static readonly string[] Terminal = { "finished", "failed", "cancelled", "error" };
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(1);

    private sealed record Grant(string User, DateTime Expires);

    private sealed class Project
    {
        public string Uid = "", Name = "", Owner = "", Created = "";
        public string? Number;
    }

    private sealed class LogEntry
    {
        public string Uid = "", Created = "", Text = "";
    }

    private sealed class TaskItem
    {
        public string Uid = "", Project = "", Name = "", Status = "pending", Created = "";
        public string? Parent, DependentOn, Comment, Started, Stopped;
        public DateTime? RunUntil;
        public JsonNode? Config, MetaJson, MetaData;
        public readonly Dictionary<string, byte[]> Files = new();
        public readonly List<LogEntry> Logs = new();
    }

    private readonly string _usersFile;
    private readonly TimeSpan _taskTime;
    private readonly object _lock = new();
    private readonly Dictionary<string, Grant> _access = new();
    private readonly Dictionary<string, Grant> _refresh = new();
    private readonly Dictionary<string, Project> _projects = new();
    private readonly Dictionary<string, TaskItem> _tasks = new();
    private DateTime _lastStamp;

    public ComputeApi(string usersFile, TimeSpan taskTime)
    {
        _usersFile = usersFile;
        _taskTime = taskTime;
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/auth-jwt/get/", async (HttpRequest r) =>
        {
            var body = await Body(r);
            var user = body["username"]?.GetValue<string>() ?? "";
            var password = body["password"]?.GetValue<string>() ?? "";
            var users = JsonNode.Parse(File.ReadAllText(_usersFile))!.AsObject();
            var account = users.FirstOrDefault(kv => string.Equals(kv.Key, user, StringComparison.OrdinalIgnoreCase));
            if (account.Key == null || account.Value?.GetValue<string>() != password)
                return Detail(401, "No active account found with the given credentials");
            lock (_lock)
            {
                var refresh = NewToken();
                _refresh[refresh] = new Grant(account.Key, DateTime.UtcNow + RefreshLifetime);
                return Results.Json(new JsonObject { ["access"] = NewAccess(account.Key), ["refresh"] = refresh });
            }
        });

        app.MapPost("/auth-jwt/refresh/", async (HttpRequest r) =>
        {
            var body = await Body(r);
            var refresh = body["refresh"]?.GetValue<string>() ?? "";
            lock (_lock)
            {
                if (!_refresh.TryGetValue(refresh, out var grant) || grant.Expires <= DateTime.UtcNow)
                    return Results.Json(new JsonObject { ["detail"] = "Token is invalid or expired", ["code"] = "token_not_valid" }, statusCode: 401);
                return Results.Json(new JsonObject { ["access"] = NewAccess(grant.User) });
            }
        });

        app.MapGet("/api/project/", (HttpRequest r) => Authorized(r, user =>
        {
            string? name = r.Query["name"], number = r.Query["number"];
            return Results.Json(new JsonArray(_projects.Values
                .Where(p => p.Owner == user && (name == null || p.Name == name) && (number == null || p.Number == number))
                .OrderBy(p => p.Created).Select(p => (JsonNode?)ToJson(p)).ToArray()));
        }));

        app.MapPost("/api/project/", async (HttpRequest r) =>
        {
            var body = await Body(r);
            return Authorized(r, user =>
            {
                var name = body["name"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(name))
                    return Results.Json(new JsonObject { ["name"] = new JsonArray("This field is required.") }, statusCode: 400);
                var p = new Project { Uid = Guid.NewGuid().ToString(), Name = name, Number = Text(body["number"]), Owner = user, Created = Stamp() };
                _projects[p.Uid] = p;
                return Results.Json(ToJson(p), statusCode: 201);
            });
        });

        app.MapGet("/api/project/{p}/task/", (string p, HttpRequest r) => Authorized(r, user =>
        {
            if (!OwnsProject(user, p)) return Detail(404, "Not found.");
            string? name = r.Query["name"], parent = r.Query["parent"];
            return Results.Json(new JsonArray(_tasks.Values
                .Where(t => t.Project == p && (name == null || t.Name == name) && (parent == null || t.Parent == parent))
                .OrderBy(t => t.Created).Select(t => (JsonNode?)ToJson(t)).ToArray()));
        }));

        app.MapPost("/api/project/{p}/task/", async (string p, HttpRequest r) =>
        {
            var body = await Body(r);
            return Authorized(r, user =>
            {
                if (!OwnsProject(user, p)) return Detail(404, "Not found.");
                var name = body["name"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(name))
                    return Results.Json(new JsonObject { ["name"] = new JsonArray("This field is required.") }, statusCode: 400);
                var parent = Text(body["parent"]);
                var dependentOn = Text(body["dependent_on"]);
                foreach (var (field, uid) in new[] { ("parent", parent), ("dependent_on", dependentOn) })
                    if (uid != null && !(_tasks.TryGetValue(uid, out var other) && other.Project == p))
                        return Results.Json(new JsonObject { [field] = new JsonArray($"Invalid uid \"{uid}\" - object does not exist.") }, statusCode: 400);
                var t = new TaskItem
                {
                    Uid = Guid.NewGuid().ToString(), Project = p, Name = name, Parent = parent, DependentOn = dependentOn,
                    Comment = Text(body["comment"]), Config = body["config"]?.DeepClone(), MetaData = body["meta_data"]?.DeepClone(),
                    Status = Text(body["status"]) ?? "pending", Created = Stamp(),
                };
                _tasks[t.Uid] = t;
                return Results.Json(ToJson(t), statusCode: 201);
            });
        });

        app.MapGet("/api/project/{p}/task/{t}/", (string p, string t, HttpRequest r) => Authorized(r, user =>
            OwnsProject(user, p) && _tasks.TryGetValue(t, out var task) && task.Project == p
                ? Results.Json(ToJson(task)) : Detail(404, "Not found.")));

        app.MapPatch("/api/project/{p}/task/{t}/", async (string p, string t, HttpRequest r) =>
        {
            var body = await Body(r);
            return Authorized(r, user =>
            {
                if (!OwnsProject(user, p) || !_tasks.TryGetValue(t, out var task) || task.Project != p)
                    return Detail(404, "Not found.");
                if (body.ContainsKey("meta_json")) task.MetaJson = body["meta_json"]?.DeepClone();
                if (body.ContainsKey("meta_data")) task.MetaData = body["meta_data"]?.DeepClone();
                if (body.ContainsKey("comment")) task.Comment = Text(body["comment"]);
                if (body.ContainsKey("config")) task.Config = body["config"]?.DeepClone();
                var status = Text(body["status"]);
                if (status == "cancelled") Cancel(task, "Cancelled by " + user);
                else if (status != null) task.Status = status;
                return Results.Json(ToJson(task));
            });
        });

        app.MapPut("/api/task/{t}/file/{**path}", async (string t, string path, HttpRequest r) =>
        {
            using var ms = new MemoryStream();
            await r.Body.CopyToAsync(ms);
            return Authorized(r, user =>
            {
                if (!OwnedTask(user, t, out var task)) return Detail(404, "Not found.");
                task.Files[path.Trim('/')] = ms.ToArray();
                return Results.Json(new JsonObject { ["path"] = path.Trim('/'), ["size"] = ms.Length }, statusCode: 201);
            });
        });

        app.MapGet("/api/task/{t}/file/{**path}", (string t, string path, HttpRequest r) => Authorized(r, user =>
            OwnedTask(user, t, out var task) && task.Files.TryGetValue(path.Trim('/'), out var bytes)
                ? Results.File(bytes, "application/octet-stream") : Detail(404, "Not found.")));

        app.MapGet("/api/task/{t}/log/", (string t, HttpRequest r) => Authorized(r, user =>
            OwnedTask(user, t, out var task)
                ? Results.Json(new JsonArray(task.Logs.Select(l => (JsonNode?)new JsonObject { ["uid"] = l.Uid, ["created"] = l.Created }).ToArray()))
                : Detail(404, "Not found.")));

        app.MapGet("/api/task/{t}/log/{uid}/", (string t, string uid, HttpRequest r) => Authorized(r, user =>
        {
            var entry = OwnedTask(user, t, out var task) ? task.Logs.FirstOrDefault(l => l.Uid == uid) : null;
            return entry == null ? Detail(404, "Not found.")
                : Results.Json(new JsonObject { ["uid"] = entry.Uid, ["created"] = entry.Created, ["log"] = entry.Text });
        }));
    }

    // ── Sign-in ─────────────────────────────────────────────────────────

    private string NewAccess(string user)
    {
        var token = NewToken();
        _access[token] = new Grant(user, DateTime.UtcNow + AccessLifetime);
        return token;
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>Runs the handler for the user of the request's "JWT access" header, under the state lock and
    /// after bringing every task up to date.</summary>
    private IResult Authorized(HttpRequest r, Func<string, IResult> handler)
    {
        var auth = r.Headers.Authorization.ToString();
        lock (_lock)
        {
            if (!auth.StartsWith("JWT ", StringComparison.Ordinal)
                || !_access.TryGetValue(auth[4..].Trim(), out var grant) || grant.Expires <= DateTime.UtcNow)
                return Results.Json(new JsonObject { ["detail"] = "Given token not valid for any token type", ["code"] = "token_not_valid" }, statusCode: 401);
            Advance(DateTime.UtcNow);
            return handler(grant.User);
        }
    }

    private bool OwnsProject(string user, string uid) => _projects.TryGetValue(uid, out var p) && p.Owner == user;

    private bool OwnedTask(string user, string uid, out TaskItem task) =>
        _tasks.TryGetValue(uid, out task!) && OwnsProject(user, task.Project);

    // ── Task states ─────────────────────────────────────────────────────

    /// <summary>
    /// Moves every task with a config to the state it has reached by <paramref name="now"/>: a pending task
    /// starts when the task it depends on finished (or when it was created), runs for the task time and then
    /// finishes or fails; a task whose dependency failed or was cancelled is cancelled. Repeats until nothing
    /// changes, so a chain of tasks advances by its own times, not by when it is asked.
    /// </summary>
    private void Advance(DateTime now)
    {
        bool changed;
        do
        {
            changed = false;
            foreach (var t in _tasks.Values.Where(t => t.Config != null).OrderBy(t => t.Created))
            {
                if (t.Status == "pending")
                {
                    DateTime startAt;
                    if (t.DependentOn == null || !_tasks.TryGetValue(t.DependentOn, out var dep))
                        startAt = Parse(t.Created);
                    else if (dep.Status == "finished")
                        startAt = Parse(dep.Stopped!);
                    else if (Terminal.Contains(dep.Status))
                    {
                        Cancel(t, $"Dependency '{dep.Name}' ended as {dep.Status}; not run.", Later(dep.Stopped, t.Created));
                        changed = true;
                        continue;
                    }
                    else continue;

                    if (startAt > now) continue;
                    t.Status = "running";
                    t.Started = Format(startAt);
                    // Each task here runs for the same fixed _taskTime from the moment it may
                    // start, whereas on the compute service a run lasts as long as its computation
                    // does.
                    t.RunUntil = startAt + _taskTime;
                    AddLog(t, startAt, $"Started {t.Config?["cmd"]} ({t.Config?["task_type"]}) in {t.Config?["case_dir"] ?? "."}");
                    changed = true;
                }
                if (t.Status == "running" && t.RunUntil is DateTime until && until <= now)
                {
                    // Run builds the outcome and log from the config and the uploaded files alone,
                    // so nothing is meshed or solved here, unlike the compute service, which runs
                    // the case.
                    var (ok, log) = Run(t);
                    t.Status = ok ? "finished" : "failed";
                    t.Stopped = Format(until);
                    AddLog(t, until, log);
                    changed = true;
                }
            }
        } while (changed);
    }

    /// <summary>What a task produces when it has run: its outcome and log, from its config and the files
    /// uploaded to it or to its parent task.</summary>
    private (bool Ok, string Log) Run(TaskItem t)
    {
        var cmd = t.Config?["cmd"]?.ToString() ?? "";
        switch (cmd)
        {
            case "cfd.io.tasks.write_mesh":
            {
                var files = Files(t);
                var stls = files.Where(f => f.Key.StartsWith("foam/constant/triSurface/", StringComparison.Ordinal)
                    && f.Key.EndsWith(".stl", StringComparison.OrdinalIgnoreCase)).ToList();
                if (stls.Count == 0)
                    return (false, "--> FOAM FATAL ERROR: no geometry: foam/constant/triSurface/*.stl was not uploaded");
                var sb = new StringBuilder();
                var ok = true;
                foreach (var (path, bytes) in stls)
                {
                    foreach (var solid in ReadStl(bytes))
                    {
                        sb.AppendLine(CultureInfo.InvariantCulture,
                            $"{path}: solid {solid.Name}: {solid.Faces} faces, area {solid.Area:F1} m2, bounds ({solid.Min[0]:F1} {solid.Min[1]:F1} {solid.Min[2]:F1}) ({solid.Max[0]:F1} {solid.Max[1]:F1} {solid.Max[2]:F1})");
                        if (solid.Degenerate > 0)
                        {
                            ok = false;
                            sb.AppendLine(CultureInfo.InvariantCulture, $"--> FOAM FATAL ERROR: solid {solid.Name}: {solid.Degenerate} degenerate faces (zero area)");
                        }
                    }
                }
                if (ok) sb.Append("Wrote foam/system/blockMeshDict and foam/system/snappyHexMeshDict");
                return (ok, sb.ToString().TrimEnd());
            }
            case "cfd.io.tasks.write_solution":
            {
                var solution = t.Config?["solution"] as JsonObject;
                var keys = solution == null ? "none" : string.Join(", ", solution.Select(kv => kv.Key));
                return (true, $"Wrote the case's solution settings ({keys}) to foam/system and foam/0");
            }
            case "pipeline":
            {
                var commands = (t.Config?["commands"] as JsonArray)?.Select(c => c?.ToString()).ToList() ?? new List<string?>();
                return (true, string.Join("\n", commands.Select(c => $"Running {c} ... done")) + $"\n{commands.Count} commands completed");
            }
            case "wind_tunnel":
            case "run_wind_tunnel":
            {
                var angles = (t.Config?["angles"] ?? t.Config?["commands"]) as JsonArray;
                var list = angles?.Select(a => a?.ToString()).ToList() ?? new List<string?>();
                return (true, string.Join("\n", list.Select(a => $"Angle {a}: {t.Config?["solver"]} converged")) + $"\n{list.Count} wind directions solved");
            }
            default:
                return (true, $"{cmd} completed");
        }
    }

    private Dictionary<string, byte[]> Files(TaskItem t)
    {
        var files = new Dictionary<string, byte[]>(t.Files);
        for (var p = t.Parent; p != null && _tasks.TryGetValue(p, out var parent); p = parent.Parent)
            foreach (var (k, v) in parent.Files)
                files.TryAdd(k, v);
        return files;
    }

    private sealed class StlSolid
    {
        public string Name = "";
        public int Faces, Degenerate;
        public double Area;
        public double[] Min = { double.MaxValue, double.MaxValue, double.MaxValue };
        public double[] Max = { double.MinValue, double.MinValue, double.MinValue };
    }

    /// <summary>Reads the solids of an ASCII STL file: face count, area, bounds and zero-area faces.</summary>
    private static List<StlSolid> ReadStl(byte[] bytes)
    {
        var solids = new List<StlSolid>();
        StlSolid? solid = null;
        var loop = new List<double[]>();
        foreach (var raw in Encoding.UTF8.GetString(bytes).Split('\n'))
        {
            var parts = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            switch (parts[0])
            {
                case "solid":
                    solid = new StlSolid { Name = parts.Length > 1 ? parts[1] : "" };
                    solids.Add(solid);
                    break;
                case "outer":
                    loop.Clear();
                    break;
                case "vertex" when parts.Length >= 4 && solid != null:
                    var v = parts.Skip(1).Take(3).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                    loop.Add(v);
                    for (var i = 0; i < 3; i++)
                    {
                        solid.Min[i] = Math.Min(solid.Min[i], v[i]);
                        solid.Max[i] = Math.Max(solid.Max[i], v[i]);
                    }
                    break;
                case "endloop" when solid != null && loop.Count == 3:
                    double[] a = loop[0], b = loop[1], c = loop[2];
                    double ux = b[0] - a[0], uy = b[1] - a[1], uz = b[2] - a[2];
                    double wx = c[0] - a[0], wy = c[1] - a[1], wz = c[2] - a[2];
                    var area = 0.5 * Math.Sqrt(Math.Pow(uy * wz - uz * wy, 2) + Math.Pow(uz * wx - ux * wz, 2) + Math.Pow(ux * wy - uy * wx, 2));
                    solid.Faces++;
                    solid.Area += area;
                    if (area < 1e-9) solid.Degenerate++;
                    break;
            }
        }
        return solids;
    }

    /// <summary>Cancels a task that has not ended and every sub-task below it that has not ended.</summary>
    private void Cancel(TaskItem task, string reason, DateTime? at = null)
    {
        var when = at ?? DateTime.UtcNow;
        if (!Terminal.Contains(task.Status))
        {
            task.Status = "cancelled";
            task.Stopped = Format(when);
            task.RunUntil = null;
            AddLog(task, when, reason);
        }
        foreach (var child in _tasks.Values.Where(c => c.Parent == task.Uid).ToList())
            Cancel(child, reason, when);
    }

    private void AddLog(TaskItem t, DateTime at, string text) =>
        t.Logs.Add(new LogEntry { Uid = Guid.NewGuid().ToString(), Created = Format(at), Text = text });

    // ── JSON ────────────────────────────────────────────────────────────

    private static JsonObject ToJson(Project p) => new()
    {
        ["uid"] = p.Uid, ["name"] = p.Name, ["number"] = p.Number, ["owner"] = p.Owner, ["created"] = p.Created,
    };

    /// <summary>A task as the API shows it; a task without a config reports the state of its sub-tasks.</summary>
    private JsonObject ToJson(TaskItem t)
    {
        var status = t.Status;
        string? started = t.Started, stopped = t.Stopped;
        var children = _tasks.Values.Where(c => c.Parent == t.Uid).ToList();
        if (t.Config == null && children.Count > 0 && !Terminal.Contains(t.Status))
        {
            var states = children.Select(c => ToJson(c)).ToList();
            var childStatus = states.Select(s => s["status"]!.ToString()).ToList();
            status = childStatus.All(s => Terminal.Contains(s))
                ? childStatus.Contains("failed") || childStatus.Contains("error") ? "failed"
                    : childStatus.All(s => s == "cancelled") ? "cancelled" : "finished"
                : childStatus.All(s => s == "pending") ? "pending" : "running";
            started = states.Select(s => s["started"]?.ToString()).Where(s => s != null).Min();
            stopped = Terminal.Contains(status) ? states.Select(s => s["stopped"]?.ToString()).Where(s => s != null).Max() : null;
        }
        return new JsonObject
        {
            ["uid"] = t.Uid, ["name"] = t.Name, ["project"] = t.Project, ["parent"] = t.Parent,
            ["dependent_on"] = t.DependentOn, ["status"] = status, ["config"] = t.Config?.DeepClone(),
            ["comment"] = t.Comment, ["meta_json"] = t.MetaJson?.DeepClone(), ["meta_data"] = t.MetaData?.DeepClone(),
            ["files"] = new JsonArray(t.Files.Keys.Order().Select(k => (JsonNode?)JsonValue.Create(k)).ToArray()),
            ["created"] = t.Created, ["started"] = started, ["stopped"] = stopped,
        };
    }

    private static async Task<JsonObject> Body(HttpRequest r)
    {
        using var reader = new StreamReader(r.Body);
        var text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
    }

    private static string? Text(JsonNode? node) => node == null ? null : node.GetValueKind() == System.Text.Json.JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();

    private static IResult Detail(int status, string detail) => Results.Json(new JsonObject { ["detail"] = detail }, statusCode: status);

    /// <summary>A creation time that sorts after every earlier one, as the client orders tasks by it.</summary>
    private string Stamp()
    {
        var now = DateTime.UtcNow;
        if (now <= _lastStamp) now = _lastStamp.AddTicks(10);
        _lastStamp = now;
        return Format(now);
    }

    private static DateTime Later(string? a, string b) => a != null && Parse(a) > Parse(b) ? Parse(a) : Parse(b);

    private static string Format(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);

    private static DateTime Parse(string s) =>
        DateTime.ParseExact(s, "yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
}
