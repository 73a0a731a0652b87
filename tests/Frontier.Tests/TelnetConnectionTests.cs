/*
 * Tests the client's telnet connection by having it connect to a TcpListener on a free loopback
 * port, with the test writing raw bytes as the server and reading back what the client sends.
 * InitializeAsync starts listening and accepting before connecting, so each test begins with an
 * open stream. DisposeAsync closes the server side, then the connection, then the listener. The
 * test's own socket reads and writes and its polling are bounded by Within or WaitUntil, so a
 * stalled exchange fails rather than hangs. The last test drives McpSession directly without a
 * socket.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Frontier.Client.Models;
using Frontier.Client.Services;
using Xunit;

namespace Frontier.Tests;

// Each test runs the real connection against a listener on 127.0.0.1 that plays the server.
public class TelnetConnectionTests : IAsyncLifetime
{
    /// <summary>
    /// Standard telnet byte values: IAC starts a command, WILL and DO negotiate an option, SB and
    /// SE bracket a subnegotiation, and 1 and 201 are the echo and GMCP options.
    /// </summary>
    private const byte Iac = 255, Will = 251, Do = 253, Sb = 250, Se = 240, Echo = 1, Gmcp = 201;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly TelnetConnection _connection = new();
    private readonly StringBuilder _text = new();
    private TcpClient? _server;
    private NetworkStream _stream = null!;

    private string Text
    {
        // The lock pairs with the one in the TextReceived handler, so a read never sees the
        // builder mid-append.
        get { lock (_text) return _text.ToString(); }
    }

    public async Task InitializeAsync()
    {
        _listener.Start();
        _connection.TextReceived += (_, text) => { lock (_text) _text.Append(text); };
        // The accept is begun before connecting and awaited after, so both ends of the connection
        // are pending at once.
        var accept = _listener.AcceptTcpClientAsync();
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        await Within(_connection.ConnectAsync(new ConnectionProfile { Host = "127.0.0.1", StandardPort = port }));
        _server = await Within(accept);
        _stream = _server.GetStream();
    }

    public async Task DisposeAsync()
    {
        _server?.Dispose();
        await Within(_connection.DisposeAsync().AsTask());
        _listener.Stop();
    }

    [Fact]
    public async Task ServerWillEchoIsAnsweredWithDoEcho()
    {
        await SendAsync(Iac, Will, Echo);
        Assert.Equal(new byte[] { Iac, Do, Echo }, await ReadBytesAsync(3));
    }

    [Fact]
    public async Task GmcpOfferIsAcceptedThenHelloAndSupportsAreSent()
    {
        await SendAsync(Iac, Will, Gmcp);
        Assert.Equal(new byte[] { Iac, Do, Gmcp }, await ReadBytesAsync(3));
        // After agreeing to GMCP the client sends two subnegotiations in order: a Core.Hello with
        // a JSON body, then the list of supported packages.
        Assert.StartsWith("Core.Hello {", await ReadGmcpAsync());
        Assert.Equal("Core.Supports.Set [\"Frontier.Sound 1\"]", await ReadGmcpAsync());
    }

    [Fact]
    public async Task ServerTextArrivesThroughTextReceived()
    {
        await SendAsync("Welcome, caf\u00e9 guest\r\n");
        await WaitUntil(() => Text.EndsWith("\n"));
        // The é arrives as two UTF-8 bytes and is decoded whole, and the CR LF passes through
        // unchanged.
        Assert.Equal("Welcome, caf\u00e9 guest\r\n", Text);
    }

    [Fact]
    public async Task GmcpMessageArrivesThroughGmcpReceived()
    {
        var received = new TaskCompletionSource<GmcpMessage>();
        _connection.GmcpReceived += (_, message) => received.TrySetResult(message);
        // One subnegotiation, IAC SB GMCP, payload, IAC SE, carrying a package name and a JSON
        // body separated by a space.
        await SendAsync([Iac, Sb, Gmcp, .. Encoding.UTF8.GetBytes("Frontier.Sound.Play {\"event\":\"door\"}"), Iac, Se]);
        Assert.Equal(new GmcpMessage("Frontier.Sound.Play", "{\"event\":\"door\"}"), await Within(received.Task));
    }

    [Fact]
    public async Task SimpleEditIsRaisedAndSentBackAsSetMessageOrProgramUpload()
    {
        var requests = new List<SimpleEditRequest>();
        _connection.SimpleEditRequested += (_, request) => { lock (requests) requests.Add(request); };
        var key = await NegotiateMcpAsync();

        foreach (var (reference, type) in new[] { ("#5.description", "string"), ("#5:look", "moo-code") })
        {
            // Each is a multiline simpleedit-content message: content* and _data-tag in the header
            // announce a block, "#$#* tag content:" lines carry it, and "#$#: tag" ends it.
            await SendAsync($"#$#dns-org-mud-moo-simpleedit-content {key} reference: \"{reference}\" name: \"Look\" type: {type} content*: \"\" _data-tag: {type}\r\n" +
                $"#$#* {type} content: old \"text\"\r\n#$#: {type}\r\n");
        }
        await SendAsync("done\r\n");
        await WaitUntil(() => Text.Contains("done") && requests.Count == 2);
        // Only the plain line reaches TextReceived; the MCP traffic is kept from display.
        Assert.Equal("done\r\n", Text);
        var first = requests[0];
        Assert.Equal(("dns-org-mud-moo-simpleedit", "#5.description", "Look", "string", "old \"text\""),
            (first.Package, first.Reference, first.Name, first.Type, first.Content.Single()));

        await _connection.SendSimpleEditAsync(requests[0], "one\r\ntwo");
        // A string edit goes back as a simpleedit-set message whose tag the client picks, captured
        // here so the content lines can be checked against it.
        var header = Regex.Match(await ReadLineAsync(),
            $@"^#\$#dns-org-mud-moo-simpleedit-set {key} reference: ""#5\.description"" type: string content\*: """" _data-tag: (\S+)$");
        Assert.True(header.Success);
        var tag = header.Groups[1].Value;
        // The CR LF in the new text splits it into one content line each.
        Assert.Equal(new[] { $"#$#* {tag} content: one", $"#$#* {tag} content: two", $"#$#: {tag}" }, await ReadLinesAsync(3));

        await _connection.SendSimpleEditAsync(requests[1], "player:tell(1);");
        // A moo-code edit goes instead as an @program upload of the reference, its code lines, and
        // a lone "." that ends it.
        Assert.Equal(new[] { "@program #5:look", "player:tell(1);", "." }, await ReadLinesAsync(3));
    }

    [Fact]
    public async Task LinesThatLookOutOfBandAreQuotedWhenSent()
    {
        await _connection.SendLineAsync("#$#look");
        await _connection.SendLineAsync("say hi");
        // A line beginning "#$#" is sent with "#$\"" before it, so the server reads it as quoted
        // text rather than out-of-band; other lines go out as typed.
        Assert.Equal(new[] { "#$\"#$#look", "say hi" }, await ReadLinesAsync(2));
    }

    [Fact]
    public async Task StateEndsDisconnectedWhenTheServerCloses()
    {
        var states = new List<ConnectionState>();
        _connection.StateChanged += (_, state) => { lock (states) states.Add(state); };
        _server!.Dispose();
        await WaitUntil(() => { lock (states) return states.Count > 0; });
        Assert.Equal(ConnectionState.Disconnected, _connection.State);
        Assert.Equal(ConnectionState.Disconnected, states.Single());
    }

    [Fact]
    public void McpSessionIgnoresWrongKeysAndHoldsBackOnlyWhatMayBeOutOfBand()
    {
        var session = new McpSession(enableSimpleEdit: true);
        var handshake = session.Process("#$#mcp version: 2.1 to: 2.1\n");
        Assert.Equal("", handshake.DisplayText);
        // The first response reads "#$#mcp authentication-key: KEY ...", so the third
        // space-separated word is the key.
        var key = handshake.Responses[0].Split(' ')[2];

        // A message with another key is dropped whole, content lines included.
        var wrongKey = session.Process($"#$#dns-org-mud-moo-simpleedit-content x{key} reference: r name: n type: string content*: \"\" _data-tag: 1\n" +
            "#$#* 1 content: secret\n#$#: 1\n");
        Assert.Equal(("", 0, 0), (wrongKey.DisplayText, wrongKey.Responses.Count, wrongKey.EditRequests.Count));

        // Ordinary partial text shows at once; the rest of that line is never out-of-band.
        Assert.Equal("Hello, wor", session.Process("Hello, wor").DisplayText);
        Assert.Equal("ld #$#x\r\n", session.Process("ld #$#x\r\n").DisplayText);
        Assert.Equal("a", session.Process("a").DisplayText);
        // Because "a" began the line, the "#$#b" after it is mid-line and shown.
        Assert.Equal("#$#b\n", session.Process("#$#b\n").DisplayText);

        // A partial "#$" waits for its line: quoted, plain, or out-of-band.
        Assert.Equal("", session.Process("#$").DisplayText);
        // The held "#$" joins "\"quoted #$#" into a quoted line, shown without its quote prefix;
        // the trailing "#" is held as a possible line start.
        Assert.Equal("quoted #$#\r\n", session.Process("\"quoted #$#\r\n#").DisplayText);
        // The held "#" and "$x" make "#$x", which is not out-of-band, so it shows; the new
        // trailing "#$" is held again.
        Assert.Equal("#$x\n", session.Process("$x\n#$").DisplayText);
        // The held "#$" and "#noise" form "#$#noise", an out-of-band line with no known message,
        // so nothing shows.
        Assert.Equal("", session.Process("#noise\n").DisplayText);

        // The older edit block: plain lines up to "." are its content.
        var legacy = session.Process("#$# edit name: Look upload: @program #5:look\r\nreturn 1;\r\n.\r\nafter\r\n");
        Assert.Equal("after\r\n", legacy.DisplayText);
        Assert.Equal(("Look", "@program #5:look", "return 1;"),
            (legacy.EditRequests[0].Name, legacy.EditRequests[0].LegacyUploadCommand, legacy.EditRequests[0].Content.Single()));
    }

    private async Task<string> NegotiateMcpAsync()
    {
        await SendAsync("#$#mcp version: 2.1 to: 2.1\r\n");
        // The client's reply to the server's mcp greeting carries the key that each later message
        // must start with.
        var key = Regex.Match(await ReadLineAsync(), @"^#\$#mcp authentication-key: (\S+) version: 2\.1 to: 2\.1$").Groups[1].Value;
        Assert.NotEmpty(key);
        Assert.Equal(new[]
        {
            $"#$#mcp-negotiate-can {key} package: mcp-negotiate min-version: 1.0 max-version: 2.0",
            $"#$#mcp-negotiate-can {key} package: dns-org-mud-moo-simpleedit min-version: 1.0 max-version: 1.0",
            $"#$#mcp-negotiate-end {key}"
        }, await ReadLinesAsync(3));
        return key;
    }

    private Task SendAsync(params byte[] bytes) => Within(_stream.WriteAsync(bytes, 0, bytes.Length));

    private Task SendAsync(string text) => SendAsync(Encoding.UTF8.GetBytes(text));

    private async Task<byte[]> ReadBytesAsync(int count)
    {
        var bytes = new byte[count];
        // ReadAsync may return fewer bytes than asked, so reading repeats until count is filled;
        // zero bytes means the client closed.
        for (var read = 0; read < count;)
        {
            var got = await Within(_stream.ReadAsync(bytes, read, count - read));
            Assert.True(got > 0, "The client closed the connection.");
            read += got;
        }
        return bytes;
    }

    private async Task<string> ReadLineAsync()
    {
        var line = new List<byte>();
        while (line.Count == 0 || line[^1] != (byte)'\n')
        {
            // Reading one byte at a time leaves the bytes of any following line on the stream for
            // the next call.
            line.Add((await ReadBytesAsync(1))[0]);
        }
        return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r', '\n');
    }

    private async Task<string[]> ReadLinesAsync(int count)
    {
        var lines = new string[count];
        for (var i = 0; i < count; i++)
        {
            lines[i] = await ReadLineAsync();
        }
        return lines;
    }

    private async Task<string> ReadGmcpAsync()
    {
        Assert.Equal(new byte[] { Iac, Sb, Gmcp }, await ReadBytesAsync(3));
        var payload = new List<byte>();
        // Reads until the last two bytes are IAC SE, then drops those two from the decoded
        // payload.
        while (payload.Count < 2 || payload[^2] != Iac || payload[^1] != Se)
        {
            payload.Add((await ReadBytesAsync(1))[0]);
        }
        return Encoding.UTF8.GetString(payload.ToArray(), 0, payload.Count - 2);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (!condition() && DateTime.UtcNow < deadline)
        {
            await Task.Delay(20);
        }
        // Checking once more after the loop lets a condition that turns true right at the deadline
        // still pass.
        Assert.True(condition(), "Timed out waiting.");
    }

    private static async Task Within(Task task)
    {
        // Task.Delay races the task; if the delay wins a TimeoutException is thrown, otherwise the
        // task is awaited again to rethrow any exception it ended with.
        if (await Task.WhenAny(task, Task.Delay(Timeout)) != task)
        {
            throw new TimeoutException();
        }
        await task;
    }

    private static async Task<T> Within<T>(Task<T> task)
    {
        await Within((Task)task);
        // The task is already complete here, so awaiting it again only takes its result.
        return await task;
    }
}
