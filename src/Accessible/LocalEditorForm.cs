/*
 * Shows a resizable dialog that lets the user edit the content of a SimpleEditRequest in a
 * multiline text box. After an OK result, EditedContent holds the whole edited text as one string,
 * and Request holds the original request.
 */
using Frontier.Client.Services;
using System.Windows.Forms;

namespace Frontier.Accessible;

public sealed class LocalEditorForm : Form
{
	private readonly TextBox _editor = new();

	public LocalEditorForm(SimpleEditRequest request, Font editorFont, Color foreground, Color background)
	{
		Request = request;
		Text = string.IsNullOrWhiteSpace(request.Name) ? "Frontier local editor" : request.Name;
		Width = 850;
		Height = 650;
		MinimumSize = new Size(520, 360);
		StartPosition = FormStartPosition.CenterParent;

		var typeLabel = new Label
		{
			AutoSize = true,
			Dock = DockStyle.Fill,
			Text = $"Content type: {request.Type}"
		};
		typeLabel.AccessibleName = $"Content type {request.Type}";

		_editor.AcceptsReturn = true;
		// Only for "moo-code", compared ignoring case, does Tab insert a tab character instead of
		// moving focus.
		_editor.AcceptsTab = request.Type.Equals("moo-code", StringComparison.OrdinalIgnoreCase);
		_editor.AccessibleName = "Local editor content";
		_editor.BackColor = background;
		_editor.Dock = DockStyle.Fill;
		_editor.Font = editorFont;
		_editor.ForeColor = foreground;
		// Setting 0 lifts the TextBox default limit of 32767 characters, so long content is not
		// cut off.
		_editor.MaxLength = 0;
		_editor.Multiline = true;
		_editor.ScrollBars = ScrollBars.Both;
		// The lines are joined with the platform newline. EditedContent returns this single string
		// with those separators, not a list of lines.
		_editor.Text = string.Join(Environment.NewLine, request.Content);
		// Wrapping is off for "moo-code" so that long code lines stay on one visual line; other
		// types wrap.
		_editor.WordWrap = !request.Type.Equals("moo-code", StringComparison.OrdinalIgnoreCase);

		var buttons = new FlowLayoutPanel
		{
			AutoSize = true,
			Dock = DockStyle.Fill,
			FlowDirection = FlowDirection.RightToLeft
		};
		var cancel = new Button { AutoSize = true, DialogResult = DialogResult.Cancel, Text = "Cancel" };
		var save = new Button { AutoSize = true, Text = "&Send to Frontier" };
		// Save has no DialogResult of its own, so the handler sets OK on the form before closing.
		save.Click += (_, _) =>
		{
			DialogResult = DialogResult.OK;
			Close();
		};
		buttons.Controls.Add(cancel);
		buttons.Controls.Add(save);

		var content = new TableLayoutPanel
		{
			ColumnCount = 1,
			Dock = DockStyle.Fill,
			RowCount = 3,
			Padding = new Padding(8)
		};
		content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		content.Controls.Add(typeLabel, 0, 0);
		content.Controls.Add(_editor, 0, 1);
		content.Controls.Add(buttons, 0, 2);
		Controls.Add(content);
		// The editor accepts Return, so Enter inside it inserts a newline instead of pressing
		// Send.
		AcceptButton = save;
		CancelButton = cancel;
		Shown += (_, _) =>
		{
			// The caret goes to the start with nothing selected before the editor takes focus.
			_editor.SelectionStart = 0;
			_editor.SelectionLength = 0;
			_editor.Focus();
		};
	}

	public SimpleEditRequest Request { get; }
	public string EditedContent => _editor.Text;
}
