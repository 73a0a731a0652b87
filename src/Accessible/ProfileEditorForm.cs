/*
 * Edits a connection profile in a modal form and hands the result back through Profile and
 * Password. The constructor fills the controls from the object returned by profile.Copy() and
 * reads the saved password from the credential store by profile Id. Save_Click checks the input,
 * writes the trimmed values onto that same object, and only then sets DialogResult.OK and closes.
 * Until then the passed-in profile is not written to. The password never goes onto Profile, so the
 * caller has to read it from Password after an OK result.
 */
using Frontier.Client.Models;
using Frontier.Client.Services;

namespace Frontier.Accessible;

public sealed class ProfileEditorForm : Form
{
    private readonly TextBox _name = new();
    private readonly TextBox _gameName = new();
    private readonly TextBox _host = new();
    private readonly ComboBox _soundPack = new();
    private readonly NumericUpDown _standardPort = new();
    private readonly NumericUpDown _tlsPort = new();
    private readonly CheckBox _useTls = new();
    private readonly TextBox _username = new();
    private readonly TextBox _characterName = new();
    private readonly TextBox _password = new();
    private readonly CheckBox _autoLogin = new();
    private readonly CheckBox _autoReconnect = new();

    public ProfileEditorForm(ConnectionProfile profile, WindowsCredentialStore credentialStore)
    {
        // Every later read and write goes through this returned object, never through the
        // argument, so Cancel leaves the caller's profile as it was.
        Profile = profile.Copy();
        Text = "Connection profile";
        Width = 540; Height = 570;
        MinimumSize = new Size(480, 510);
        StartPosition = FormStartPosition.CenterParent;

        _name.Text = Profile.Name;
        // A blank game name falls back to the profile name, so an older profile without one opens
        // with a value that passes the required-field check.
        _gameName.Text = string.IsNullOrWhiteSpace(Profile.GameName) ? Profile.Name : Profile.GameName;
        _host.Text = Profile.Host;
        // DropDown rather than DropDownList lets the user type a pack name that is not in the
        // list, for a personal pack.
        _soundPack.DropDownStyle = ComboBoxStyle.DropDown;
        var discovery = GamePackCatalog.Discover(Path.Combine(AppContext.BaseDirectory, "Sounds"));
        // Only discovered packs with a non-null Connection are offered.
        foreach (var connectedPack in discovery.Packs.Where(p => p.Connection is not null))
            _soundPack.Items.Add(connectedPack.Id);
        _soundPack.Text = Profile.SoundPackId;
        // NumericUpDown throws if Value is outside Minimum..Maximum, so a stored port is clamped
        // first: 70000 shows as 65535 and -1 as 0.
        _standardPort.Minimum = 0; _standardPort.Maximum = 65535; _standardPort.Value = Math.Clamp(Profile.StandardPort, _standardPort.Minimum, _standardPort.Maximum);
        _tlsPort.Minimum = 0; _tlsPort.Maximum = 65535; _tlsPort.Value = Math.Clamp(Profile.TlsPort, _tlsPort.Minimum, _tlsPort.Maximum);
        _useTls.Text = "Use encrypted &TLS connection";
        _useTls.Checked = Profile.UseTls;
        // A missing credential (a null from Read) becomes an empty field. The character name falls
        // back to the username, as the game name does above.
        _username.Text = Profile.Username; _characterName.Text = string.IsNullOrWhiteSpace(Profile.CharacterName) ? Profile.Username : Profile.CharacterName; _password.Text = credentialStore.Read(Profile.Id)?.Password ?? string.Empty;
        _password.UseSystemPasswordChar = true;
        _autoLogin.Text = "Sign in &automatically";
        _autoLogin.Checked = Profile.AutoLogin;
        _autoReconnect.Text = "Automatically &reconnect after an unexpected disconnect";
        _autoReconnect.Checked = Profile.AutoReconnect;
        ConfigureAccessibleField(_name, "Profile name");
        ConfigureAccessibleField(_gameName, "Game name");
        ConfigureAccessibleField(_host, "Host name");
        ConfigureAccessibleField(_soundPack, "Sound pack name"); _soundPack.AccessibleDescription = "Choose an installed game pack, or enter a name for a personal pack.";
        ConfigureAccessibleField(_standardPort, "Standard port");
        ConfigureAccessibleField(_tlsPort, "TLS port");
        ConfigureAccessibleField(_username, "Login username");
        ConfigureAccessibleField(_characterName, "Character name");
        ConfigureAccessibleField(_password, "Password");

        // Rows 0–11 hold the fields and check boxes, and row 12 holds the buttons. Column 0 sizes
        // to its widest label, and column 1 takes the rest.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 13, Padding = new Padding(12) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddField(layout, 0, "Profile &name", _name);
        AddField(layout, 1, "&Game name", _gameName);
        AddField(layout, 2, "&Host name", _host);
        AddField(layout, 3, "Sound &pack", _soundPack);
        AddField(layout, 4, "&Standard port", _standardPort);
        AddField(layout, 5, "&TLS port", _tlsPort);
        layout.Controls.Add(_useTls, 1, 6);
        AddField(layout, 7, "Login &username", _username);
        AddField(layout, 8, "&Character name", _characterName);
        AddField(layout, 9, "&Password", _password);
        layout.Controls.Add(_autoLogin, 1, 10);
        layout.Controls.Add(_autoReconnect, 1, 11);
        // RightToLeft puts the first control added on the right, so Cancel sits rightmost with
        // Save to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        // Save has no DialogResult, so pressing it or Enter (AcceptButton) runs Save_Click, and
        // the dialog stays open when a check fails.
        var save = new Button { Text = "Save", AutoSize = true };
        save.Click += Save_Click;
        buttons.Controls.Add(cancel); buttons.Controls.Add(save);
        layout.Controls.Add(buttons, 0, 12); layout.SetColumnSpan(buttons, 2);
        AcceptButton = save; CancelButton = cancel;
        Controls.Add(layout);
        Shown += (_, _) => _name.Focus();
    }

