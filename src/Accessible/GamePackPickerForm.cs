/*
 * Shows a small dialog with a drop-down of the given installed game packs, followed by a final
 * "Custom connection" entry. CreateProfile turns the current selection into a connection profile
 * and is meant to be read after the dialog closes.
 */
using System.Windows.Forms;
using Frontier.Client.Models;

namespace Frontier.Accessible;

public sealed class GamePackPickerForm : Form
{
	private readonly ComboBox _packs = new()
	{
		DropDownStyle = ComboBoxStyle.DropDownList,
		AccessibleName = "Installed game pack",
		Dock = DockStyle.Fill
	};

	public GamePackPickerForm(IEnumerable<InstalledGamePack> packs)
	{
		Text = "Choose a game";
		StartPosition = FormStartPosition.CenterParent;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;

		foreach (var pack in packs)
			_packs.Items.Add(pack);
		// This entry is a plain string rather than an InstalledGamePack, so choosing it makes
		// CreateProfile return a default ConnectionProfile.
		_packs.Items.Add("Custom connection");
		// Index 0 always exists because the custom entry was just added, even when packs is empty.
		_packs.SelectedIndex = 0;

		var continueButton = new Button { Text = "Continue", AutoSize = true, DialogResult = DialogResult.OK };
		var cancelButton = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
		var panel = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(12), MinimumSize = new Size(380, 0) };
		panel.Controls.Add(new Label { Text = "&Game", AutoSize = true }, 0, 0);
		panel.Controls.Add(_packs, 1, 0);
		panel.Controls.Add(continueButton, 0, 1);
		panel.Controls.Add(cancelButton, 1, 1);
		Controls.Add(panel);
		AcceptButton = continueButton;
		CancelButton = cancelButton;
		Shown += (_, _) => _packs.Focus();
	}

	public ConnectionProfile CreateProfile()
	{
		// Only a pack selection builds a profile from that pack's connection and Id.
		return _packs.SelectedItem is InstalledGamePack pack
			? pack.Connection.CreateProfile(pack.Id)
			: new ConnectionProfile();
	}
}
