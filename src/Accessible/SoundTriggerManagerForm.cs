/*
 * Edits a sound pack manifest's text triggers in a working list of editor entries and writes them
 * back only when saved. Entries are built from the manifest's triggers at construction. Selecting
 * one in the list loads its fields into the editor, and "Add or update" either writes the editor
 * back into the selected entry or appends a new one, then rebuilds the list. Saving replaces the
 * manifest's triggers with definitions made from the entries, and restores the earlier list if the
 * write fails with an I/O or access error. A custom list box moves the selection itself on
 * navigation keys and raises an event so the current trigger can be spoken through the optional
 * callback.
 */
using Frontier.Client.Models;
using Frontier.Client.Services;

namespace Frontier.Accessible;

public sealed class SoundTriggerManagerForm : Form
{
    /// <summary>
    /// Index 0, "exact line", is the default for new triggers and the fallback when a stored match
    /// type is not found here. LoadSelected looks stored values up with IndexOf against these
    /// items, so a stored string must equal one of them to be shown.
    /// </summary>
    private static readonly string[] MatchTypes =
    [
        "exact line",
        "starts with",
        "ends with",
        "contains",
        "wildcard",
        "regular expression"
    ];

    private readonly string _manifestPath;
    private readonly SoundPackManifest _manifest;
    /// <summary>
    /// Supplies the sound events offered in the assignment box. Only events with at least one sound
    /// are listed.
    /// </summary>
    private readonly SoundPackManifest _availableManifest;
    /// <summary>
    /// The list box items are these same objects, so the selected item cast to EditorEntry is the
    /// entry in this list and can be edited in place.
    /// </summary>
    private readonly List<EditorEntry> _entries;
    /// <summary>
    /// When null, AnnounceTrigger returns at once and nothing is spoken.
    /// </summary>
    private readonly Action<string>? _announce;
    private readonly TriggerListBox _triggers = new();
    private readonly TextBox _name = new();
    private readonly TextBox _pattern = new();
    private readonly ComboBox _matchType = new();
    private readonly ComboBox _soundEvent = new();
    private readonly CheckBox _ignoreCase = new();
    private readonly CheckBox _enabled = new();
    private readonly TextBox _testLine = new();
    private readonly string _scopeLabel;
    private readonly string _scopeDescription;

    public SoundTriggerManagerForm(string manifestPath, SoundPackManifest manifest,
        SoundPackManifest availableManifest, SoundEditorScope scope, string targetName,
        Action<string>? announce = null)
    {
        _manifestPath = manifestPath;
        _manifest = manifest;
        _availableManifest = availableManifest;
        _announce = announce;
        // Each entry keeps its source definition as Metadata, so fields the editor does not show
        // are carried through to the save.
        _entries = manifest.TextTriggers.Select(EditorEntry.From).ToList();
        _scopeLabel = scope == SoundEditorScope.GameWide ? "Game-wide" : "Character";
        _scopeDescription = scope == SoundEditorScope.GameWide
            ? $"Changes apply to all characters using the {targetName} sound pack."
            : $"Changes apply only to {targetName}.";
        Text = $"{_scopeLabel} Sound Triggers - {targetName}";
        AccessibleName = Text;
        AccessibleDescription = _scopeDescription;
        Width = 820;
        Height = 650;
        MinimumSize = new Size(680, 520);
        StartPosition = FormStartPosition.CenterParent;
        KeyPreview = true;
        BuildInterface();
        // With the default index of -1, this selects the first entry when there is one. That
        // raises SelectedIndexChanged, which loads the entry into the editor.
        RefreshTriggers();
        Shown += (_, _) => _triggers.Focus();
    }

    /// <summary>
    /// Returning true consumes the key, so the focused control never sees these shortcuts.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.N))
        {
            ClearEditor();
            return true;
        }

        if (keyData == Keys.F6)
        {
            // ContainsFocus is used rather than Focused, so F6 toggles between the list and the
            // details.
            if (_triggers.ContainsFocus) _name.Focus();
            else _triggers.Focus();
            return true;
        }

        if (keyData == (Keys.Control | Keys.L))
        {
            _triggers.Focus();
            return true;
        }

