using System.IO;
using System.IO.Compression;
using Frontier.Client.Models;

namespace Frontier.Client.Services;

/// <summary>
/// Support for the "twilight" game is deferred: its sound folders are copied once into one zip
/// archive on the desktop, never deleted, and its sessions leave the configuration, with the pack
/// remembered so that it is not added again.
/// </summary>
public static class DeferredTwilightSupport
{
    private const string PackId = "twilight";
    private const string ArchiveName = "Twilight sounds archive.zip";

    public static async Task ArchiveAsync(ClientConfiguration configuration, string installedSounds, string personalRoot, string desktop)
    {
        // The legacy folder sits beside the personal root's parent, as Program.MigrateLegacyPersonalSounds
        // finds it under the local application data folder.
        string localData = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(personalRoot))!)!;
        (string Entry, string Folder)[] sources =
        [
            ("installed", Path.Combine(installedSounds, PackId)),
            ("personal", Path.Combine(personalRoot, "Sounds", PackId)),
            ("legacy", Path.Combine(localData, "FrontierClient", "soundpacks", PackId))
        ];
        string archivePath = Path.Combine(desktop, ArchiveName);
        if (!File.Exists(archivePath) && sources.Any(source => Directory.Exists(source.Folder)))
        {
            Directory.CreateDirectory(desktop);
            string temporary = archivePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (ZipArchive archive = new(File.Create(temporary), ZipArchiveMode.Create))
            {
                foreach (var (entry, folder) in sources.Where(source => Directory.Exists(source.Folder)))
                {
                    foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                    {
                        string name = entry + "/" + Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/');
                        using Stream target = archive.CreateEntry(name).Open();
                        using FileStream source = File.OpenRead(file);
                        await source.CopyToAsync(target);
                    }
                }
            }
            File.Move(temporary, archivePath);
        }

        configuration.Profiles.RemoveAll(profile => profile.SoundPackId.Equals(PackId, StringComparison.OrdinalIgnoreCase));
        if (configuration.SelectedProfileId is { } selected && configuration.Profiles.All(profile => profile.Id != selected))
        {
            configuration.SelectedProfileId = null;
        }
        if (!configuration.KnownInstalledGamePacks.Contains(PackId, StringComparer.OrdinalIgnoreCase))
        {
            configuration.KnownInstalledGamePacks.Add(PackId);
        }
    }
}
