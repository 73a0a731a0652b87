/*
 * Loads and saves the client configuration as indented JSON in a settings file under a root, which
 * is fixed to a full path at construction. A missing file, or one that deserializes to null, loads
 * as a fresh default configuration. Saving writes a uniquely named temporary file first and then
 * moves it over the settings file.
 */
using System.IO;
using System.Text.Json;
using Frontier.Client.Models;

namespace Frontier.Client.Services;

/// <summary>
/// Keeps the settings file under the personal root, beside the other personal data: credentials,
/// aliases, personal sound packs (Sounds/&lt;pack id&gt;) and character triggers
/// (Characters/&lt;profile id&gt;).
/// </summary>
public sealed class ConfigurationStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public ConfigurationStore(string root) => Root = Path.GetFullPath(root);

    public string Root { get; }

    private string SettingsPath => Path.Combine(Root, "settings.json");

    public static ConfigurationStore CreateDefault() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sample Studio", "TK Moo Client"));

    public async Task<ClientConfiguration> LoadAsync()
    {
        if (!File.Exists(SettingsPath))
        {
            return new ClientConfiguration();
        }
        using FileStream file = File.OpenRead(SettingsPath);
        return await JsonSerializer.DeserializeAsync<ClientConfiguration>(file, Options) ?? new ClientConfiguration();
    }

    public async Task SaveAsync(ClientConfiguration configuration)
    {
        Directory.CreateDirectory(Root);
        // The move replaces the old file only after the new text is fully written, so an
        // interrupted write leaves the previous settings in place.
        string temporary = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(configuration, Options));
        File.Move(temporary, SettingsPath, true);
    }
}