    public ConnectionProfile Profile { get; private set; }
    public string Password => _password.Text;

    /// <summary>
    /// The checks run in order, and the first one that fails shows a warning and returns with the
    /// form still open. The profile is changed only after every check passes.
    /// </summary>
    private void Save_Click(object? sender, EventArgs e)
    {
        var name = _name.Text.Trim();
        var gameName = _gameName.Text.Trim();
        var host = _host.Text.Trim();
        var username = _username.Text.Trim();
        var characterName = _characterName.Text.Trim();
        // The pack name is lowercased before it is checked and stored, so "MyPack" is saved as
        // "mypack".
        var soundPackId = _soundPack.Text.Trim().ToLowerInvariant();
        if (name.Length == 0 || gameName.Length == 0 || host.Length == 0)
        {
            MessageBox.Show(this, "Profile name, game name, and host name are required.", "Profile incomplete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!SoundPackService.IsValidPackId(soundPackId))
        {
            MessageBox.Show(this, "The sound pack name may contain only letters, numbers, periods, hyphens, and underscores.", "Invalid sound pack name", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _soundPack.Focus();
            return;
        }
        if (username.Any(char.IsWhiteSpace) || username.Contains('\r') || username.Contains('\n'))
        {
            MessageBox.Show(this, "The login username cannot contain spaces or line breaks.", "Invalid username", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (characterName.Contains('\r') || characterName.Contains('\n'))
        {
            MessageBox.Show(this, "The character name cannot contain line breaks.", "Invalid character name", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The password is checked untrimmed and is kept exactly as typed.
        if (_password.Text.Contains('\r') || _password.Text.Contains('\n'))
        {
            MessageBox.Show(this, "The password cannot contain line breaks.", "Invalid password", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Only the port that will be used must be non-zero. With TLS on, a standard port of 0
        // passes, but a TLS port of 0 is rejected.
        if (!_useTls.Checked && _standardPort.Value == 0)
        {
            MessageBox.Show(this, "Enter the game server's port.", "Port required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (_useTls.Checked && _tlsPort.Value == 0)
        {
            MessageBox.Show(this, "Enter a TLS port or turn off TLS.", "TLS port required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Automatic sign-in needs both a non-empty trimmed username and a non-empty password.
        if (_autoLogin.Checked && (username.Length == 0 || _password.Text.Length == 0))
        {
            MessageBox.Show(this, "A username and password are required for automatic sign-in.", "Sign-in incomplete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Profile.Name = name; Profile.GameName = gameName; Profile.Host = host; Profile.SoundPackId = soundPackId;
        Profile.StandardPort = (int)_standardPort.Value; Profile.TlsPort = (int)_tlsPort.Value; Profile.UseTls = _useTls.Checked;
        Profile.Username = username; Profile.CharacterName = characterName;
        // Saving always sets the authentication method to StandardMoo, whatever value the profile
        // had before.
        Profile.AuthenticationMethod = AuthenticationMethod.StandardMoo;
        Profile.AutoLogin = _autoLogin.Checked; Profile.AutoReconnect = _autoReconnect.Checked; DialogResult = DialogResult.OK; Close();
    }

    /// <summary>
    /// The label goes in column 0 and the field in column 1. Anchoring the field left and right
    /// makes it stretch across the percent-sized column.
    /// </summary>
    private static void AddField(TableLayoutPanel panel, int row, string labelText, Control field)
    {
        var label = new Label { Text = labelText, AutoSize = true, Anchor = AnchorStyles.Left };
        field.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        panel.Controls.Add(label, 0, row);
        panel.Controls.Add(field, 1, row);
    }

    /// <summary>
    /// The accessible name is what assistive technology announces for the field, separate from the
    /// visible label text.
    /// </summary>
    private static void ConfigureAccessibleField(Control field, string name)
    {
        field.AccessibleName = name;
    }
}
