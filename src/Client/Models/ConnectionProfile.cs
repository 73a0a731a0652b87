/*
 * Describes one saved session: which host and ports to use, which game and sound pack it belongs
 * to, the account and character, and how and whether to sign in and reconnect. The two derived
 * properties are marked JsonIgnore, so only the settable fields are written out.
 */
using System.Text.Json.Serialization;

namespace Frontier.Client.Models;

public enum AuthenticationMethod
{
    Manual,
    ConnectCommand,
    CommandSequence,
    OneCommandAfterConnect,
    /// <summary>
    /// The standard MOO sign-in, "connect name password", which is the connect command.
    /// </summary>
    StandardMoo = ConnectCommand
}

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected
}

public sealed class ConnectionProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string GameName { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public string SoundPackId { get; set; } = string.Empty;
    public int StandardPort { get; set; }
    public int TlsPort { get; set; }
    public bool UseTls { get; set; }
    public string Username { get; set; } = string.Empty;
    public string CharacterName { get; set; } = string.Empty;
    public AuthenticationMethod AuthenticationMethod { get; set; }
    public bool AutoLogin { get; set; }
    public bool AutoReconnect { get; set; }

    [JsonIgnore]
    public int ActivePort => UseTls ? TlsPort : StandardPort;

    /// <summary>
    /// What the session picker lists, for example "Bob on Local MOO".
    /// </summary>
    [JsonIgnore]
    public string SessionDisplayName => string.IsNullOrWhiteSpace(CharacterName) ? Name : $"{CharacterName} on {GameName}";

    /// <summary>
    /// A shallow copy, but every property is a value type or a string, so the copy shares no
    /// mutable state.
    /// </summary>
    public ConnectionProfile Copy() => (ConnectionProfile)MemberwiseClone();
}
