/*
 * Scans each subfolder of a packs root, in case-insensitive name order, for a pack.json manifest.
 * Valid manifests are returned as packs, and invalid or unreadable ones become user-facing problem
 * messages instead of exceptions. AddNewPackSessions then turns standalone packs that have
 * connection details into connection profiles, recording each pack so that this happens only once.
 */
using Frontier.Client.Models;
using System.IO;
using System.Text.Json;

namespace Frontier.Client.Services;

public static class GamePackCatalog
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static GamePackDiscovery Discover(string root)
    {
        var packs = new List<InstalledGamePack>();
        var problems = new List<string>();
        // A missing root yields empty lists, and a folder without pack.json is skipped without any
        // message.
        if (!Directory.Exists(root)) return new(packs, problems);
        foreach (var directory in Directory.EnumerateDirectories(root).Order(StringComparer.OrdinalIgnoreCase))
        {
            var manifest = Path.Combine(directory, "pack.json");
            if (!File.Exists(manifest)) continue;
            try
            {
                var pack = JsonSerializer.Deserialize<InstalledGamePack>(File.ReadAllText(manifest), Options);
                // Rejected if the id is invalid or differs from the folder name, the version does
                // not parse (Version needs at least major.minor, so '1' fails and '1.0' passes), a
                // connection is invalid or sits on an add-on, or an add-on target is invalid or
                // names the pack itself.
                if (pack is null || !SoundPackService.IsValidPackId(pack.Id) ||
                    !pack.Id.Equals(Path.GetFileName(directory), StringComparison.OrdinalIgnoreCase) ||
                    !Version.TryParse(pack.Version, out _) ||
                    pack.Connection is { } connection && (!connection.IsValid || pack.AddonFor is not null) ||
                    pack.AddonFor is not null && (!SoundPackService.IsValidPackId(pack.AddonFor) ||
                        pack.AddonFor.Equals(pack.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    problems.Add($"The installed pack {Path.GetFileName(directory)} has invalid connection information. Reinstall that pack.");
                    continue;
                }
                packs.Add(pack);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            { problems.Add($"The installed pack {Path.GetFileName(directory)} could not be read. Reinstall that pack."); }
        }
        return new(packs, problems);
    }

    public static void AddNewPackSessions(ClientConfiguration configuration, IEnumerable<InstalledGamePack> packs)
    {
        foreach (var pack in packs.Where(p => p.Connection is not null && p.AddonFor is null))
        {
            // Marking the pack as known even when no profile is added means a profile the user
            // later deletes is not recreated.
            if (!configuration.KnownInstalledGamePacks.Contains(pack.Id, StringComparer.OrdinalIgnoreCase))
            {
                if (!configuration.Profiles.Any(p => p.SoundPackId.Equals(pack.Id, StringComparison.OrdinalIgnoreCase)))
                    configuration.Profiles.Add(pack.Connection!.CreateProfile(pack.Id));
                configuration.KnownInstalledGamePacks.Add(pack.Id);
            }
        }
        // Selects the first profile only when nothing is selected yet; the selection stays null if
        // there are no profiles.
        configuration.SelectedProfileId ??= configuration.Profiles.FirstOrDefault()?.Id;
    }
}
