/*
 * Checks four rules through the shared host fixture and directly built objects. The command router
 * must turn every payload shape (a System.Text.Json element, a Newtonsoft token, an anonymous
 * object, the typed request itself, or an empty value) into one request type. The sign-in gate
 * must refuse non-public commands while signed out, and the event queue must batch queued events
 * per command. Log lines must be written so the reader parses them back. Tests in the "Host"
 * collection share one sign-in state, so the gate test signs in again before it finishes.
 */
using System.Text.Json;
using Newtonsoft.Json.Linq;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Bridge;
using Normero.Core.Infrastructure.Routing;
using Normero.Core.Infrastructure.Services;
using Normero.Core.Observability;
using Normero.Tests.Support;
using Xunit;

namespace Normero.Tests;

/// <summary>The rules every page command rests on: routing, sign-in gate, event batching, the log line.</summary>
[Collection("Host")]
public class CoreRulesTests(HostFixture host)
{
    public class EchoRequest
    {
        public string? Name { get; set; }
        public int Count { get; set; }
        public DayOfWeek Day { get; set; }
    }

    [Fact]
    public async Task CommandRouter_TurnsEveryPayloadShapeIntoTheRequest()
    {
        await host.SignIn();
        var router = new CommandRouter();
        router.Register<EchoRequest, EchoRequest>("Echo", r => Task.FromResult(r));
        // The command is registered as "Echo" but sent as "ECHO", so every call also checks that
        // lookup ignores case.
        async Task<EchoRequest> Echo(object? payload) => (EchoRequest)await router.HandleAsync("ECHO", payload!);

        // The payloads differ in key casing ("NAME", "Count") and give the day as a name string or
        // an enum value, so binding must ignore property case and accept enum names.
        foreach (var payload in new object[]
        {
            JsonDocument.Parse("""{"NAME":"a","count":2,"day":"Friday"}""").RootElement,
            JToken.Parse("""{"name":"a","Count":2,"day":"Friday"}"""),
            new { name = "a", count = 2, day = DayOfWeek.Friday },
        })
        {
            var r = await Echo(payload);
            Assert.Equal(("a", 2, DayOfWeek.Friday), (r.Name, r.Count, r.Day));
        }
        var typed = new EchoRequest();
        // A payload already of the request type comes back as the same instance rather than a
        // copy.
        Assert.Same(typed, await Echo(typed));

        // Null, an empty object, a JSON null and an empty JObject each bind to a default request
        // with a null Name and a zero Count.
        foreach (var empty in new object?[] { null, JsonDocument.Parse("{}").RootElement, JsonDocument.Parse("null").RootElement, new JObject() })
        {
            var r = await Echo(empty);
            Assert.Equal<(string?, int)>((null, 0), (r.Name, r.Count));
        }

        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => router.HandleAsync("nosuch", null!));
        Assert.Contains("nosuch", unknown.Message);
        // An empty command name fails with ArgumentException, while an unknown name fails with
        // InvalidOperationException carrying that name.
        await Assert.ThrowsAsync<ArgumentException>(() => router.HandleAsync("", null!));
    }

    [Fact]
    public async Task AuthorizationMiddleware_PublicCommandsPassOthersNeedSignIn()
    {
        // The finally block signs in again so the later tests in the collection keep a session
        // even if an assertion here fails.
        await host.Request("logout");
        try
        {
            var refused = await host.Request("getDocStatus");
            Assert.False(refused!["success"]!.GetValue<bool>());
            Assert.True(refused["requiresAuthentication"]!.GetValue<bool>());
            // A false tokenExpired marks the refusal as a missing sign-in, not an expired one.
            Assert.False(refused["tokenExpired"]!.GetValue<bool>());
            Assert.Equal(1, (await host.Request("getVersion"))!["apiVersion"]!.GetValue<int>());
            Assert.Equal(1, (await host.Request("GETVERSION"))!["apiVersion"]!.GetValue<int>());
        }
        finally { await host.SignIn(); }
        Assert.NotNull((await host.Request("getDocStatus"))!["name"]);
    }

    [Fact]
    public async Task BridgeSendQueue_SendsTheLatestPayloadPerCommandInOneBatch()
    {
        var bridge = new RecordingBridge();
        var queue = new BridgeSendQueue(bridge);
        queue.QueueEvent("a", 1);
        queue.QueueEvent("b", 2);
        queue.QueueEvent("a", 3);
        // SendImmediate reaches the bridge at once, ahead of the events still waiting in the
        // queue.
        queue.SendImmediate("now", 4);
        Assert.Equal([("now", (object)4)], bridge.Sent);
        // Polls at most 100 times 50 ms, about five seconds, for the batch to arrive.
        for (var i = 0; i < 100 && bridge.Sent.Count < 3; i++) await Task.Delay(50);
        // The batch holds one entry per command in first-queued order: "a" with its latest payload
        // 3, then "b".
        Assert.Equal([("now", (object)4), ("a", 3), ("b", 2)], bridge.Sent);

        queue.QueueEvent("c", 5);
        // Disposing drops the pending "c", so after 300 ms the count is still three.
        queue.Dispose();
        await Task.Delay(300);
        Assert.Equal(3, bridge.Sent.Count);
    }

    [Fact]
    public void PanelLogger_WritesLinesTheLegacyReaderReadsBack()
    {
        // The unique marker picks out this run's lines from whatever the shared log file already
        // holds.
        var marker = Guid.NewGuid().ToString();
        // The session's signal sink appends to the same main.jsonl from its own thread; it is paused
        // so that its batches don't land inside the lines read back here.
        var emitting = Core.Observability.Runtime.EmitEnabled;
        Core.Observability.Runtime.SetEmitEnabled(false);
        Core.Observability.Runtime.FlushAsync(TimeSpan.FromSeconds(1)).Wait();
        try
        {
            PanelLogger.LogWarn("plain " + marker, "tests");
            PanelLogger.LogWithContext(LogLevel.ERROR, "context " + marker,
                new LegacyLogContext { Component = "tests", Operation = "op", Phase = "end", DurationMs = 1.5 });
        }
        finally
        {
            Core.Observability.Runtime.SetEmitEnabled(emitting);
        }

        // FileShare.ReadWrite lets the test read the file while the logger still has it open for
        // writing.
        using var file = new FileStream(SessionManager.GetLogPath("main.jsonl"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var entries = new StreamReader(file).ReadToEnd().Split('\n')
            .Select(line => LegacyLogEntryReader.TryParseJsonLine(line, out var e) ? e : null)
            .Where(e => e != null && e.Message.EndsWith(marker)).ToList();
        Assert.Equal(2, entries.Count);
        Assert.Equal(("WARN", "tests", "plain " + marker), (entries[0]!.Level, entries[0]!.Component, entries[0]!.Message));
        Assert.Null(entries[0]!.Context);
        Assert.Equal(("ERROR", "op", "end", 1.5), (entries[1]!.Level, entries[1]!.Context!.Operation, entries[1]!.Context!.Phase, entries[1]!.Context!.DurationMs));
        Assert.True(DateTime.TryParse(entries[0]!.Timestamp, out _));
    }

    private sealed class RecordingBridge : IBridge
    {
        public List<(string, object)> Sent { get; } = new();
        public bool IsReady => true;
        public bool ExecuteScript(string script) => true;
        /// <summary>
        /// The lock guards Sent because batch sends may arrive on a different thread from the one
        /// the test reads on.
        /// </summary>
        public Task<bool> SendMessageAsync(string command, object payload) { lock (Sent) Sent.Add((command, payload)); return Task.FromResult(true); }
        public Task<bool> VerifyConnectionAsync() => Task.FromResult(true);
    }
}
