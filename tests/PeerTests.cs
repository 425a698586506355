/*
 * Starts the built peer once as a child process, shared by the PeerTests tests through the xUnit
 * class fixture, and drives it from outside: HTTP on loopback port 80, UDP and TCP on port 9876,
 * and its captured standard output. The fixture waits until /messages answers before any test
 * runs, and kills the process if that wait fails or when the tests finish. Until polls a condition
 * every 200 ms for up to 20 s. LocalMessagesTests instead calls LocalMessages directly inside the
 * test process.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Alpha4.Tests;

// Runs the built peer as a user does, its broadcasts kept on loopback; ends it with SIGKILL.
public sealed class PeerFixture : IDisposable
{
    public readonly Process Peer;
    public readonly ConcurrentQueue<string> Log = new();
    public readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1"), Timeout = TimeSpan.FromSeconds(5) };

    public PeerFixture()
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Alpha4.dll")) { RedirectStandardOutput = true };
        start.Environment["BROADCAST_ADDRESS"] = "127.255.255.255";
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Development";
        Peer = Process.Start(start)!;
        // The handler is attached before BeginOutputReadLine, so no output line is missed; a null
        // Data marks the end of the stream and is skipped.
        Peer.OutputDataReceived += (_, line) => { if (line.Data != null) Log.Enqueue(line.Data); };
        Peer.BeginOutputReadLine();
        // While the server is still starting, connection errors from the blocking .Result are
        // swallowed by Until and retried.
        try { Until(() => Http.GetAsync("/messages").Result.IsSuccessStatusCode); }
        catch (Exception) { Peer.Kill(); throw; }
    }

    public static void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            // Before 20 s, an exception counts as "not yet" and is retried; after that the filter
            // fails, so the real exception reaches the test instead of a bare "timed out".
            try { if (done()) return; } catch (Exception) when (clock.Elapsed < TimeSpan.FromSeconds(20)) { }
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out");
            Thread.Sleep(200);
        }
    }

    public JObject Messages() => JObject.Parse(Http.GetStringAsync("/messages").Result);

    /// <summary>
    /// Looks a message up by its text rather than its key, since the test does not know the key the
    /// peer assigns; returns null when none matches.
    /// </summary>
    public JToken? Message(string text) => Messages()["messages"]!.Children<JProperty>().FirstOrDefault(m => (string?)m.Value["message"] == text)?.Value;

    public static string HelloUdp()
    {
        using var udp = new UdpClient();
        udp.Client.ReceiveTimeout = 5000;
        var hello = Encoding.ASCII.GetBytes("{\"command\":\"hello\",\"peer_id\":\"test-peer\"}");
        // Sent unicast to loopback; Receive returns the first reply datagram or throws after the
        // 5000 ms timeout.
        udp.Send(hello, hello.Length, new IPEndPoint(IPAddress.Loopback, 9876));
        var from = new IPEndPoint(IPAddress.Any, 0);
        return Encoding.ASCII.GetString(udp.Receive(ref from));
    }

    public void Dispose() => Peer.Kill();
}

public class PeerTests : IClassFixture<PeerFixture>
{
    private readonly PeerFixture _peer;

    public PeerTests(PeerFixture peer) => _peer = peer;

    [Fact]
    public void StartDiscoversAndHearsItsOwnHello()
    {
        // Contains on the queue compares whole log lines, so the line must equal this string
        // exactly, leading space included.
        PeerFixture.Until(() => _peer.Log.Contains("Discovering") && _peer.Log.Contains(" {\"command\":\"hello\",\"peer_id\":\"garrivan-peer1\"}"));
    }

    [Fact]
    public void DiscoveryAnswersHello()
    {
        Assert.Equal("{\"status\":\"ok\",\"peer_id\":\"garrivan-peer1\"}", PeerFixture.HelloUdp());
    }

    [Fact]
    public void TcpServerAnswersHistoryAndRecordsNewMessage()
    {
        string Command(string json)
        {
            using var tcp = new TcpClient("127.0.0.1", 9876) { ReceiveTimeout = 5000 };
            var stream = tcp.GetStream();
            stream.Write(Encoding.ASCII.GetBytes(json));
            // ReadToEnd returns only when the peer closes the connection; otherwise the 5000 ms
            // ReceiveTimeout makes the read throw.
            return new StreamReader(stream).ReadToEnd();
        }

        var history = JObject.Parse(Command("{\"command\":\"hello\",\"peer_id\":\"test-peer\"}"));
        Assert.Equal("ok", (string?)history["status"]);
        Assert.NotNull(history["messages"]);

        Command("{\"command\":\"new_message\",\"message_id\":\"42\",\"message\":\"over tcp\",\"peer_id\":\"test-peer\"}");
        // The peer stores the message on its own schedule, so the test polls instead of reading
        // /messages once.
        PeerFixture.Until(() => (string?)_peer.Messages()["messages"]!["42"]?["message"] == "over tcp");
        Assert.Equal("test-peer", (string?)_peer.Messages()["messages"]!["42"]!["peer_id"]);
    }

    [Fact]
    public void MessagesAnswersHistoryAsJson()
    {
        var history = _peer.Messages();
        Assert.Equal("ok", (string?)history["status"]);
        Assert.Equal(JTokenType.Object, history["messages"]!.Type);
    }

    [Fact]
    public async Task SendMessageReachesItselfAndNeedsAMessage()
    {
        Assert.Equal(HttpStatusCode.BadRequest, (await _peer.Http.PostAsync("/sendMessage", null)).StatusCode);

        // %C4%8C is the UTF-8 percent-encoding of Č, so the peer should store "Čau", the text
        // polled for below.
        Assert.True((await _peer.Http.PostAsync("/sendMessage?message=%C4%8Cau", null)).IsSuccessStatusCode);
        PeerFixture.Until(() => _peer.Message("Čau") != null);
        Assert.Equal("garrivan-peer1", (string?)_peer.Message("Čau")!["peer_id"]);
    }

    [Fact]
    public async Task SyncRoundTakesHistoryAndGreets()
    {
        // A message and a history longer than one 1024-byte read.
        var longer = new string('a', 1100);
        (await _peer.Http.PostAsync("/sendMessage?message=" + longer, null)).EnsureSuccessStatusCode();
        PeerFixture.Until(() => _peer.Message(longer) != null);

        // A round starts when a datagram arrives more than 5 s after the last one.
        var mark = _peer.Log.Count;
        // Each poll sends a fresh hello, and Skip(mark) ignores any "Status: ok" logged before
        // this test.
        PeerFixture.Until(() => PeerFixture.HelloUdp() != null && _peer.Log.Skip(mark).Contains("Status: ok") && _peer.Message("Hello garrivan") != null);
        Assert.Equal("garrivan-peer1", (string?)_peer.Message("Hello garrivan")!["peer_id"]);

        // The round's threads that wait for answers give up after 5 s.
        var threads = _peer.Peer.Threads.Count;
        await Task.Delay(6000);
        // Refresh is needed because Process caches Threads; without it the count would stay the
        // same as before the delay.
        _peer.Peer.Refresh();
        Assert.True(_peer.Peer.Threads.Count <= threads - 5, $"{threads} -> {_peer.Peer.Threads.Count}");
    }

    [Fact]
    public async Task SwaggerUiInDevelopment()
    {
        Assert.True((await _peer.Http.GetAsync("/swagger/index.html")).IsSuccessStatusCode);
    }
}

public class LocalMessagesTests
{
    [Fact]
    public void ParseMendsCutHistoryKeepsOwnMessagesAndIgnoresBrokenOne()
    {
        // LocalMessages.Value is static, so this seeded entry lets the test check that Parse keeps
        // existing messages.
        LocalMessages.Value.Messages["0"] = new Messages.Message { message = "own", peer_id = "me" };
        // The input stops before its closing braces, yet Parse is expected to return a result and
        // add message "1".
        Assert.NotNull(LocalMessages.Parse("{\"status\":\"ok\",\"messages\":{\"1\":{\"message\":\"hi\",\"peer_id\":\"p\""));
        // Cut inside a string value, this input must yield null.
        Assert.Null(LocalMessages.Parse("{\"status\":\"ok\",\"messages\":{\"1\":{\"message\":\"cut"));
        Assert.Equal("hi", LocalMessages.Value.Messages["1"].message);
        Assert.Equal("own", LocalMessages.Value.Messages["0"].message);
    }
}