        if (keyData == (Keys.Control | Keys.D))
        {
            _name.Focus();
            return true;
        }

        return base.ProcessCmdKey(ref message, keyData);
    }

    private void BuildInterface()
    {
        _triggers.AccessibleName = _scopeLabel + " sound triggers";
        _triggers.Dock = DockStyle.Fill;
        // Selection changes only load the editor. Speech comes from focus entering the list or
        // from the list's own key navigation.
        _triggers.SelectedIndexChanged += (_, _) => LoadSelected();
        _triggers.Enter += (_, _) => AnnounceTrigger();
        _triggers.NavigationCompleted += (_, _) => AnnounceTrigger();

        var listButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        var goToTrigger = new Button { AutoSize = true, Text = "Go to trigger &list" };
        goToTrigger.AccessibleDescription = "Moves focus to the sound triggers list. Shortcut Control L.";
        goToTrigger.Click += (_, _) => _triggers.Focus();
        var goToDetails = new Button { AutoSize = true, Text = "Go to trigger &details" };
        goToDetails.AccessibleDescription = "Moves focus to the selected trigger details. Shortcut Control D.";
        goToDetails.Click += (_, _) => _name.Focus();
        listButtons.Controls.AddRange([goToTrigger, goToDetails]);
        var newButton = new Button { AutoSize = true, Text = "&New trigger" };
        newButton.Click += (_, _) => ClearEditor();
        var removeButton = new Button { AutoSize = true, Text = "&Remove trigger" };
        removeButton.Click += (_, _) => RemoveSelected();
        var actionButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        actionButtons.Controls.AddRange([newButton, removeButton]);

        ConfigureTextBox(_name, "Trigger name");
        ConfigureTextBox(_pattern, "Incoming text pattern");
        _matchType.AccessibleName = "Match type";
        _matchType.DropDownStyle = ComboBoxStyle.DropDownList;
        _matchType.Items.AddRange(MatchTypes);
        _matchType.SelectedIndex = 0;
        _soundEvent.AccessibleName = "Sound assignment";
        _soundEvent.DropDownStyle = ComboBoxStyle.DropDownList;
        // Events are sorted case-insensitively. If none have sounds, the box stays empty and
        // validation blocks both adding and testing a trigger.
        _soundEvent.Items.AddRange(_availableManifest.Events.Where(item => item.Value.Sounds.Count > 0).Select(item => item.Key)
            .OrderBy(item => item, StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray());
        if (_soundEvent.Items.Count > 0) _soundEvent.SelectedIndex = 0;
        _ignoreCase.AutoSize = true;
        _ignoreCase.Text = "&Ignore uppercase and lowercase differences";
        _ignoreCase.Checked = true;
        _ignoreCase.AccessibleName = "Ignore case";
        _enabled.AutoSize = true;
        _enabled.Text = "&Enabled";
        _enabled.Checked = true;
        ConfigureTextBox(_testLine, "Test incoming line");
        var testButton = new Button { AutoSize = true, Text = "&Test trigger" };
        testButton.Click += (_, _) => TestTrigger();
        var testPanel = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill };
        testPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        testPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        testPanel.Controls.Add(_testLine, 0, 0);
        testPanel.Controls.Add(testButton, 1, 0);
        var addButton = new Button { AutoSize = true, Text = "&Add or update trigger" };
        addButton.Click += (_, _) => UpdateTrigger();
        var fields = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill, Padding = new Padding(8) };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddField(fields, 0, "Trigger &name", _name);
        AddField(fields, 1, "Incoming text &pattern", _pattern);
        AddField(fields, 2, "&Match type", _matchType);
        AddField(fields, 3, "&Sound assignment", _soundEvent);
        fields.Controls.Add(_ignoreCase, 1, 4);
        fields.Controls.Add(_enabled, 1, 5);
        AddField(fields, 6, "Test incoming &line", testPanel);
        fields.Controls.Add(addButton, 1, 7);
        var detailGroup = new GroupBox { Dock = DockStyle.Fill, Text = "Trigger details" };
        detailGroup.Controls.Add(fields);

        var saveButton = new Button { AutoSize = true, Text = "&Save triggers" };
        // The async lambda becomes an async void handler. Only the exception types caught in
        // SaveAsync are handled.
        saveButton.Click += async (_, _) => await SaveAsync();
        var cancelButton = new Button { AutoSize = true, Text = "Cancel", DialogResult = DialogResult.Cancel };
        var bottom = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        bottom.Controls.AddRange([cancelButton, saveButton]);
        var scopeLabel = new Label { AutoSize = true, Dock = DockStyle.Fill, Text = _scopeDescription, AccessibleName = _scopeDescription };
        var layout = new TableLayoutPanel { ColumnCount = 1, RowCount = 6, Dock = DockStyle.Fill, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(scopeLabel, 0, 0);
        layout.Controls.Add(listButtons, 0, 1);
        layout.Controls.Add(_triggers, 0, 2);
        layout.Controls.Add(actionButtons, 0, 3);
        layout.Controls.Add(detailGroup, 0, 4);
        layout.Controls.Add(bottom, 0, 5);
        Controls.Add(layout);
        // Pressing Enter in a single-line field triggers Save.
        AcceptButton = saveButton;
        CancelButton = cancelButton;
    }

    private static void ConfigureTextBox(TextBox box, string accessibleName)
    {
        box.AccessibleName = accessibleName;
        box.Dock = DockStyle.Fill;
    }

    private void AnnounceTrigger()
    {
        // BeginInvoke needs a window handle, so nothing is queued before the handle exists.
        if (_announce == null || !IsHandleCreated) return;
        // The announcement is deferred until the current focus or selection change has finished,
        // so it reads the final SelectedIndex. Focus and disposal are checked again when it runs.
        BeginInvoke(new Action(() =>
        {
            if (!_triggers.Focused || IsDisposed) return;
            // For example, the third of seven entries is announced as "3 of 7." followed by the
            // entry's ToString text.
            var announcement = _triggers.SelectedItem is EditorEntry selected
                ? $"{_triggers.SelectedIndex + 1} of {_triggers.Items.Count}. {selected}"
                : _scopeLabel + " trigger list is empty. Use New trigger to add one.";
            _announce(announcement);
        }));
    }

    /// <summary>
    /// Each call adds one AutoSize row style. Rows filled directly, such as the check boxes and the
    /// add button, get no style of their own.
    /// </summary>
    private static void AddField(TableLayoutPanel panel, int row, string text, Control control)
    {
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.Controls.Add(new Label { AutoSize = true, Anchor = AnchorStyles.Left, Text = text }, 0, row);
        panel.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// Rebuilds the list from _entries and clamps the requested index. For example, -1 becomes 0,
    /// and 9 with five entries becomes 4. When the list is empty, nothing is selected and the
    /// editor fields are left as they are.
    /// </summary>
    private void RefreshTriggers(int selectedIndex = -1)
    {
        _triggers.BeginUpdate();
        _triggers.Items.Clear();
        _triggers.Items.AddRange(_entries.Cast<object>().ToArray());
        _triggers.EndUpdate();
        if (_entries.Count > 0) _triggers.SelectedIndex = Math.Clamp(selectedIndex < 0 ? 0 : selectedIndex, 0, _entries.Count - 1);
    }

    private void LoadSelected()
    {
        if (_triggers.SelectedItem is not EditorEntry entry) return;
        _name.Text = entry.Name;
        _pattern.Text = entry.Pattern;
        // An unknown match type shows as "exact line". The entry keeps its stored value until it
        // is updated.
        _matchType.SelectedIndex = _matchType.Items.IndexOf(entry.MatchType);
        if (_matchType.SelectedIndex < 0) _matchType.SelectedIndex = 0;
        // If the event is no longer offered, IndexOf returns -1 and the box is left blank.
        // ReadEditor then yields an empty sound event, and validation asks for a choice.
        _soundEvent.SelectedIndex = _soundEvent.Items.IndexOf(entry.SoundEvent);
        _ignoreCase.Checked = entry.IgnoreCase;
        _enabled.Checked = entry.Enabled;
    }

    private void ClearEditor()
    {
        // Clearing the selection makes the next UpdateTrigger append a new entry instead of
        // overwriting one. The SelectedIndexChanged this raises is ignored by LoadSelected,
        // because no item is selected.
        _triggers.ClearSelected();
        _name.Clear();
        _pattern.Clear();
        _matchType.SelectedIndex = 0;
        if (_soundEvent.Items.Count > 0) _soundEvent.SelectedIndex = 0;
        _ignoreCase.Checked = true;
        _enabled.Checked = true;
        _testLine.Clear();
        _name.Focus();
    }

    /// <summary>
    /// Builds a definition from the unsaved editor values, with name and pattern trimmed.
    /// PreserveWhitespace comes from the selected entry's Metadata, and is false when nothing is
    /// selected.
    /// </summary>
    private SoundTextTriggerDefinition ReadEditor()
    {
        return new SoundTextTriggerDefinition
        {
            Name = _name.Text.Trim(),
            Pattern = _pattern.Text.Trim(),
            MatchType = _matchType.SelectedItem?.ToString() ?? "exact line",
            SoundEvent = _soundEvent.SelectedItem?.ToString() ?? string.Empty,
            IgnoreCase = _ignoreCase.Checked,
            PreserveWhitespace = (_triggers.SelectedItem as EditorEntry)?.Metadata.PreserveWhitespace ?? false,
            Enabled = _enabled.Checked
        };
    }

    private bool ValidateEditor(SoundTextTriggerDefinition trigger)
    {
        // The check runs after trimming, so a name or pattern made only of spaces counts as empty.
        if (trigger.Name.Length == 0 || trigger.Pattern.Length == 0 || trigger.SoundEvent.Length == 0)
        {
            MessageBox.Show(this, "Enter a trigger name and pattern, and choose a sound assignment.",
                "Trigger incomplete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        return true;
    }

    private void UpdateTrigger()
    {
        var trigger = ReadEditor();
        if (!ValidateEditor(trigger)) return;

        var current = _triggers.SelectedItem as EditorEntry;
        // An existing entry keeps its Id and Metadata. A new entry gets a fresh Guid and a default
        // Metadata.
        var entry = current ?? new EditorEntry { Id = Guid.NewGuid() };
        entry.CopyFrom(trigger);

        if (current == null)
        {
            _entries.Add(entry);
        }

        // The entry is selected again after the rebuild, which reloads it into the editor.
        RefreshTriggers(_entries.IndexOf(entry));
    }

    private void RemoveSelected()
    {
        if (_triggers.SelectedItem is not EditorEntry selected) return;
        var selectedIndex = _entries.IndexOf(selected);
        _entries.Remove(selected);
        // For example, removing index 4 of five entries leaves four, and Math.Min(4, 3) selects
        // the new last entry. Removing the only entry gives -1 with an empty list, so nothing is
        // selected and ClearEditor empties the fields.
        RefreshTriggers(Math.Min(selectedIndex, _entries.Count - 1));
        if (_entries.Count == 0) ClearEditor();
    }

    private void TestTrigger()
    {
        var trigger = ReadEditor();
        if (!ValidateEditor(trigger)) return;
        // The match uses the editor's current values, not the stored entry, so a trigger can be
        // tested before it is added.
        var matches = FrontierTextSoundDetector.Matches(_testLine.Text, trigger);
        MessageBox.Show(this, matches ? "The test line matches this trigger." : "The test line does not match this trigger.",
            "Trigger test", MessageBoxButtons.OK, matches ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        _testLine.Focus();
    }

    private async Task SaveAsync()
    {
        // The previous list is kept so it can be put back if writing fails.
        var saved = _manifest.TextTriggers;
        // Definitions are rebuilt from every entry, so removed entries are dropped and changes to
        // entries are written.
        _manifest.TextTriggers = _entries.Select(entry => entry.ToDefinition()).ToList();
        try
        {
            await SoundPackService.SaveAsync(_manifestPath, _manifest);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The dialog stays open with the edits, and the manifest keeps its saved triggers.
            _manifest.TextTriggers = saved;
            MessageBox.Show(this, "The sound triggers could not be saved. " + ex.Message, "Save failed",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The dialog closes with OK only after the write has completed.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Moves the selection itself on navigation keys and then raises NavigationCompleted, which the
    /// form uses to announce the trigger.
    /// </summary>
    private sealed class TriggerListBox : ListBox
    {
        public event EventHandler? NavigationCompleted;

        protected override bool IsInputKey(Keys keyData)
        {
            // Marking these keys as input makes them reach OnKeyDown as keys for the list.
            return IsNavigationKey(keyData) || base.IsInputKey(keyData);
        }

        private static bool IsNavigationKey(Keys keyData)
        {
            return keyData is Keys.Up or Keys.Down or Keys.Home or Keys.End or Keys.PageUp or Keys.PageDown;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (IsNavigationKey(e.KeyData))
            {
                if (Items.Count > 0)
                {
                    // The page step is the number of whole rows that fit, minus one, and never
                    // less than one. For example, a height of 200 with 20-pixel items gives 10 - 1
                    // = 9.
                    var visibleItems = Math.Max(1, ClientSize.Height / ItemHeight - 1);
                    // With nothing selected, current is -1. Down then moves to 0, and Up gives
                    // Math.Max(0, -2) = 0.
                    var current = SelectedIndex;
                    SelectedIndex = e.KeyData switch
                    {
                        Keys.Home => 0,
                        Keys.End => Items.Count - 1,
                        Keys.Up => Math.Max(0, current - 1),
                        Keys.Down => Math.Min(Items.Count - 1, current + 1),
                        Keys.PageUp => Math.Max(0, current - visibleItems),
                        _ => Math.Min(Items.Count - 1, current + visibleItems)
                    };
                }

                // Marking the key handled keeps the base ListBox from moving the selection a
                // second time. The event is raised even for an empty list, so the "list is empty"
                // message is spoken.
                e.Handled = true;
                e.SuppressKeyPress = true;
                NavigationCompleted?.Invoke(this, EventArgs.Empty);
            }

            base.OnKeyDown(e);
        }
    }

    private sealed class EditorEntry
    {
        /// <summary>
        /// Holds the definition the entry came from. Its extra fields are copied out again in
        /// ToDefinition.
        /// </summary>
        public SoundTextTriggerDefinition Metadata { get; set; } = new();
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;
        public string Pattern { get; set; } = string.Empty;
        public string MatchType { get; set; } = "exact line";
        public bool IgnoreCase { get; set; } = true;
        public string SoundEvent { get; set; } = string.Empty;

        public static EditorEntry From(SoundTextTriggerDefinition trigger)
        {
            return new EditorEntry
            {
                Metadata = trigger,
                Id = trigger.Id,
                Name = trigger.Name,
                Enabled = trigger.Enabled,
                Pattern = trigger.Pattern,
                MatchType = trigger.MatchType,
                IgnoreCase = trigger.IgnoreCase,
                SoundEvent = trigger.SoundEvent
            };
        }

        /// <summary>
        /// Only the fields the editor shows are copied. Id and Metadata stay unchanged, so
        /// PreserveWhitespace and the other extra fields come from Metadata when saving.
        /// </summary>
        public void CopyFrom(SoundTextTriggerDefinition trigger)
        {
            Name = trigger.Name;
            Enabled = trigger.Enabled;
            Pattern = trigger.Pattern;
            MatchType = trigger.MatchType;
            IgnoreCase = trigger.IgnoreCase;
            SoundEvent = trigger.SoundEvent;
        }

        /// <summary>
        /// AdditionalSoundEvents is copied into a new list, so the saved definition does not share
        /// that list with Metadata.
        /// </summary>
        public SoundTextTriggerDefinition ToDefinition() => new()
        {
            Id = Id,
            Name = Name,
            Enabled = Enabled,
            Pattern = Pattern,
            MatchType = MatchType,
            IgnoreCase = IgnoreCase,
            SoundEvent = SoundEvent,
            AdditionalSoundEvents = Metadata.AdditionalSoundEvents.ToList(),
            PreserveWhitespace = Metadata.PreserveWhitespace,
            StopAfterMatch = Metadata.StopAfterMatch,
            Sequence = Metadata.Sequence
        };

        public override string ToString()
        {
            // This text is both what the list shows for each entry and what gets announced.
            return $"{Name}: {MatchType} '{Pattern}'; plays {SoundEvent}; {(Enabled ? "enabled" : "disabled")}";
        }
    }
}
