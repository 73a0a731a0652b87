/*
 * Holds everything the client saves: the session profiles, which one is selected, the audio levels
 * and mute flags, and the appearance settings for the output and command panes. Every property has
 * a default, so a new instance is a usable empty configuration.
 */
namespace Frontier.Client.Models;

public sealed class ClientConfiguration
{
    public List<ConnectionProfile> Profiles { get; set; } = [];
    public List<string> KnownInstalledGamePacks { get; set; } = [];
    public Guid? SelectedProfileId { get; set; }
    /// <summary>
    /// Volumes are percentages and start at 100.
    /// </summary>
    public int MasterSoundVolumePercent { get; set; } = 100;
    public int EffectsVolumePercent { get; set; } = 100;
    public int AmbienceVolumePercent { get; set; } = 100;
    public bool SoundsMuted { get; set; }
    public bool AmbienceMuted { get; set; }
    public bool SpeechMuted { get; set; }
    public bool AllAudioSilenced { get; set; }
    public AppearanceSettings Appearance { get; set; } = new();
}

/// <summary>
/// Colours are stored as "#AARRGGBB".
/// </summary>
public sealed class AppearanceSettings
{
    /// <summary>
    /// On by default, so the stored colours take effect only after this is turned off.
    /// </summary>
    public bool UseSystemColors { get; set; } = true;
    public bool EnableAnsi { get; set; } = true;
    public string FontFamily { get; set; } = "Segoe UI";
    public double OutputFontSize { get; set; } = 12;
    public double InputFontSize { get; set; } = 12;
    public string ForegroundColor { get; set; } = "#FF000000";
    public string BackgroundColor { get; set; } = "#FFFFFFFF";
    public int InputPaneHeight { get; set; } = 80;
}
