using System.IO;
using System.Text.Json;
using Frontier.Client.Models;

namespace Frontier.Client.Services;

public static class SoundPackService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Letters, digits, '.', '-' and '_', not starting with '.', so that no id leaves its folder.
    /// </summary>
    public static bool IsValidPackId(string? packId) =>
        !string.IsNullOrEmpty(packId) && packId![0] != '.' &&
        packId.All(character => char.IsLetterOrDigit(character) || character is '.' or '-' or '_');

    public static async Task<SoundPackManifest> LoadAsync(string path)
    {
        if (!File.Exists(path))
        {
            return new SoundPackManifest();
        }
        using FileStream file = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<SoundPackManifest>(file, Options) ?? new SoundPackManifest();
    }

    public static async Task SaveAsync(string path, SoundPackManifest manifest)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(manifest, Options));
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// A session's sound manifest: the personal pack's sounds.json where it exists, else the
    /// installed one.
    /// </summary>
    public static string SessionManifestPath(string personalSoundsRoot, string installedSoundsRoot, string packId)
    {
        string personal = Path.Combine(personalSoundsRoot, packId, "sounds.json");
        return File.Exists(personal) ? personal : Path.Combine(installedSoundsRoot, packId, "sounds.json");
    }

    /// <summary>
    /// The sound file in the personal pack folder, else in the installed one, else null. A name
    /// that would leave the pack folder (rooted, or with a ".." part) gives null.
    /// </summary>
    public static string? FindSoundFile(string personalSoundsRoot, string installedSoundsRoot, string packId, string fileName)
    {
        if (!IsValidPackId(packId) || string.IsNullOrWhiteSpace(fileName) || Path.IsPathRooted(fileName) ||
            fileName.Split('/', '\\').Contains(".."))
        {
            return null;
        }
        return new[] { personalSoundsRoot, installedSoundsRoot }
            .Select(root => Path.Combine(root, packId, fileName))
            .FirstOrDefault(File.Exists);
    }
}
