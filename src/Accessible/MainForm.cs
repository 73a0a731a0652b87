/*
 * Runs the client window: a rich-edit output pane, a multiline command box, a status label and a
 * menu, and joins them to the telnet connection and the stored settings. Connection events arrive
 * off the UI thread and are queued onto it. There, received text is ANSI-decoded into styled runs,
 * shown, logged, passed to the character selector and scanned line by line for sound triggers.
 * Opening a session drops any current connection, loads that profile's sound manifests and
 * aliases, then connects and may sign in. Typed lines are checked for the client's slash commands,
 * then alias-expanded and sent, and every settings edit writes back to the one shared
 * configuration object and saves it.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Frontier.Client.Models;
using Frontier.Client.Services;

namespace Frontier.Accessible;

/// <summary>
/// The main window: game output, command line and status line, and the one place that joins the
/// sessions, the connection and the client's services.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Past this many characters the oldest runs are dropped until a quarter of it is free.
    /// </summary>
    private const int MaximumOutputCharacters = 100_000;

    private readonly ConfigurationStore _store;
    private readonly ClientConfiguration _configuration;
    private readonly Guid? _requestedProfile;
    private readonly GameLogService _gameLog;
    private readonly IReadOnlyList<string> _warnings;
    private readonly WindowsCredentialStore _credentials;
    private readonly AliasStore _aliases;
    private readonly SoundEffectPlayer _player;
    /// <summary>
    /// Owned by the form for its whole life and disposed when it closes; sessions reuse it by
    /// disconnecting and connecting again.
    /// </summary>
    private readonly TelnetConnection _connection = new();
    private readonly TkAccountCharacterSelector _characterSelector = new();
    private readonly AnsiDecoder _ansi = new();
    /// <summary>
    /// Every run now shown, oldest first; AddRun trims it and RedrawOutput replays it after
    /// trimming or an appearance change.
    /// </summary>
    private readonly List<OutputRun> _runs = [];
    /// <summary>
    /// Holds received text after its last newline until the rest of that line arrives, so triggers
    /// only ever see whole lines.
    /// </summary>
    private readonly StringBuilder _soundLine = new();
    private readonly NativeRichEditOutput _output = new();
    private readonly TextBox _input = new();
    private readonly Label _status = new();
    private ConnectionProfile? _profile;
    /// <summary>
    /// Whether the open session should try automatic sign-in; false when it was opened from the
    /// picker's Yes result.
    /// </summary>
    private bool _signIn;
    /// <summary>
    /// Set only once a connection reaches Connected, so a Disconnected that follows a failed
    /// attempt is not treated as a drop.
    /// </summary>
    private bool _wasConnected;
    /// <summary>
    /// True while a disconnect was asked for, by the menu, by opening another session or by
    /// closing, so the Disconnected that follows starts no auto-reconnect; ConnectAsync clears it.
    /// </summary>
    private bool _disconnectRequested;
    /// <summary>
    /// Sum of the Text lengths in _runs, counted before newlines are widened to CRLF for the
    /// control.
    /// </summary>
    private int _outputCharacters;
    /// <summary>
    /// Triggers from the session's sound pack and from the current character; an empty manifest is
    /// used when none applies or reading fails.
    /// </summary>
    private SoundPackManifest _sessionManifest = new();
    private SoundPackManifest _characterManifest = new();
    private List<AliasDefinition> _gameAliases = [];
    private List<AliasDefinition> _characterAliases = [];

    /// <summary>
    /// Only wires up controls, menu and events; the first session starts from the Shown event,
    /// after the window is on screen.
    /// </summary>
    public MainForm(
        ConfigurationStore store,
        ClientConfiguration configuration,
        Guid? requestedProfile,
        GameLogService? gameLog,
        IReadOnlyList<string> warnings)
    {
        _store = store;
        _configuration = configuration;
        _requestedProfile = requestedProfile;
        _gameLog = gameLog ?? new GameLogService();
        _warnings = warnings;
        // The credential and alias stores keep their files in subfolders of the configuration
        // root.
        _credentials = new WindowsCredentialStore(Path.Combine(store.Root, "Credentials"));
        _aliases = new AliasStore(Path.Combine(store.Root, "Aliases"));
        _player = new SoundEffectPlayer(configuration);

        Text = "Frontier";
        Width = 900;
        Height = 650;
        _output.AccessibleName = "Game output";
        _output.Dock = DockStyle.Fill;
        // Tab in the output returns to the command box; Input_KeyDown moves the other way.
        _output.TabRequested += (_, _) => _input.Focus();
        _input.AccessibleName = "Command";
        _input.Dock = DockStyle.Bottom;
        _input.Multiline = true;
        // With AcceptsTab the Tab key reaches Input_KeyDown instead of moving focus by tab order.
        _input.AcceptsTab = true;
        _input.KeyDown += Input_KeyDown;
        _status.AccessibleName = "Status";
        _status.AutoSize = false;
        _status.Dock = DockStyle.Bottom;
        _status.Height = 24;

        var menu = new MenuStrip();
        var session = new ToolStripMenuItem("&Session");
        session.DropDownItems.Add("&Open session...", null, async (_, _) => await ShowSessionPickerAsync());
        session.DropDownItems.Add("&Disconnect", null, async (_, _) => await DisconnectAsync());
        session.DropDownItems.Add("E&xit", null, (_, _) => Close());
        var settings = new ToolStripMenuItem("S&ettings");
        settings.DropDownItems.Add("&Appearance...", null, async (_, _) => await EditAppearanceAsync());
        settings.DropDownItems.Add("A&udio...", null, async (_, _) => await EditAudioAsync());
        settings.DropDownItems.Add("&Game-wide sound triggers...", null, (_, _) => EditTriggers(SoundEditorScope.GameWide));
        settings.DropDownItems.Add("&Character sound triggers...", null, (_, _) => EditTriggers(SoundEditorScope.Character));
        menu.Items.AddRange([session, settings]);
        MainMenuStrip = menu;
        // The fill control comes first, so it takes what the docked bars leave.
        Controls.AddRange([_output, _input, _status, menu]);

        // The connection raises these off the UI thread; OnUiThread queues each handler onto it.
        _connection.TextReceived += (_, text) => OnUiThread(() => ShowReceived(text));
        _connection.StateChanged += (_, state) => OnUiThread(() => ConnectionStateChanged(state));
        _connection.GmcpReceived += (_, message) => OnUiThread(() => GmcpReceived(message));
        // Posted, so the receive loop goes on while the editor is open.
        _connection.SimpleEditRequested += (_, request) => BeginInvoke(new Action(async () => await EditAsync(request)));
        // Sets fonts, colours and input height from the saved appearance before the window is
        // first shown.
        ApplyAppearance();
        Shown += async (_, _) => await StartAsync();
    }

    /// <summary>
    /// Personal sounds live under the configuration root and installed ones beside the program;
    /// sound lookups search both.
    /// </summary>
    private string PersonalSounds => Path.Combine(_store.Root, "Sounds");

    private static string InstalledSounds => Path.Combine(AppContext.BaseDirectory, "Sounds");

    private AppearanceSettings Appearance => _configuration.Appearance;

    private async Task StartAsync()
    {
        // Warnings passed in at start-up are shown once, together, before any session opens.
        if (_warnings.Count > 0)
        {
            MessageBox.Show(this, string.Join(Environment.NewLine, _warnings), "Game packs", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // A null or unknown requested id matches no profile, so the picker opens instead.
        if (_configuration.Profiles.FirstOrDefault(p => p.Id == _requestedProfile) is { } requested)
        {
            await OpenSessionAsync(requested, signIn: true);
        }
        else
        {
            await ShowSessionPickerAsync();
        }
    }

    /// <summary>
    /// Runs the action at once on the UI thread, otherwise posts it without waiting; once the form
    /// is disposed the action is dropped.
    /// </summary>
    private void OnUiThread(Action action)
    {
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    /// <summary>
    /// Each message replaces the last one on the status line.
    /// </summary>
    private void Announce(string message) => _status.Text = message;

    private Task SaveConfigurationAsync() => _store.SaveAsync(_configuration);

    private async Task ShowSessionPickerAsync()
    {
        // The picker comes back after a session is added, edited or removed.
        while (true)
        {
            DialogResult result;
            ConnectionProfile? selected;
            bool adding;
            // The picker is disposed before any follow-up dialog runs, and a fresh one is built on
            // each pass.
            using (var picker = new SessionPickerForm(_configuration.Profiles))
            {
                result = picker.ShowDialog(this);
                selected = picker.SelectedProfile;
                adding = picker.AddNewRequested;
            }
            // Retry with AddNewRequested means add, Retry with a selection means edit, Abort with
            // a selection means remove; each loops back so the picker reopens on the updated list.
            if (result == DialogResult.Retry && adding)
            {
                await AddProfileAsync();
            }
            else if (result == DialogResult.Retry && selected is not null)
            {
                await EditProfileAsync(selected);
            }
            else if (result == DialogResult.Abort && selected is not null)
            {
                await RemoveProfileAsync(selected);
            }
            else
            {
                // OK opens with sign-in and Yes opens without; any other result, such as Cancel,
                // leaves the picker without opening a session.
                if (result is DialogResult.OK or DialogResult.Yes && selected is not null)
                {
                    // Create account opens the session without signing in.
                    await OpenSessionAsync(selected, signIn: result == DialogResult.OK);
                }
                return;
            }
        }
    }

    private async Task AddProfileAsync()
    {
        // Only packs that carry connection details and are not add-ons to another pack can seed a
        // new profile.
        var packs = GamePackCatalog.Discover(InstalledSounds).Packs.Where(p => p.Connection is not null && p.AddonFor is null);
        ConnectionProfile profile;
        using (var packPicker = new GamePackPickerForm(packs))
        {
            if (packPicker.ShowDialog(this) != DialogResult.OK) return;
            profile = packPicker.CreateProfile();
        }
        // Cancelling either the pack picker or the profile editor adds nothing.
        if (EditProfile(profile) is { } added)
        {
            _configuration.Profiles.Add(added);
            await SaveConfigurationAsync();
        }
    }

    private async Task EditProfileAsync(ConnectionProfile profile)
    {
        if (EditProfile(profile) is { } edited)
        {
            // Replaced at the same index, found by Id, so the list order is kept.
            _configuration.Profiles[_configuration.Profiles.FindIndex(p => p.Id == edited.Id)] = edited;
            await SaveConfigurationAsync();
        }
    }

    /// <summary>
    /// Returns the edited copy after OK, with its password kept in the credential store.
    /// </summary>
    private ConnectionProfile? EditProfile(ConnectionProfile profile)
    {
        using var editor = new ProfileEditorForm(profile, _credentials);
        if (editor.ShowDialog(this) != DialogResult.OK) return null;
        // An empty password deletes any stored one rather than saving an empty entry.
        if (editor.Password.Length > 0) _credentials.Write(editor.Profile.Id, editor.Password);
        else _credentials.Delete(editor.Profile.Id);
        return editor.Profile;
    }

    private async Task RemoveProfileAsync(ConnectionProfile profile)
    {
        _configuration.Profiles.RemoveAll(p => p.Id == profile.Id);
        _credentials.Delete(profile.Id);
        // A removed profile cannot stay the selected one.
        if (_configuration.SelectedProfileId == profile.Id) _configuration.SelectedProfileId = null;
        await SaveConfigurationAsync();
    }

    private async Task OpenSessionAsync(ConnectionProfile profile, bool signIn)
    {
        // Set before disconnecting so the old connection's Disconnected does not reconnect the old
        // profile; ConnectAsync clears it again.
        _disconnectRequested = true;
        await _connection.DisconnectAsync();
        _profile = profile;
        _signIn = signIn;
        // The profile is remembered as selected and saved before connecting.
        _configuration.SelectedProfileId = profile.Id;
        await SaveConfigurationAsync();
        Text = profile.SessionDisplayName + " - Frontier";
        // An invalid pack id gives a null path, which loads as an empty manifest, so no pack files
        // are read.
        _sessionManifest = await LoadManifestAsync(SoundPackService.IsValidPackId(profile.SoundPackId)
            ? SoundPackService.SessionManifestPath(PersonalSounds, InstalledSounds, profile.SoundPackId)
            : null);
        _characterManifest = await LoadManifestAsync(CharacterManifestPath(profile));
        // Game-wide aliases are keyed by the sound pack id and need a valid one; character aliases
        // are keyed by the profile id.
        _gameAliases = await LoadAliasesAsync(SoundPackService.IsValidPackId(profile.SoundPackId) ? _aliases.GamePath(profile.SoundPackId) : null);
        _characterAliases = await LoadAliasesAsync(_aliases.CharacterPath(profile.Id));
        // Manifests and aliases are loaded before connecting, so they apply from the first output
        // onward.
        await ConnectAsync(profile);
    }

    /// <summary>
    /// Sits under Characters in the configuration root, in a folder named by the profile id in "D"
    /// form, the 36-character hyphenated GUID.
    /// </summary>
    private string CharacterManifestPath(ConnectionProfile profile)
        => Path.Combine(_store.Root, "Characters", profile.Id.ToString("D"), "sounds.json");

    private async Task<SoundPackManifest> LoadManifestAsync(string? path)
    {
        try
        {
            // These read failures are reported and give an empty manifest, so the session still
            // opens; other exceptions propagate.
            return path is null ? new SoundPackManifest() : await SoundPackService.LoadAsync(path);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Announce($"The sound triggers in {path} could not be read: {ex.Message}");
            return new SoundPackManifest();
        }
    }

    private async Task<List<AliasDefinition>> LoadAliasesAsync(string? path)
    {
        try
        {
            // As with manifests, a null path or one of these read failures gives an empty alias
            // list.
            return path is null ? [] : await AliasStore.LoadAsync(path);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Announce($"The aliases in {path} could not be read: {ex.Message}");
            return [];
        }
    }

    private async Task ConnectAsync(ConnectionProfile profile)
    {
        _disconnectRequested = false;
        Announce($"Connecting to {profile.Host} port {profile.ActivePort}.");
        try
        {
            await _connection.ConnectAsync(profile);
        }
        catch (Exception ex) when (ex is SocketException or IOException or AuthenticationException or ArgumentException)
        {
            Announce($"Could not connect to {profile.Host}: {ex.Message}");
            return;
        }
        _input.Focus();
        // Automatic sign-in needs both a session opened for signing in and AutoLogin on the
        // profile.
        if (!_signIn || !profile.AutoLogin) return;
        var password = _credentials.Read(profile.Id)?.Password;
        if (password is null)
        {
            Announce("No password is stored for this session. Sign in manually.");
            return;
        }
        try
        {
            // A null command sends nothing; an InvalidOperationException from BuildCommand is
            // shown as its message.
            if (LoginAutomation.BuildCommand(profile, password) is { } command)
            {
                // The selector is started before the login line goes out, so it is already
                // watching when the server's replies come back.
                _characterSelector.Begin(profile.CharacterName);
                await _connection.SendLineAsync(command);
            }
        }
        catch (InvalidOperationException ex)
        {
            Announce(ex.Message);
        }
    }

    private async Task DisconnectAsync()
    {
        // Marked as requested so the resulting Disconnected starts no auto-reconnect.
        _disconnectRequested = true;
        await _connection.DisconnectAsync();
    }

    private void ConnectionStateChanged(ConnectionState state)
    {
        // State changes with no open profile are ignored.
        if (_profile is not { } profile) return;
        if (state == ConnectionState.Connected)
        {
            _wasConnected = true;
            // The game log runs from Connected to Disconnected, named by the profile's game and
            // character.
            _gameLog.Start(profile.GameName, profile.CharacterName);
            Announce($"Connected to {profile.SessionDisplayName}.");
        }
        else if (state == ConnectionState.Disconnected && _wasConnected)
        {
            _wasConnected = false;
            _characterSelector.Reset();
            _gameLog.Stop();
            Announce("Disconnected.");
            if (!_disconnectRequested && profile.AutoReconnect)
            {
                // Not awaited; ReconnectAsync checks everything again after its delay.
                _ = ReconnectAsync(profile);
            }
        }
    }

    private async Task ReconnectAsync(ConnectionProfile profile)
    {
        await Task.Delay(1000);
        // After the 1000 ms wait it gives up if the form closed, a disconnect was requested,
        // another profile was opened (compared by reference) or a connection is already up or in
        // progress.
        if (IsDisposed || _disconnectRequested || _profile != profile || _connection.State != ConnectionState.Disconnected) return;
        Announce("Reconnecting.");
        await ConnectAsync(profile);
    }

    private void ShowReceived(string text)
    {
        var plain = new StringBuilder();
        foreach (var run in _ansi.Decode(text))
        {
            plain.Append(run.Text);
            // With ANSI off, colours and style are cleared so the run takes the appearance
            // colours.
            if (!Appearance.EnableAnsi) AddRun(run with { Foreground = null, Background = null, Style = FontStyle.Regular });
            else AddRun(run);
        }
        // The decoded text, so that an escape sequence split between two reads stays out of the log.
        var decoded = plain.ToString();
        _gameLog.Append(decoded);
        // A selection may carry a command, sent without waiting, and always carries a message for
        // the status line.
        if (_characterSelector.Process(decoded) is { } selection)
        {
            if (selection.Command is { } command) _ = SendAsync(command);
            Announce(selection.Message);
        }
        PlayTriggeredSounds(decoded);
    }

    private void AddRun(OutputRun run)
    {
        // Decode yields empty runs next to escapes and at the end of a read; they add nothing.
        if (run.Text.Length == 0) return;
        _runs.Add(run);
        _outputCharacters += run.Text.Length;
        // Taken before the append, which moves the caret to the end, so a reader keeps their place.
        var view = _output.CaptureViewState();
        AppendRun(run);
        // Within the limit only the saved view is restored.
        if (_outputCharacters <= MaximumOutputCharacters)
        {
            _output.RestoreViewState(view);
            return;
        }

        // Drops whole runs from the front until at most 75,000 characters (three quarters of
        // 100,000) remain; for example, 100,040 characters with a 30,000-character first run
        // removes just that run, leaving 70,040.
        var removedCharacters = 0;
        while (_outputCharacters - removedCharacters > MaximumOutputCharacters * 3 / 4)
        {
            removedCharacters += _runs[0].Text.Length;
            _runs.RemoveAt(0);
        }
        // Counted before RedrawOutput, while the control still shows the text being removed.
        var removedLines = _output.LinesBeforeCharacter(removedCharacters);
        _outputCharacters -= removedCharacters;
        RedrawOutput();
        // The saved view is shifted back by the removed characters and lines, so the reader stays
        // on the same text.
        _output.RestoreViewState(view.AfterRemovingPrefix(removedCharacters, removedLines));
    }

    private void AppendRun(OutputRun run)
    {
        // Newlines become CRLF for the control; null colours resolve to the appearance at draw
        // time, which is how RedrawOutput applies new colours.
        _output.AppendStyledText(run.Text.Replace("\n", "\r\n"), run.Foreground ?? TextColor(), run.Background ?? BackgroundColor(), run.Style);
    }

    private void RedrawOutput()
    {
        _output.ClearText();
        foreach (var run in _runs) AppendRun(run);
    }

    private void PlayTriggeredSounds(string text)
    {
        // For example, "abc\nde" with an empty buffer splits into "abc" and "de": "abc" is scanned
        // and "de" waits. Split always gives at least one element, so lines[^1] exists.
        _soundLine.Append(text);
        var lines = _soundLine.ToString().Split('\n');
        _soundLine.Clear().Append(lines[^1]);
        foreach (var line in lines.Take(lines.Length - 1))
        {
            var clean = line.TrimEnd('\r');
            // Character triggers are checked before session triggers, and every event from both
            // plays.
            foreach (var soundEvent in FrontierTextSoundDetector.EventsFor(clean, _characterManifest.TextTriggers)
                .Concat(FrontierTextSoundDetector.EventsFor(clean, _sessionManifest.TextTriggers)))
            {
                PlayEvent(soundEvent);
            }
        }
    }

    private void PlayEvent(string soundEvent)
    {
        // Nothing plays without an open profile whose pack id is valid; events are resolved
        // through the session manifest only.
        if (_profile is not { } profile || !SoundPackService.IsValidPackId(profile.SoundPackId)) return;
        _player.PlayEvent(_sessionManifest, soundEvent,
            file => SoundPackService.FindSoundFile(PersonalSounds, InstalledSounds, profile.SoundPackId, file));
    }

    private void GmcpReceived(GmcpMessage message)
    {
        // Only the Frontier.Sound.Play package is handled, compared ignoring case.
        if (!message.Package.Equals("Frontier.Sound.Play", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            using var payload = JsonDocument.Parse(message.Payload);
            // The payload must be a JSON object with a string "event" property; anything else, and
            // malformed JSON, is ignored without a message.
            if (payload.RootElement.ValueKind == JsonValueKind.Object &&
                payload.RootElement.TryGetProperty("event", out var name) && name.ValueKind == JsonValueKind.String)
            {
                PlayEvent(name.GetString()!);
            }
        }
        catch (JsonException)
        {
        }
    }

    private async Task EditAsync(SimpleEditRequest request)
    {
        string content;
        // The editor uses the output font and colours; the font made here is disposed with the
        // editor.
        using (var font = OutputFont())
        using (var editor = new LocalEditorForm(request, font, TextColor(), BackgroundColor()))
        {
            // Cancelling sends nothing back to the server.
            if (editor.ShowDialog(this) != DialogResult.OK) return;
            content = editor.EditedContent;
        }
        try
        {
            await _connection.SendSimpleEditAsync(request, content);
            Announce($"Sent {request.Name}.");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            Announce($"{request.Name} could not be sent: {ex.Message}");
        }
    }

    private async Task SendAsync(string line)
    {
        // These send failures all report "Not connected."; other exceptions propagate to the
        // caller.
        try
        {
            await _connection.SendLineAsync(line);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ObjectDisposedException)
        {
            Announce("Not connected.");
        }
    }

    private async void Input_KeyDown(object? sender, KeyEventArgs e)
    {
        // Tab moves focus to the output's native window; SuppressKeyPress keeps the tab out of the
        // command text.
        if (e.KeyCode == Keys.Tab)
        {
            e.SuppressKeyPress = true;
            _output.FocusNative();
            return;
        }
        // Only a bare Enter sends; with a modifier the key is left to the multiline box.
        if (e.KeyCode != Keys.Enter || e.Modifiers != Keys.None) return;
        e.SuppressKeyPress = true;
        var line = _input.Text;
        // Cleared before any await, so the box is empty for the next command at once.
        _input.Clear();
        // A "/" line that is not one of the client's commands falls through to alias expansion and
        // is sent.
        if (line.StartsWith("/", StringComparison.Ordinal) && await RunClientCommandAsync(line)) return;
        // If expansion reports an error, it is shown and nothing is sent.
        var expansion = AliasService.Expand(line, _gameAliases, _characterAliases);
        if (expansion.Error is not null)
        {
            Announce(expansion.Error);
            return;
        }
        await SendAsync(expansion.Text);
    }

    /// <summary>
    /// The client's own commands: "/alias NAME COMMAND", "/gamealias NAME COMMAND", "/unalias
    /// NAME" and a bare "/alias" that lists them. Returns false for any other "/" line, which is
    /// sent as typed.
    /// </summary>
    private async Task<bool> RunClientCommandAsync(string line)
    {
        // Splits into at most three parts: command, name, and the rest as one part; "/alias k kill
        // rat" gives "/alias", "k" and "kill rat".
        var parts = line.Trim().Split([' ', '\t'], 3, StringSplitOptions.RemoveEmptyEntries);
        // Only the command word is lower-cased; names keep their case but are compared ignoring
        // it.
        var command = parts[0].ToLowerInvariant();
        if (command is not ("/alias" or "/gamealias" or "/unalias")) return false;
        // These commands need an open profile because alias files are keyed by its ids.
        if (_profile is not { } profile)
        {
            Announce("Open a session first.");
            return true;
        }
        if (command == "/alias" && parts.Length == 1)
        {
            // Character aliases are listed before game-wide ones.
            var all = _characterAliases.Concat(_gameAliases).Select(a => $"{a.Name}: {a.Command}").ToList();
            Announce(all.Count == 0 ? "No aliases." : "Aliases: " + string.Join("; ", all) + ".");
            return true;
        }
        if (command == "/unalias")
        {
            var name = parts.Length > 1 ? parts[1] : string.Empty;
            // A name found among character aliases is removed there; otherwise the game-wide list
            // is used.
            var inCharacter = _characterAliases.Any(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            var aliases = inCharacter ? _characterAliases : _gameAliases;
            if (aliases.RemoveAll(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) == 0)
            {
                Announce($"No alias named {name}.");
                return true;
            }
            // The save's gameWide flag is the inverse of inCharacter.
            if (await SaveAliasesAsync(profile, !inCharacter, aliases)) Announce($"Alias {name} removed.");
            return true;
        }
        var gameWide = command == "/gamealias";
        // A missing name or command becomes an empty string.
        var alias = new AliasDefinition { Name = parts.Length > 1 ? parts[1] : string.Empty, Command = parts.Length > 2 ? parts[2] : string.Empty };
        // A new list is built with any same-named alias, ignoring case, replaced by the new one at
        // the end; adding "K" over an existing "k" leaves one entry named "K".
        var list = (gameWide ? _gameAliases : _characterAliases)
            .Where(a => !a.Name.Equals(alias.Name, StringComparison.OrdinalIgnoreCase)).Append(alias).ToList();
        if (await SaveAliasesAsync(profile, gameWide, list))
        {
            // The in-memory list is replaced only after the save succeeds.
            if (gameWide) _gameAliases = list;
            else _characterAliases = list;
            Announce($"Alias {alias.Name} saved.");
        }
        return true;
    }

    private async Task<bool> SaveAliasesAsync(ConnectionProfile profile, bool gameWide, List<AliasDefinition> aliases)
    {
        try
        {
            // Failures of these kinds are reported and return false, so callers keep their lists
            // unchanged.
            await AliasStore.SaveAsync(gameWide ? _aliases.GamePath(profile.SoundPackId) : _aliases.CharacterPath(profile.Id), aliases);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            Announce(ex.Message);
            return false;
        }
    }

    private async Task EditAppearanceAsync()
    {
        using var editor = new AppearanceEditorForm(Appearance);
        if (editor.ShowDialog(this) != DialogResult.OK) return;
        _configuration.Appearance = editor.Settings;
        // Apply, then redraw, so stored runs with null colours take the new colours and font.
        ApplyAppearance();
        RedrawOutput();
        await SaveConfigurationAsync();
    }

    private async Task EditAudioAsync()
    {
        using var levels = new AudioLevelsForm(_configuration);
        if (levels.ShowDialog(this) != DialogResult.OK) return;
        // Each level and mute flag is copied from the dialog into the shared configuration, then
        // saved.
        _configuration.MasterSoundVolumePercent = levels.Master;
        _configuration.EffectsVolumePercent = levels.Effects;
        _configuration.AmbienceVolumePercent = levels.Ambience;
        _configuration.SoundsMuted = levels.SoundsMuted;
        _configuration.AmbienceMuted = levels.AmbienceMuted;
        _configuration.SpeechMuted = levels.SpeechMuted;
        _configuration.AllAudioSilenced = levels.AllSilenced;
        await SaveConfigurationAsync();
    }

    private void EditTriggers(SoundEditorScope scope)
    {
        // Trigger files are tied to a sound pack, so a session with a valid pack id is needed.
        if (_profile is not { } profile || !SoundPackService.IsValidPackId(profile.SoundPackId))
        {
            Announce("Open a session with a sound pack first.");
            return;
        }
        // The game-wide editor starts from the session's manifest and saves to the personal pack.
        var path = scope == SoundEditorScope.GameWide
            ? Path.Combine(PersonalSounds, profile.SoundPackId, "sounds.json")
            : CharacterManifestPath(profile);
        var manifest = scope == SoundEditorScope.GameWide ? _sessionManifest : _characterManifest;
        // Game-wide triggers are labelled with the game name, character ones with the session
        // display name.
        var target = scope == SoundEditorScope.GameWide ? profile.GameName : profile.SessionDisplayName;
        using var editor = new SoundTriggerManagerForm(path, manifest, _sessionManifest, scope, target, Announce);
        // On OK the editor has replaced the manifest's triggers and saved it.
        editor.ShowDialog(this);
    }

    private void ApplyAppearance()
    {
        _output.Font = OutputFont();
        _output.BackColor = BackgroundColor();
        // The input font is built from the same family as the output but its own size.
        _input.Font = new Font(Appearance.FontFamily, (float)Appearance.InputFontSize);
        _input.ForeColor = TextColor();
        _input.BackColor = BackgroundColor();
        _input.Height = Appearance.InputPaneHeight;
    }

    /// <summary>
    /// A new Font on each call, owned by the caller: ApplyAppearance hands it to the control,
    /// EditAsync disposes it.
    /// </summary>
    private Font OutputFont() => new(Appearance.FontFamily, (float)Appearance.OutputFontSize);

    /// <summary>
    /// System colours when UseSystemColors is set; otherwise the stored "#AARRGGBB" value, with the
    /// system colour passed to ParseColor as the fallback.
    /// </summary>
    private Color TextColor() => Appearance.UseSystemColors
        ? SystemColors.WindowText
        : AppearanceEditorForm.ParseColor(Appearance.ForegroundColor, SystemColors.WindowText);

    private Color BackgroundColor() => Appearance.UseSystemColors
        ? SystemColors.Window
        : AppearanceEditorForm.ParseColor(Appearance.BackgroundColor, SystemColors.Window);

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Set first so the disconnect during disposal starts no reconnect.
        _disconnectRequested = true;
        // Disposal is started but not awaited; the game log is disposed straight after.
        _ = _connection.DisposeAsync().AsTask();
        _gameLog.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// One piece of output in one style; a null colour follows the appearance settings.
    /// </summary>
    private sealed record OutputRun(string Text, Color? Foreground, Color? Background, FontStyle Style);

    /// <summary>
    /// Turns received text into styled runs by the ANSI SGR codes, drops every other escape
    /// sequence, and holds back one that is cut off at the end of a read.
    /// </summary>
    private sealed class AnsiDecoder
    {
        /// <summary>
        /// Matches at the current index (\G) one complete escape: a CSI sequence with its
        /// parameters in group 1 and final byte in group 2, an OSC string ended by BEL or ESC \, or
        /// a two-character escape.
        /// </summary>
        private static readonly Regex Escape = new(@"\G\x1b(?:\[([0-?]*)[ -/]*([@-~])|\][^\x07\x1b]*(?:\x07|\x1b\\)|[@-Z\\-_])", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a CSI or OSC sequence that is begun but runs into the end of the text, including
        /// a lone trailing ESC.
        /// </summary>
        private static readonly Regex Unfinished = new(@"\G\x1b(?:\[[0-?]*[ -/]*|\][^\x07\x1b]*\x1b?)?\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Sixteen colours: entries 0-7 for codes 30-37 and 40-47, entries 8-15 for the bright
        /// codes 90-97 and 100-107.
        /// </summary>
        private static readonly Color[] Palette =
        [
            Color.FromArgb(0, 0, 0), Color.FromArgb(205, 0, 0), Color.FromArgb(0, 205, 0), Color.FromArgb(205, 205, 0),
            Color.FromArgb(0, 0, 238), Color.FromArgb(205, 0, 205), Color.FromArgb(0, 205, 205), Color.FromArgb(229, 229, 229),
            Color.FromArgb(127, 127, 127), Color.FromArgb(255, 0, 0), Color.FromArgb(0, 255, 0), Color.FromArgb(255, 255, 0),
            Color.FromArgb(92, 92, 255), Color.FromArgb(255, 0, 255), Color.FromArgb(0, 255, 255), Color.FromArgb(255, 255, 255)
        ];

        /// <summary>
        /// An incomplete escape held from the previous read, prepended to the next one.
        /// </summary>
        private string _pending = string.Empty;
        /// <summary>
        /// Current SGR state, kept across calls so a colour set in one read carries into the next.
        /// </summary>
        private Color? _foreground;
        private Color? _background;
        private FontStyle _style;

        public List<OutputRun> Decode(string received)
        {
            // CR characters are removed everywhere, so runs hold only LF line ends.
            var text = (_pending + received).Replace("\r", string.Empty);
            _pending = string.Empty;
            var runs = new List<OutputRun>();
            var plain = new StringBuilder();
            var index = 0;
            while (index < text.Length)
            {
                if (text[index] != '\x1b')
                {
                    plain.Append(text[index++]);
                    continue;
                }
                var match = Escape.Match(text, index);
                if (!match.Success)
                {
                    // An ESC that neither completes nor can still complete is dropped on its own,
                    // and the characters after it are kept as text.
                    if (Unfinished.IsMatch(text, index))
                    {
                        // An escape cut off at the end is saved for the next call, and nothing
                        // after it is output now.
                        _pending = text[index..];
                        break;
                    }
                    index++;
                    continue;
                }
                // Text before each escape is flushed with the style in force before it; sequences
                // other than SGR are dropped.
                runs.Add(new OutputRun(plain.ToString(), _foreground, _background, _style));
                plain.Clear();
                if (match.Groups[2].Value == "m") ApplySgr(match.Groups[1].Value);
                index += match.Length;
            }
            runs.Add(new OutputRun(plain.ToString(), _foreground, _background, _style));
            return runs;
        }

        private void ApplySgr(string parameters)
        {
            // Empty or non-numeric parameters count as 0, so "ESC[m" resets like "ESC[0m".
            var codes = parameters.Split(';').Select(code => int.TryParse(code, out var value) ? value : 0).ToArray();
            // The index can jump inside the loop: for 38 or 48, "38;5;n" skips 2 values and
            // "38;2;r;g;b" skips 4.
            for (var i = 0; i < codes.Length; i++)
            {
                switch (codes[i])
                {
                    case 0: _foreground = null; _background = null; _style = FontStyle.Regular; break;
                    case 1: _style |= FontStyle.Bold; break;
                    case 3: _style |= FontStyle.Italic; break;
                    case 4: _style |= FontStyle.Underline; break;
                    case 9: _style |= FontStyle.Strikeout; break;
                    case 22: _style &= ~FontStyle.Bold; break;
                    case 23: _style &= ~FontStyle.Italic; break;
                    case 24: _style &= ~FontStyle.Underline; break;
                    case 29: _style &= ~FontStyle.Strikeout; break;
                    case >= 30 and <= 37: _foreground = Palette[codes[i] - 30]; break;
                    case 39: _foreground = null; break;
                    case >= 40 and <= 47: _background = Palette[codes[i] - 40]; break;
                    case 49: _background = null; break;
                    // Bright codes land on entries 8-15; for example 91 - 82 = 9 and 101 - 92 = 9.
                    case >= 90 and <= 97: _foreground = Palette[codes[i] - 82]; break;
                    case >= 100 and <= 107: _background = Palette[codes[i] - 92]; break;
                    // 256-colour and true-colour codes are passed over with their arguments.
                    case 38 or 48: i += i + 1 < codes.Length && codes[i + 1] == 2 ? 4 : 2; break;
                }
            }
        }
    }
}
