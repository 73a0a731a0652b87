/*
 * Holds a sound pack's manifest: named events, each with a list of sound file names, and text
 * triggers that map incoming lines to those events.
 */
namespace Frontier.Client.Models;

public enum SoundEditorScope
{
    GameWide,
    Character
}

public sealed class SoundPackManifest
{
    public Dictionary<string, SoundEventDefinition> Events { get; set; } = [];
    public List<SoundTextTriggerDefinition> TextTriggers { get; set; } = [];
}

public sealed class SoundEventDefinition
{
    public List<string> Sounds { get; set; } = [];
}

public sealed class SoundTextTriggerDefinition
{
    /// <summary>
    /// Each new definition gets a fresh Guid, and deserialization replaces it only when the stored
    /// data has an Id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public string Pattern { get; set; } = string.Empty;
    /// <summary>
    /// One of the match types that SoundTriggerManagerForm offers, for example "contains".
    /// </summary>
    public string MatchType { get; set; } = "exact line";
    public bool IgnoreCase { get; set; } = true;
    public bool PreserveWhitespace { get; set; }
    public string SoundEvent { get; set; } = string.Empty;
    public List<string> AdditionalSoundEvents { get; set; } = [];
    public bool StopAfterMatch { get; set; }
    public int Sequence { get; set; }
}
