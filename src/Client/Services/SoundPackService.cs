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
}
