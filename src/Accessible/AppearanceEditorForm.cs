/*
 * Edits a private copy of appearance settings and hands it back only through Settings, so the
 * caller's object is never written to. The constructor seeds each control from the copy. Changes
 * to the system-color box, ANSI box, font, sizes and colors lead to UpdatePreview, which rebuilds
 * the preview box. The working colors live in _foreground and _background and can change from
 * either the preset combo boxes or the color dialog. Only Save_Click writes the controls back into
 * Settings, storing colors as #AARRGGBB strings that ParseColor reads back.
 */
using System.Globalization;
using Frontier.Client.Models;

namespace Frontier.Accessible;

public sealed class AppearanceEditorForm : Form
{
    private readonly CheckBox _useSystemColors = new();
    private readonly CheckBox _enableAnsi = new();
    private readonly ComboBox _fontFamily = new();
    private readonly NumericUpDown _outputSize = new();
    private readonly NumericUpDown _inputSize = new();
    private readonly NumericUpDown _inputPaneHeight = new();
    private readonly ComboBox _textColor = new();
    private readonly ComboBox _backgroundColor = new();
    private readonly Button _foregroundButton = new();
    private readonly Button _backgroundButton = new();
    private readonly RichTextBox _preview = new();
    private Color _foreground;
    private Color _background;

