using System.Net.Security;

namespace Frontier.Client.Services;

/// <summary>
/// net48 has no SslClientAuthenticationOptions; this carries the one option TelnetConnection sets.
/// </summary>
internal sealed class SslClientAuthenticationOptions
{
    public string TargetHost { get; set; } = string.Empty;
}

internal static class SslStreamCompat
{
    public static Task AuthenticateAsClientAsync(this SslStream stream, SslClientAuthenticationOptions options, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return stream.AuthenticateAsClientAsync(options.TargetHost);
    }
}
