/*
 * Reads and writes alias lists as indented JSON files under one root, with one file per game
 * soundpack and one per character profile. Loading and saving apply the same validation and
 * case-insensitive uniqueness checks, so a list that saves also loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Frontier.Client.Models;

namespace Frontier.Client.Services;

public sealed class AliasStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly string _root;
    public AliasStore(string root) => _root = Path.GetFullPath(root);

    public string GamePath(string packId)
    {
        if (!SoundPackService.IsValidPackId(packId))
        {
            throw new ArgumentException("The game soundpack name is invalid.", nameof(packId));
        }
        // The pack id is lower-cased, so ids differing only in case share one file.
        return Path.Combine(_root, "Games", packId.ToLowerInvariant() + ".json");
    }

    public string CharacterPath(Guid profileId)
        => Path.Combine(_root, "Characters", profileId.ToString("D") + ".json");

    public static async Task<List<AliasDefinition>> LoadAsync(string path)
    {
        if (!File.Exists(path))
        {
            return [];
        }
        using FileStream file = File.OpenRead(path);
        // A file holding JSON null loads as an empty list, as a missing file does above.
        List<AliasDefinition> aliases = await JsonSerializer.DeserializeAsync<List<AliasDefinition>>(file, Options) ?? [];
        foreach (AliasDefinition alias in aliases)
        {
            string error = AliasService.Validate(alias);
            if (error is not null)
            {
                throw new InvalidDataException(error);
            }
        }
        // Names must be unique ignoring case, because Expand looks aliases up ignoring case and
        // would only ever find the first of two duplicates.
        if (aliases.GroupBy(a => a.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
        {
            throw new InvalidDataException("Alias names must be unique within their scope.");
        }
        return aliases;
    }

    public static async Task SaveAsync(string path, IEnumerable<AliasDefinition> aliases)
    {
        List<AliasDefinition> copied = [.. aliases.Select(a => a.Copy())];
        foreach (AliasDefinition alias in copied)
        {
            string error = AliasService.Validate(alias);
            if (error is not null)
            {
                throw new ArgumentException(error);
            }
        }
        if (copied.GroupBy(a => a.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
        {
            throw new ArgumentException("Each alias name must be unique within its scope.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The text goes to a uniquely named temporary file beside the target, which is then moved
        // over it, so the existing file is replaced only after the full text is written.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(copied, Options));
        File.Move(temporary, path, true);
    }
}
