using Frontier.Client.Models;

namespace Frontier.Accessible;

/// <summary>
/// Lets the user pick a session profile and reports the chosen action through DialogResult plus
/// flags. Retry means New or Edit, told apart by AddNewRequested and EditRequested. Abort means
/// Remove, Yes means Create account, OK means Open and Cancel means Cancel. With an empty list,
/// only New session and Cancel are enabled, and a message row is added above the picker.
/// </summary>
public sealed class SessionPickerForm : Form
{
    private readonly ComboBox _profiles = new();

    public SessionPickerForm(IReadOnlyList<ConnectionProfile> profiles, string title = "Open game session")
    {
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MinimizeBox = false;
        MaximizeBox = false;
        _profiles.DropDownStyle = ComboBoxStyle.DropDownList;
        _profiles.AccessibleName = "Character and game session";
        // ToList binds the combo to its own list, separate from the caller's collection.
        _profiles.DataSource = profiles.ToList();
        // Each item shows SessionDisplayName, while SelectedItem is still the whole
        // ConnectionProfile.
        _profiles.DisplayMember = nameof(ConnectionProfile.SessionDisplayName);

        var profileLabel = new Label { Text = "&Character and game", AutoSize = true };
        var open = new Button { Text = "&Open session", AutoSize = true, DialogResult = DialogResult.OK };
        open.Enabled = profiles.Count > 0;
        var add = new Button { Text = "&New session", AutoSize = true };
        add.Click += (_, _) => { AddNewRequested = true; DialogResult = DialogResult.Retry; Close(); };
        var edit = new Button { Text = "&Edit session", AutoSize = true, Enabled = profiles.Count > 0 };
        edit.Click += (_, _) => { EditRequested = true; DialogResult = DialogResult.Retry; Close(); };
        var remove = new Button { Text = "&Remove session", AutoSize = true, Enabled = profiles.Count > 0 };
        remove.Click += (_, _) => { RemoveRequested = true; DialogResult = DialogResult.Abort; Close(); };
        var createAccount = new Button { Text = "Create &account", AutoSize = true, Enabled = profiles.Count > 0 };
        createAccount.Click += (_, _) => { CreateAccountRequested = true; DialogResult = DialogResult.Yes; Close(); };
        var cancel = new Button { Text = "&Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };

        var choices = new FlowLayoutPanel { AutoSize = true };
        choices.Controls.AddRange([open, add, edit, remove, createAccount, cancel]);
        var grid = new TableLayoutPanel
        {
            AutoSize = true,
            Padding = new Padding(12),
            ColumnCount = 2,
            RowCount = profiles.Count == 0 ? 3 : 2
        };
        var row = 0;
        if (profiles.Count == 0)
        {
            var message = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(560, 0),
                Text = "No sessions yet. Install a game pack and restart, or choose New session for a custom connection."
            };
            grid.Controls.Add(message, 0, row);
            grid.SetColumnSpan(message, 2);
            row++;
        }
        grid.Controls.Add(profileLabel, 0, row);
        grid.Controls.Add(_profiles, 1, row);
        grid.Controls.Add(choices, 1, row + 1);
        Controls.Add(grid);
        AcceptButton = open;
        CancelButton = cancel;
        Shown += (_, _) => _profiles.Focus();
    }

    /// <summary>
    /// Null when no item is selected, for example when the list is empty.
    /// </summary>
    public ConnectionProfile? SelectedProfile => _profiles.SelectedItem as ConnectionProfile;
    public bool AddNewRequested { get; private set; }
    public bool EditRequested { get; private set; }
    public bool RemoveRequested { get; private set; }
    public bool CreateAccountRequested { get; private set; }
}