    public AppearanceEditorForm(AppearanceSettings settings)
    {
        // The working copy means that edits made before Cancel never reach the caller's settings
        // object.
        Settings = Copy(settings);
        Text = "Appearance settings";
        Width = 560;
        Height = 570;
        MinimumSize = new Size(500, 530);
        StartPosition = FormStartPosition.CenterParent;

        _useSystemColors.AutoSize = true;
        _useSystemColors.Text = "Use &Windows system colors";
        _useSystemColors.Checked = Settings.UseSystemColors;
        _useSystemColors.AccessibleDescription = "Uncheck this option to choose text and background colors below.";
        // Toggling this box enables or disables the color pickers and redraws the preview, both
        // through UpdateColorControls.
        _useSystemColors.CheckedChanged += (_, _) => UpdateColorControls();

        _enableAnsi.AutoSize = true;
        _enableAnsi.Text = "Show &ANSI colors and formatting";
        _enableAnsi.Checked = Settings.EnableAnsi;
        _enableAnsi.AccessibleName = "Show ANSI colors and formatting";
        _enableAnsi.CheckedChanged += (_, _) => UpdatePreview();

        using (var fonts = new System.Drawing.Text.InstalledFontCollection())
        {
            // Only the family names are kept, sorted alphabetically, so the font collection can be
            // disposed as soon as the names are copied.
            _fontFamily.Items.AddRange([.. fonts.Families.Select(family => family.Name).OrderBy(name => name)]);
        }
        _fontFamily.DropDownStyle = ComboBoxStyle.DropDownList;
        _fontFamily.AccessibleName = "Font family";
        // The saved family is matched without regard to case; if no installed family matches, the
        // selection asks for "Segoe UI".
        _fontFamily.SelectedItem = _fontFamily.Items.Cast<string>()
            .FirstOrDefault(name => name.Equals(Settings.FontFamily, StringComparison.OrdinalIgnoreCase)) ?? "Segoe UI";
        // The handler is attached after the initial selection, so the setup above does not run
        // UpdatePreview before the size and color controls are configured.
        _fontFamily.SelectedValueChanged += (_, _) => UpdatePreview();

        ConfigureSizeControl(_outputSize, Settings.OutputFontSize, "Output font size");
        ConfigureSizeControl(_inputSize, Settings.InputFontSize, "Input font size");
        _inputPaneHeight.AccessibleName = "Input pane height in pixels";
        _inputPaneHeight.Minimum = 60;
        _inputPaneHeight.Maximum = 600;
        _inputPaneHeight.Increment = 10;
        // NumericUpDown throws ArgumentOutOfRangeException when Value falls outside Minimum and
        // Maximum, so a saved height of 1000 is pulled to 600 and 20 to 60.
        _inputPaneHeight.Value = Math.Clamp(Settings.InputPaneHeight, _inputPaneHeight.Minimum, _inputPaneHeight.Maximum);
        _outputSize.ValueChanged += (_, _) => UpdatePreview();
        _inputSize.ValueChanged += (_, _) => UpdatePreview();

        // A missing or malformed color string falls back to the system window colors.
        _foreground = ParseColor(Settings.ForegroundColor, SystemColors.WindowText);
        _background = ParseColor(Settings.BackgroundColor, SystemColors.Window);
        // If the loaded color matches no preset, a "Custom" entry for it is inserted at the top
        // and selected.
        ConfigureColorList(_textColor, "Text color", TextColorChoices(), _foreground);
        ConfigureColorList(_backgroundColor, "Background color", BackgroundColorChoices(), _background);
        // These handlers are attached after the initial selections, and they also fire when
        // ChooseColor selects an entry for a dialog color.
        _textColor.SelectedIndexChanged += (_, _) => ApplySelectedColor(_textColor, textColor: true);
        _backgroundColor.SelectedIndexChanged += (_, _) => ApplySelectedColor(_backgroundColor, textColor: false);

        _foregroundButton.AutoSize = true;
        _foregroundButton.Text = "Choose custom &text color";
        _foregroundButton.AccessibleName = "Choose custom text color";
        _foregroundButton.Click += (_, _) => ChooseColor(foreground: true);
        _backgroundButton.AutoSize = true;
        _backgroundButton.Text = "Choose custom &background color";
        _backgroundButton.AccessibleName = "Choose custom background color";
        _backgroundButton.Click += (_, _) => ChooseColor(foreground: false);

        _preview.AccessibleName = "Appearance preview";
        _preview.Dock = DockStyle.Fill;
        _preview.Multiline = true;
        _preview.ReadOnly = true;
        _preview.Text = "Game output preview\r\nCommand input preview";

        var layout = new TableLayoutPanel
        {
            ColumnCount = 2,
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            RowCount = 11
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var row = 0; row < layout.RowCount; row++)
        {
            // Row 9 holds the preview and takes all leftover height; the other rows size to their
            // content.
            layout.RowStyles.Add(row == 9 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
        }

        layout.Controls.Add(_useSystemColors, 0, 0);
        layout.SetColumnSpan(_useSystemColors, 2);
        layout.Controls.Add(_enableAnsi, 0, 1);
        layout.SetColumnSpan(_enableAnsi, 2);
        AddField(layout, 2, "&Font family", _fontFamily);
        AddField(layout, 3, "&Output font size", _outputSize);
        AddField(layout, 4, "&Input font size", _inputSize);
        AddField(layout, 5, "Input pane &height", _inputPaneHeight);
        AddField(layout, 6, "&Text color", _textColor);
        AddField(layout, 7, "&Background color", _backgroundColor);
        var colorButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        colorButtons.Controls.Add(_foregroundButton);
        colorButtons.Controls.Add(_backgroundButton);
        layout.Controls.Add(new Label { AutoSize = true, Anchor = AnchorStyles.Left, Text = "Custom colors" }, 0, 8);
        layout.Controls.Add(colorButtons, 1, 8);
        layout.Controls.Add(_preview, 0, 9);
        layout.SetColumnSpan(_preview, 2);

        // With right-to-left flow, Cancel, added first, sits at the far right with Save to its
        // left.
        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        // Cancel closes through its DialogResult; Save has none and sets OK itself in Save_Click
        // after copying the values.
        var cancel = new Button { AutoSize = true, DialogResult = DialogResult.Cancel, Text = "Cancel" };
        var save = new Button { AutoSize = true, Text = "Save" };
        save.Click += Save_Click;
        actions.Controls.Add(cancel);
        actions.Controls.Add(save);
        layout.Controls.Add(actions, 0, 10);
        layout.SetColumnSpan(actions, 2);

        AcceptButton = save;
        CancelButton = cancel;
        Controls.Add(layout);
        // This first call sets the enabled state of the color controls and replaces the
        // placeholder preview text with the formatted preview.
        UpdateColorControls();
        // Focus is set once the form is shown, so the keyboard starts on the first option.
        Shown += (_, _) => _useSystemColors.Focus();
    }

    /// <summary>
    /// Read by the caller after an OK result; it holds the copy made in the constructor.
    /// </summary>
    public AppearanceSettings Settings { get; private set; }

    /// <summary>
    /// Colors are stored even while system colors are checked, so custom choices are kept when that
    /// box is toggled.
    /// </summary>
    private void Save_Click(object? sender, EventArgs e)
    {
        Settings.UseSystemColors = _useSystemColors.Checked;
        Settings.EnableAnsi = _enableAnsi.Checked;
        Settings.FontFamily = _fontFamily.SelectedItem as string ?? "Segoe UI";
        Settings.OutputFontSize = decimal.ToDouble(_outputSize.Value);
        Settings.InputFontSize = decimal.ToDouble(_inputSize.Value);
        Settings.InputPaneHeight = decimal.ToInt32(_inputPaneHeight.Value);
        Settings.ForegroundColor = ToHex(_foreground);
        Settings.BackgroundColor = ToHex(_background);
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Opens the color dialog on the current color; on Cancel nothing changes, and on OK the color
    /// is stored and its combo box is synced.
    /// </summary>
    private void ChooseColor(bool foreground)
    {
        using var dialog = new ColorDialog
        {
            AnyColor = true,
            Color = foreground ? _foreground : _background,
            FullOpen = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        if (foreground)
        {
            _foreground = dialog.Color;
            SelectOrAddCustomColor(_textColor, _foreground);
        }
        else
        {
            _background = dialog.Color;
            SelectOrAddCustomColor(_backgroundColor, _background);
        }

        // This redraws the preview; the enabled states stay as they were, because the buttons can
        // only be clicked while system colors are off.
        UpdateColorControls();
    }

    private void UpdateColorControls()
    {
        _foregroundButton.Enabled = !_useSystemColors.Checked;
        _backgroundButton.Enabled = !_useSystemColors.Checked;
        _textColor.Enabled = !_useSystemColors.Checked;
        _backgroundColor.Enabled = !_useSystemColors.Checked;
        UpdatePreview();
    }

    /// <summary>
    /// An empty or unrecognised selection is ignored and leaves the working colors unchanged.
    /// </summary>
    private void ApplySelectedColor(ComboBox list, bool textColor)
    {
        if (list.SelectedItem is not ColorChoice choice)
        {
            return;
        }
        if (textColor)
        {
            _foreground = choice.Color;
        }
        else
        {
            _background = choice.Color;
        }
        UpdatePreview();
    }

    private static void ConfigureColorList(ComboBox list, string accessibleName, IEnumerable<ColorChoice> choices, Color selected)
    {
        list.DropDownStyle = ComboBoxStyle.DropDownList;
        list.AccessibleName = accessibleName;
        list.Items.AddRange([.. choices.Cast<object>()]);
        SelectOrAddCustomColor(list, selected);
    }

    /// <summary>
    /// Matching uses ToArgb because Color equality also compares names, so Color.Black and
    /// Color.FromArgb(255, 0, 0, 0) are equal here but not under ==.
    /// </summary>
    private static void SelectOrAddCustomColor(ComboBox list, Color selected)
    {
        // The cast holds because both lists are filled only by ConfigureColorList and this method,
        // each with ColorChoice items.
        var choice = list.Items.Cast<ColorChoice>().FirstOrDefault(choice => choice.Color.ToArgb() == selected.ToArgb());
        if (choice is null)
        {
            // For example, a dialog color with ARGB 255, 18, 52, 86 becomes "Custom #FF123456";
            // each unmatched color adds its own entry at index 0.
            choice = new ColorChoice("Custom " + ToHex(selected), selected);
            list.Items.Insert(0, choice);
        }
        list.SelectedItem = choice;
    }

    private static IEnumerable<ColorChoice> TextColorChoices()
    {
        return
        [
            new ColorChoice("Black", Color.Black),
            new ColorChoice("White", Color.White),
            new ColorChoice("Light gray", Color.LightGray),
            new ColorChoice("Dark gray", Color.DarkGray),
            new ColorChoice("Yellow", Color.Yellow),
            new ColorChoice("Gold", Color.Gold),
            new ColorChoice("Cream", Color.Cornsilk),
            new ColorChoice("Green", Color.Lime),
            new ColorChoice("Cyan", Color.Cyan),
            new ColorChoice("Orange", Color.Orange),
            new ColorChoice("Pink", Color.LightPink),
            new ColorChoice("Lavender", Color.Lavender)
        ];
    }

    private static IEnumerable<ColorChoice> BackgroundColorChoices()
    {
        return
        [
            new ColorChoice("Black", Color.Black),
            new ColorChoice("White", Color.White),
            new ColorChoice("Dark gray", Color.FromArgb(32, 32, 32)),
            new ColorChoice("Light gray", Color.LightGray),
            new ColorChoice("Navy", Color.Navy),
            new ColorChoice("Dark blue", Color.DarkBlue),
            new ColorChoice("Dark green", Color.DarkGreen),
            new ColorChoice("Dark red", Color.DarkRed),
            new ColorChoice("Brown", Color.SaddleBrown),
            new ColorChoice("Cream", Color.Cornsilk)
        ];
    }

    private sealed record ColorChoice(string Name, Color Color)
    {
        /// <summary>
        /// The combo box shows this text, for example "Navy, #FF000080".
        /// </summary>
        public override string ToString() => Name + ", " + ToHex(Color);
    }

    private void UpdatePreview()
    {
        // While system colors are checked, the preview shows system colors but leaves _foreground
        // and _background intact for later.
        var foreground = _useSystemColors.Checked ? SystemColors.WindowText : _foreground;
        var background = _useSystemColors.Checked ? SystemColors.Window : _background;
        _preview.ForeColor = foreground;
        _preview.BackColor = background;
        var family = _fontFamily.SelectedItem as string ?? "Segoe UI";
        var previousFont = _preview.Font;
        // A new font is built on every redraw, and the previous one is released just below once it
        // has been replaced.
        _preview.Font = new Font(family, decimal.ToSingle(_outputSize.Value));
        // Clearing first makes each redraw rebuild the text from scratch, so the formatting set
        // below applies to fresh runs only.
        _preview.Clear();
        // The first preview font is the form's own, which is not the preview's to dispose.
        if (previousFont != Font) previousFont.Dispose();
        // With the caret at the empty end, these selection settings become the format of the text
        // appended next.
        _preview.SelectionColor = foreground;
        _preview.SelectionBackColor = background;
        _preview.AppendText("Game output preview. ");
        if (_enableAnsi.Checked)
        {
            _preview.SelectionColor = Color.Red;
            // The bold font stays with the red run: Mono's RichTextBox measures its text with it
            // later, so it is not disposed here.
            var bold = new Font(_preview.Font, FontStyle.Bold);
            _preview.SelectionFont = bold;
            _preview.AppendText("ANSI red bold");
            // Resetting the font and color keeps the closing line from coming out red and bold.
            _preview.SelectionFont = _preview.Font;
            _preview.SelectionColor = foreground;
        }
        else
        {
            _preview.AppendText("ANSI disabled");
        }
        _preview.AppendText("\r\nCommand input preview");
    }

    private static void AddField(TableLayoutPanel panel, int row, string labelText, Control field)
    {
        panel.Controls.Add(new Label { AutoSize = true, Anchor = AnchorStyles.Left, Text = labelText }, 0, row);
        // Anchoring left and right stretches the field across the second column.
        field.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        panel.Controls.Add(field, 1, row);
    }

    /// <summary>
    /// Font sizes run from 8 to 72 in steps of 0.5; clamping avoids the out-of-range exception, so
    /// 100 becomes 72 and 6 becomes 8.
    /// </summary>
    private static void ConfigureSizeControl(NumericUpDown control, double value, string accessibleName)
    {
        control.AccessibleName = accessibleName;
        control.DecimalPlaces = 1;
        control.Increment = 0.5m;
        control.Minimum = 8;
        control.Maximum = 72;
        control.Value = Math.Clamp((decimal)value, control.Minimum, control.Maximum);
    }

    /// <summary>
    /// Only the nine-character "#AARRGGBB" form is accepted, so "#FF336699" gives A 255, R 51, G
    /// 102, B 153, while the seven-character "#336699" returns the fallback.
    /// </summary>
    public static Color ParseColor(string value, Color fallback)
    {
        if (value.Length == 9 && value[0] == '#'
            && byte.TryParse(value.AsSpan(1, 2), NumberStyles.HexNumber, null, out var alpha)
            && byte.TryParse(value.AsSpan(3, 2), NumberStyles.HexNumber, null, out var red)
            && byte.TryParse(value.AsSpan(5, 2), NumberStyles.HexNumber, null, out var green)
            && byte.TryParse(value.AsSpan(7, 2), NumberStyles.HexNumber, null, out var blue))
        {
            return Color.FromArgb(alpha, red, green, blue);
        }
        return fallback;
    }

    /// <summary>
    /// This is the inverse of ParseColor and always yields nine uppercase characters, for example
    /// Color.Navy gives "#FF000080".
    /// </summary>
    public static string ToHex(Color color) => $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// The properties are copied one by one, so any property added to AppearanceSettings but not
    /// listed here reaches the copy only as its default.
    /// </summary>
    private static AppearanceSettings Copy(AppearanceSettings settings)
    {
        return new AppearanceSettings
        {
            UseSystemColors = settings.UseSystemColors,
            EnableAnsi = settings.EnableAnsi,
            FontFamily = settings.FontFamily,
            OutputFontSize = settings.OutputFontSize,
            InputFontSize = settings.InputFontSize,
            ForegroundColor = settings.ForegroundColor,
            BackgroundColor = settings.BackgroundColor,
            InputPaneHeight = settings.InputPaneHeight
        };
    }
}
