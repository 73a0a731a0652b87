/*
 * Describes the sound packs installed for a game. Where a pack carries connection details, those
 * details become a connection profile that uses the pack for its sounds. A discovery result pairs
 * the packs it found with its warnings.
 */
namespace Frontier.Client.Models;

public sealed class InstalledGamePack
{
    public string Id { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public GamePackConnection? Connection { get; set; }
    public string? AddonFor { get; set; }

    public override string ToString() => Connection?.GameName ?? Id;
}

public sealed class GamePackConnection
{
    public string GameName { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public int TlsPort { get; set; }
    public bool UseTls { get; set; }

    /// <summary>
    /// Both ports must lie within 0–65535, but only the port the chosen mode uses must be nonzero.
    /// For example, UseTls with TlsPort 0 is invalid even when Port is 23.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(GameName) && !string.IsNullOrWhiteSpace(Host) &&
        Port is >= 0 and <= 65535 && TlsPort is >= 0 and <= 65535 &&
        (UseTls ? TlsPort : Port) > 0;

    public ConnectionProfile CreateProfile(string packId) => new()
    {
        Name = GameName,
        GameName = GameName,
        Host = Host,
        StandardPort = Port,
        TlsPort = TlsPort,
        UseTls = UseTls,
        SoundPackId = packId,
        AuthenticationMethod = AuthenticationMethod.StandardMoo
    };
}

public sealed record GamePackDiscovery(IReadOnlyList<InstalledGamePack> Packs, IReadOnlyList<string> Warnings);
