/*
 * Manages one TCP or TLS connection to a text game server. ConnectAsync opens the socket,
 * optionally wraps it in TLS, and starts a background receive loop that feeds bytes first through
 * a TelnetParser and then through an McpSession. Results come out as events for display text, GMCP
 * messages, edit requests and state changes, while negotiation replies and MCP responses are
 * written back to the server. Every write, whether from a caller or from the receive loop, passes
 * through one semaphore so that no two byte arrays are written at once. DisconnectAsync tears
 * everything down and resets the per-connection fields so ConnectAsync can be called again.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Frontier.Client.Models;

namespace Frontier.Client.Services;

public sealed class TelnetConnection : IAsyncDisposable
{
    /// <summary>
    /// Serializes writes, because the receive loop answers negotiations while callers may be
    /// sending lines at the same moment on the same stream.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private TcpClient? _client;
    private Stream? _stream;
    /// <summary>
    /// Created fresh for each connection and cancelled by DisconnectAsync to stop the receive loop.
    /// </summary>
    private CancellationTokenSource? _connectionCancellation;
    private Task? _receiveTask;
    /// <summary>
    /// Assigned when the receive loop starts and cleared on disconnect, so the MCP path of
    /// SendSimpleEditAsync throws unless a loop is running.
    /// </summary>
    private McpSession? _mcpSession;

    /// <summary>
    /// Read only when the receive loop starts, so changing it affects the next connection, not the
    /// current one.
    /// </summary>
    public bool EnableSimpleEdit { get; set; } = true;
    public event EventHandler<string>? TextReceived;
    public event EventHandler<GmcpMessage>? GmcpReceived;
    public event EventHandler<SimpleEditRequest>? SimpleEditRequested;
    public event EventHandler<ConnectionState>? StateChanged;

    public ConnectionState State { get; private set; } = ConnectionState.Disconnected;

    /// <summary>
    /// Any existing connection is closed first. On success, state moves from Connecting to
    /// Connected and the receive loop starts. If the connect or the TLS handshake fails, the new
    /// client is disposed, state returns to Disconnected, and the exception is rethrown.
    /// </summary>
    public async Task ConnectAsync(ConnectionProfile profile, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(profile.Host))
        {
            throw new ArgumentException("A host name is required.", nameof(profile));
        }

        // Closing first means a second call replaces the old session rather than leaving its
        // socket and loop running.
        await DisconnectAsync();
        SetState(ConnectionState.Connecting);

        var client = new TcpClient();

        try
        {
            // The trimmed host is used both to dial and as the TLS target name, so certificate
            // validation checks the name that was actually connected to.
            await client.ConnectAsync(profile.Host.Trim(), profile.ActivePort, cancellationToken);

            Stream stream = client.GetStream();
            if (profile.UseTls)
            {
                // With leaveInnerStreamOpen false, disposing the SslStream also closes the network
                // stream underneath, so disposing _stream alone shuts down both layers.
                var tlsStream = new SslStream(stream, leaveInnerStreamOpen: false);
                await tlsStream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = profile.Host.Trim()
                }, cancellationToken);

                stream = tlsStream;
            }

            _client = client;
            _stream = stream;
            // This token is separate from the caller's cancellationToken, so cancelling the
            // connect call's token after success does not end the connection.
            _connectionCancellation = new CancellationTokenSource();
            // State becomes Connected before the loop starts, so listeners see Connected before
            // any received text.
            SetState(ConnectionState.Connected);
            // The loop is not awaited here and runs in the background; the task is kept so
            // DisconnectAsync can wait for it to finish.
            _receiveTask = ReceiveAsync(stream, _connectionCancellation.Token);
        }
        catch
        {
            client.Dispose();
            SetState(ConnectionState.Disconnected);
            throw;
        }
    }

    /// <summary>
    /// Lines beginning with the MCP out-of-band prefix "#$#", or with the quote prefix itself, get
    /// a leading "#$\"" so the server treats them as plain text. For example, "#$#foo" goes out as
    /// "#$\"#$#foo". The line is UTF-8 encoded and ends in CRLF.
    /// </summary>
    public Task SendLineAsync(string text, CancellationToken cancellationToken = default)
    {
        var preserved = text.StartsWith("#$#", StringComparison.Ordinal)
            || text.StartsWith("#$\"", StringComparison.Ordinal)
            ? "#$\"" + text
            : text;

        return SendBytesAsync(Encoding.UTF8.GetBytes(preserved + "\r\n"), cancellationToken);
    }

    /// <summary>
    /// With an upload command, the command is sent, then each content line, then a lone "." as
    /// terminator; "a\r\nb" becomes the command, "a", "b", ".". Without one, the edit goes out as
    /// MCP lines, which needs a negotiated session.
    /// </summary>
    public async Task SendSimpleEditAsync(SimpleEditRequest request, string content, CancellationToken cancellationToken = default)
    {
        if (request.GameUploadCommand is { } gameUploadCommand)
        {
            await SendLineAsync(gameUploadCommand, cancellationToken);
            foreach (var line in NormalizeLines(content))
            {
                await SendLineAsync(line, cancellationToken);
            }

            await SendLineAsync(".", cancellationToken);
            return;
        }

        var session = _mcpSession ?? throw new InvalidOperationException("MCP has not been negotiated.");
        foreach (var mcpLine in session.BuildSimpleEditSet(request, content))
        {
            await SendMcpLineAsync(mcpLine, cancellationToken);
        }
    }

    /// <summary>
    /// CRLF and lone CR are turned into LF before splitting, so a trailing newline yields a final
    /// empty line: "a\n" gives "a" and "".
    /// </summary>
    private static IEnumerable<string> NormalizeLines(string content)
    {
        return content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
    }

    /// <summary>
    /// The order matters. Cancelling the token and disposing the stream ends any pending ReadAsync;
    /// only then is the loop awaited, with cancellation swallowed, and the fields cleared. Every
    /// step checks for null, so calling this with nothing connected just sets Disconnected.
    /// </summary>
    public async Task DisconnectAsync()
    {
        // Captured before anything changes, so the task awaited below is the loop that was
        // running.
        var receiveTask = _receiveTask;
        _connectionCancellation?.Cancel();

        if (_stream is not null)
        {
            await _stream.DisposeAsync();
        }

        _client?.Dispose();

        if (receiveTask is not null)
        {
            try
            {
                await receiveTask;
            }
            catch (OperationCanceledException) { }
        }

        _stream = null;
        _client = null;
        _connectionCancellation?.Dispose();
        _connectionCancellation = null;
        _receiveTask = null;
        _mcpSession = null;
        SetState(ConnectionState.Disconnected);
    }

    /// <summary>
    /// The write lock is disposed only after disconnecting, because the receive loop may still be
    /// using it while it ends.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        _writeLock.Dispose();
    }

    /// <summary>
    /// Each chunk of up to 8192 bytes is handled in a fixed order. Telnet replies go out first,
    /// then the GMCP greeting if GMCP was just enabled, then MCP responses. After that, display
    /// text, edit requests and GMCP messages are raised. A zero-byte read means the server closed
    /// the connection. Cancellation and disposal errors count as normal shutdown only when the
    /// token was cancelled, and IOException is reported as text. The finally block always sets
    /// Disconnected.
    /// </summary>
    private async Task ReceiveAsync(Stream stream, CancellationToken cancellationToken)
    {
        var parser = new TelnetParser();
        // A fresh session per connection keeps MCP state from an earlier server from carrying
        // over.
        var mcpSession = new McpSession(EnableSimpleEdit);
        _mcpSession = mcpSession;
        var buffer = new byte[8192];

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var read = await stream.ReadAsync(buffer, cancellationToken);
                if (read == 0)
                {
                    break;
                }

                var result = parser.Parse(buffer.AsSpan(0, read));

                foreach (var response in result.Responses)
                {
                    await SendBytesAsync(response, cancellationToken);
                }

                // This flag is true only for the chunk in which the server first offers or
                // requests GMCP, so the two messages go out once per connection.
                if (result.GmcpEnabledNow)
                {
                    await SendBytesAsync(TelnetParser.EncodeGmcp("Core.Hello", "{\"client\":\"TK Moo Client\",\"version\":\"1.6-foundation.2\"}"), cancellationToken);
                    await SendBytesAsync(TelnetParser.EncodeGmcp("Core.Supports.Set", "[\"Frontier.Sound 1\"]"), cancellationToken);
                }

                if (result.Text.Length > 0)
                {
                    // MCP sees only the text left after telnet commands have been stripped.
                    var mcpResult = mcpSession.Process(result.Text);

                    foreach (var response in mcpResult.Responses)
                    {
                        await SendMcpLineAsync(response, cancellationToken);
                    }

                    if (mcpResult.DisplayText.Length > 0)
                    {
                        TextReceived?.Invoke(this, mcpResult.DisplayText);
                    }

                    foreach (var editRequest in mcpResult.EditRequests)
                    {
                        SimpleEditRequested?.Invoke(this, editRequest);
                    }
                }

                foreach (var message in result.GmcpMessages)
                {
                    GmcpReceived?.Invoke(this, message);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Normal shutdown.
        }
        catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
        {
            // Normal shutdown.
        }
        catch (IOException error)
        {
            TextReceived?.Invoke(this, $"\r\n[Connection error: {error.Message}]\r\n");
        }
        finally
        {
            SetState(ConnectionState.Disconnected);
        }
    }

    /// <summary>
    /// Reads _stream once and throws if there is no connection. Each write is flushed, so replies
    /// leave without waiting for more data.
    /// </summary>
    private async Task SendBytesAsync(byte[] bytes, CancellationToken cancellationToken)
    {
        var stream = _stream ?? throw new InvalidOperationException("Not connected.");

        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await stream.WriteAsync(bytes, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// MCP lines are ASCII-encoded, so any non-ASCII character becomes '?'.
    /// </summary>
    private Task SendMcpLineAsync(string line, CancellationToken cancellationToken)
        => SendBytesAsync(Encoding.ASCII.GetBytes(line + "\r\n"), cancellationToken);

    /// <summary>
    /// StateChanged fires only on a real change, so Disconnected set by both DisconnectAsync and
    /// the loop's finally block is raised once.
    /// </summary>
    private void SetState(ConnectionState state)
    {
        if (State == state)
        {
            return;
        }

        State = state;
        StateChanged?.Invoke(this, state);
    }
}
