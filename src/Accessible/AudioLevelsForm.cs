/*
 * Shows the volume levels and mute switches loaded from a ClientConfiguration and exposes the
 * edited values through read-only properties, without writing to the configuration itself. Save
 * and Cancel close the form through their DialogResult values, so a caller reads the properties
 * after an OK result.
 */
using Frontier.Client.Models;

namespace Frontier.Accessible;

public sealed class AudioLevelsForm : Form
{
    /// <summary>
    /// Each level is limited to 0 through 100 by its control, so the cast keeps it in that range.
    /// </summary>
    public int Master => (int)_master.Value;
    public int Effects => (int)_effects.Value;
    public int Ambience => (int)_ambience.Value;
    public bool SoundsMuted => _soundsMuted.Checked;
    public bool AmbienceMuted => _ambienceMuted.Checked;
    public bool SpeechMuted => _speechMuted.Checked;
    public bool AllSilenced => _allSilenced.Checked;
    /// <summary>
    /// Field initializers run before the constructor body, so these controls already exist when the
    /// constructor loads their values.
    /// </summary>
    private readonly NumericUpDown _master = Level("Overall sound volume");
    private readonly NumericUpDown _effects = Level("Sound effects volume");
    private readonly NumericUpDown _ambience = Level("Ambience volume");
    private readonly CheckBox _soundsMuted = Mute("Mute all game &sounds");
    private readonly CheckBox _ambienceMuted = Mute("Mute &ambience only");
    private readonly CheckBox _speechMuted = Mute("Mute client s&peech only");
    private readonly CheckBox _allSilenced = Mute("Silence &everything");

    public AudioLevelsForm(ClientConfiguration configuration)
    {
        Text = "Audio settings"; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; MaximizeBox = false;
        // Values outside 0 through 100 make NumericUpDown throw, so the configuration percentages
        // must already be in range.
        _master.Value = configuration.MasterSoundVolumePercent;
        _effects.Value = configuration.EffectsVolumePercent;
        _ambience.Value = configuration.AmbienceVolumePercent;
        _soundsMuted.Checked = configuration.SoundsMuted;
        _ambienceMuted.Checked = configuration.AmbienceMuted;
        _speechMuted.Checked = configuration.SpeechMuted;
        _allSilenced.Checked = configuration.AllAudioSilenced;
        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
        var note = new Label { Text = "Check a box to mute. Uncheck it to restore audio. Changes apply when you choose Save.", AutoSize = true, MaximumSize = new Size(480, 0) };
        layout.Controls.Add(note, 0, 0); layout.SetColumnSpan(note, 2);
        CheckBox[] muteBoxes = [_soundsMuted, _ambienceMuted, _speechMuted, _allSilenced];
        // The mute boxes fill rows 1 to 4 across both columns, the volume rows start at row 5, and
        // the buttons take row 8.
        for (var index = 0; index < muteBoxes.Length; index++)
        {
            layout.Controls.Add(muteBoxes[index], 0, index + 1); layout.SetColumnSpan(muteBoxes[index], 2);
        }
        NumericUpDown[] controls = [_master, _effects, _ambience];
        string[] labels = ["&Overall sound percent", "Sound e&ffects percent", "Am&bience percent"];
        for (var index = 0; index < controls.Length; index++)
        {
            layout.Controls.Add(new Label { Text = labels[index], AutoSize = true }, 0, index + 5);
            layout.Controls.Add(controls[index], 1, index + 5);
        }
        // Save closes the form through its DialogResult with no click handler; storing the values
        // is left to the caller.
        var save = new Button { Text = "Save", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        layout.Controls.Add(save, 0, 8); layout.Controls.Add(cancel, 1, 8);
        Controls.Add(layout); AcceptButton = save; CancelButton = cancel;
    }

    private static CheckBox Mute(string label) => new() { Text = label, AutoSize = true };

    /// <summary>
    /// Levels run from 0 to 100 in steps of 5.
    /// </summary>
    private static NumericUpDown Level(string name) => new()
    {
        Minimum = 0, Maximum = 100, Increment = 5, AccessibleName = name
    };
}
