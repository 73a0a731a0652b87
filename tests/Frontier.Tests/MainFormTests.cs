/*
 * End-to-end tests that start the whole program through ProgramHarness, drive its forms on the UI
 * thread, and talk to it through a LineServer that plays the game on a local port. The program,
 * the server and the test run on different threads, so the tests poll with WaitUntil rather than
 * asserting at once. They read the main window's private parts, such as the styled runs, the
 * output control and the sound player, by reflection through app.Private, Runs and Property.
 * Helpers build a configuration, open a session at start, write a bell sound pack and store a
 * password in the harness's folder.
 */
using System.Reflection;
using System.Text;
using Frontier.Accessible;
using Frontier.Client.Models;
using Frontier.Client.Services;
using Xunit;

namespace Frontier.Tests;

public class MainFormTests
{
    /// <summary>
    /// Copies the given profiles into a new configuration without selecting any of them.
    /// </summary>
    private static ClientConfiguration With(params ConnectionProfile[] profiles) => new() { Profiles = [.. profiles] };

    /// <summary>
    /// Starts the program with one session on the server, opened at start by --profile.
    /// </summary>
    private static ProgramHarness OpenSession(LineServer server)
    {
        // Passing the profile id makes the program open that session at start. Accept waits for
        // its connection, so callers can use the server at once.
        var profile = ProgramHarness.Profile(server.Port);
        var app = new ProgramHarness(With(profile), profile.Id);
        server.Accept();
        return app;
    }

    /// <summary>
    /// Writes the personal localmoo pack's manifest, whose Bell trigger plays the bell event, and
    /// returns the pack's folder.
    /// </summary>
    private static string WriteBellPack(string root)
    {
        // The manifest maps the event "bell" to bell.wav and adds a "contains" trigger on "bell
        // rings". The WAV file itself is written by the caller.
        var pack = Path.Combine(root, "Sounds", "localmoo");
        Directory.CreateDirectory(pack);
        File.WriteAllText(Path.Combine(pack, "sounds.json"), "{\"events\":{\"bell\":{\"sounds\":[\"bell.wav\"]}}," +
            "\"textTriggers\":[{\"name\":\"Bell\",\"pattern\":\"bell rings\",\"matchType\":\"contains\",\"soundEvent\":\"bell\"}]}");
        return pack;
    }

    /// <summary>
    /// Meant for the harness setup callback, which receives the program's root folder; it writes
    /// into the Credentials store under that root.
    /// </summary>
    private static void StorePassword(string root, Guid profileId, string password)
        => new WindowsCredentialStore(Path.Combine(root, "Credentials")).Write(profileId, password);

    [Fact]
    public void RequestedProfileOpensAtStartAndSignsInWithTheWantedCharacter()
    {
        using var server = new LineServer();
        var profile = ProgramHarness.Profile(server.Port);
        // With AutoLogin on and a stored password, the first line the server reads must be the
        // connect command.
        profile.AutoLogin = true;
        using var app = new ProgramHarness(With(profile), profile.Id, root => StorePassword(root, profile.Id, "secret"));

        server.Accept();
        Assert.Equal("connect bob secret", server.NextLine());
        server.Send("Choose a character:\r\n1. Bob\r\n2. Robert\r\n3. Create a new character\r\n");
        // The answer "2" picks Robert from the menu, the character this test expects the harness
        // profile to want.
        Assert.Equal("2", server.NextLine());
        ProgramHarness.WaitUntil(() => app.Status == "Signing in as Robert.", "the sign-in announcement");
        // Opening a session by id is expected to record it as the selected profile in the saved
        // configuration.
        Assert.Equal(profile.Id, app.Store.LoadAsync().Result.SelectedProfileId);
    }

    [Fact]
    public void PickerAddsEditsAndRemovesSessionsWithTheirPasswords()
    {
        // An empty configuration makes the session picker appear at start, so the test reaches it
        // through Dialog.
        using var app = new ProgramHarness(With());
        var credentials = new WindowsCredentialStore(Path.Combine(app.Root, "Credentials"));

        // Button texts include the & mnemonics exactly as they appear on the forms.
        app.Click(app.Dialog<SessionPickerForm>(), "&New session");
        app.Click(app.Dialog<GamePackPickerForm>(), "Continue");
        var editor = app.Dialog<ProfileEditorForm>();
        app.Ui(() =>
        {
            ProgramHarness.Find<TextBox>(editor, "Profile name").Text = "Home";
            ProgramHarness.Find<TextBox>(editor, "Game name").Text = "Home MOO";
            ProgramHarness.Find<TextBox>(editor, "Host name").Text = "127.0.0.1";
            ProgramHarness.Find<ComboBox>(editor, "Sound pack name").Text = "homemoo";
            ProgramHarness.Find<NumericUpDown>(editor, "Standard port").Value = 7777;
            ProgramHarness.Find<TextBox>(editor, "Login username").Text = "bob";
            ProgramHarness.Find<TextBox>(editor, "Password").Text = "secret";
        });
        app.Click(editor, "Save");
        var picker = app.Dialog<SessionPickerForm>();
        // The test never sets an authentication method, yet it expects StandardMoo on the saved
        // profile.
        var added = Assert.Single(app.Store.LoadAsync().Result.Profiles);
        Assert.Equal(("Home", "homemoo", AuthenticationMethod.StandardMoo), (added.Name, added.SoundPackId, added.AuthenticationMethod));
        // The password goes to the credential store under the profile's id, not into the
        // configuration.
        Assert.Equal("secret", credentials.Read(added.Id)?.Password);

        // Each save or removal reopens the picker, so the test fetches the new dialog after every
        // click.
        app.Click(picker, "&Edit session");
        editor = app.Dialog<ProfileEditorForm>();
        app.Ui(() => ProgramHarness.Find<TextBox>(editor, "Profile name").Text = "Renamed");
        app.Click(editor, "Save");
        picker = app.Dialog<SessionPickerForm>();
        var edited = Assert.Single(app.Store.LoadAsync().Result.Profiles);
        // Editing must keep the profile's id and change only the name.
        Assert.Equal((added.Id, "Renamed"), (edited.Id, edited.Name));

        app.Click(picker, "&Remove session");
        picker = app.Dialog<SessionPickerForm>();
        Assert.Empty(app.Store.LoadAsync().Result.Profiles);
        // Removing a session must also delete its stored password.
        Assert.Null(credentials.Read(added.Id));
        app.Click(picker, "&Cancel");
    }

    [Fact]
    public void AppearanceAndAudioSettingsReachTheConfiguration()
    {
        using var app = new ProgramHarness(With());
        // Cancelling the picker leaves the main window open with no session, so the menus can be
        // used.
        app.Click(app.Dialog<SessionPickerForm>(), "&Cancel");

        app.Menu("A&udio...");
        var audio = app.Dialog<AudioLevelsForm>();
        app.Ui(() =>
        {
            ProgramHarness.Find<NumericUpDown>(audio, "Overall sound volume").Value = 50;
            ProgramHarness.Find<CheckBox>(audio, "Silence &everything").Checked = true;
        });
        app.Click(audio, "Save");
        // Saving is asynchronous, so the test polls the stored file before checking the in-memory
        // Configuration.
        ProgramHarness.WaitUntil(() => app.Store.LoadAsync().Result.AllAudioSilenced, "the audio settings to be saved");
        Assert.Equal(50, app.Configuration.MasterSoundVolumePercent);

        app.Menu("&Appearance...");
        var appearance = app.Dialog<AppearanceEditorForm>();
        app.Ui(() => ProgramHarness.Find<NumericUpDown>(appearance, "Input pane height in pixels").Value = 120);
        app.Click(appearance, "Save");
        ProgramHarness.WaitUntil(() => app.Store.LoadAsync().Result.Appearance.InputPaneHeight == 120, "the appearance to be saved");
        // The new input pane height must apply to the Command box right away, without a restart.
        Assert.Equal(120, app.Ui(() => ProgramHarness.Find<TextBox>(app.Form, "Command").Height));
    }

    [Fact]
    public void TypedAliasReachesTheServerExpanded()
    {
        using var server = new LineServer();
        using var app = OpenSession(server);

        // The /alias client command defines the alias, and the status line reports when it is
        // saved.
        app.Type("/alias greet say Hello, $1!");
        ProgramHarness.WaitUntil(() => app.Status == "Alias greet saved.", "the alias to be saved");
        app.Type("greet Bob");
        Assert.Equal("say Hello, Bob!", server.NextLine());
        // The failed expansion sends nothing: the next line the server reads is "/who". "/who" is
        // not a client command, so it passes through unchanged.
        app.Type("greet");
        ProgramHarness.WaitUntil(() => app.Status == "Alias greet needs argument 1.", "the expansion error");
        app.Type("/who");
        Assert.Equal("/who", server.NextLine());
    }

    [Fact]
    public void EditRequestRoundTripsThroughTheLocalEditor()
    {
        using var server = new LineServer();
        using var app = OpenSession(server);
        // The server offers MCP 2.1. The client answers with an authentication-key line, whose
        // third word is the key. The content message that follows must use that key, or it would
        // be ignored.
        server.Send("#$#mcp version: 2.1 to: 2.1\r\n");
        var key = server.LineWhere(line => line.StartsWith("#$#mcp authentication-key:")).Split(' ')[2];
        server.Send($"#$#dns-org-mud-moo-simpleedit-content {key} reference: \"note\" name: \"Note\" type: string-list content*: \"\" _data-tag: 7\r\n" +
            "#$#* 7 content: old text\r\n#$#: 7\r\n");

        var editor = app.Dialog<LocalEditorForm>();
        Assert.Equal("old text", app.Ui(() => editor.EditedContent));
        app.Ui(() => ProgramHarness.Find<TextBox>(editor, "Local editor content").Text = "new text");
        // The set message must carry the same key. Its data line, the next one read, must end with
        // the edited text.
        app.Click(editor, "&Send to Frontier");
        Assert.StartsWith($"#$#dns-org-mud-moo-simpleedit-set {key} ", server.LineWhere(line => line.StartsWith("#$#dns-org-mud-moo-simpleedit-set")));
        Assert.EndsWith("content: new text", server.NextLine());
    }

    [Fact]
    public void ReceivedTextIsLoggedAndShownInStyledRuns()
    {
        using var server = new LineServer();
        using var app = OpenSession(server);
        // The escape that starts underline is split across two sends. The runs must still come out
        // as "Plain ", a bold red run in colour (205, 0, 0), an underlined run with no colour, and
        // a regular " end\n", because each 0m resets both colour and style.
        server.Send("Plain \x1b[1;31mbold red\x1b[0m\x1b[");
        server.Send("4munderlined\x1b[0m end\r\n");

        // runs is assigned again inside the WaitUntil lambda, so after the wait it holds the
        // snapshot that matched.
        var runs = Runs(app);
        ProgramHarness.WaitUntil(() => string.Concat((runs = Runs(app)).Select(r => r.Text)) == "Plain bold redunderlined end\n", "the styled output");
        Assert.Equal(("bold red", Color.FromArgb(205, 0, 0), FontStyle.Bold), runs[1]);
        Assert.Equal(("underlined", (Color?)null, FontStyle.Underline), runs[2]);
        Assert.Equal((null, FontStyle.Regular), (runs[3].Foreground, runs[3].Style));

        // The log folder is named after the session's game and character: Logs/Local MOO/Robert.
        ProgramHarness.WaitUntil(() => Directory.Exists(Path.Combine(app.Root, "Logs")) &&
            Directory.EnumerateFiles(Path.Combine(app.Root, "Logs", "Local MOO", "Robert"), "*.txt", SearchOption.AllDirectories)
                .Any(file => File.ReadAllText(file).Contains("Plain bold redunderlined end")), "the game log");
    }

    [Fact]
    public void OutputPastItsBoundDropsTheOldestRuns()
    {
        using var server = new LineServer();
        using var app = OpenSession(server);
        // 120 lines of 1,000 characters plus a newline come to about 120,000 characters. Only
        // 75,000 to 100,000 may stay, and "000x" appears only in the first line, so that line must
        // have been dropped.
        for (var line = 0; line < 120; line++) server.Send(line.ToString("D3") + new string('x', 997) + "\r\n");

        var text = string.Empty;
        ProgramHarness.WaitUntil(() => (text = string.Concat(Runs(app).Select(run => run.Text))).EndsWith("119" + new string('x', 997) + "\n"), "the last line");
        Assert.InRange(text.Length, 75_000, 100_000);
        Assert.DoesNotContain("000x", text);
    }

    [Fact]
    public void TabMovesIntoTheOutputWhereTheReadersCaretStaysWhileTextArrives()
    {
        using var server = new LineServer();
        using var app = OpenSession(server);
        // _output is the main window's output control. Its type is not visible to the test, so its
        // members are reached by reflection.
        var output = app.Private<Control>("_output");
        server.Send("The first line.\r\n");
        ProgramHarness.WaitUntil(() => Runs(app).Count > 0, "the first line");

        app.Press(Keys.Tab);
        Assert.True(app.Ui(() => (bool)Property(output, "NativeContainsFocus")));

        // The reader puts the caret on the fifth character.
        app.Ui(() => output.GetType().GetMethod("RestoreViewState")!.Invoke(output, [Activator.CreateInstance(output.GetType().GetNestedType("ViewState")!, 4, 4, 0, false)]));
        // Once the second line has arrived, the selection must still be 4..4: new text must not
        // move the reader's caret.
        server.Send("The second line.\r\n");
        ProgramHarness.WaitUntil(() => Runs(app).Any(run => run.Text.Contains("second")), "the second line");
        var view = app.Ui(() => output.GetType().GetMethod("CaptureViewState")!.Invoke(output, null)!);
        Assert.Equal((4, 4), ((int)Property(view, "SelectionStart"), (int)Property(view, "SelectionEnd")));
    }

    [Fact]
    public void TriggerLineAndGmcpMessagePlayThePacksSound()
    {
        using var server = new LineServer();
        var profile = ProgramHarness.Profile(server.Port);
        // The setup callback writes bell.wav into the bell pack before the program loads it.
        using var app = new ProgramHarness(With(profile), profile.Id, root => SoundTests.WriteWave(Path.Combine(WriteBellPack(root), "bell.wav"), 1000, -1000));
        server.Accept();
        // Playing reads the player's private _player field. A different object after the second
        // play shows that a new sound started.
        object? Playing() => app.Ui(() => typeof(SoundEffectPlayer).GetField("_player", BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(app.Private<SoundEffectPlayer>("_player")));

        server.Send("A bell rings in the distance.\r\n");
        ProgramHarness.WaitUntil(() => Playing() is not null, "the trigger's sound");
        var first = Playing();
        server.SendBytes([255, 250, 201, .. Encoding.UTF8.GetBytes("Frontier.Sound.Play {\"event\":\"bell\"}"), 255, 240]);
        ProgramHarness.WaitUntil(() => Playing() != first, "the GMCP message's sound");
    }

    [Fact]
    public void TriggerEditorSavesItsEditsAndKeepsThemWhenTheSaveFails()
    {
        using var server = new LineServer();
        var profile = ProgramHarness.Profile(server.Port);
        var manifest = string.Empty;
        using var app = new ProgramHarness(With(profile), profile.Id, root => manifest = Path.Combine(WriteBellPack(root), "sounds.json"));
        server.Accept();
        app.Menu("&Game-wide sound triggers...");
        var editor = app.Dialog<SoundTriggerManagerForm>();
        app.Ui(() => ProgramHarness.Find<TextBox>(editor, "Incoming text pattern").Text = "bells ring");
        app.Click(editor, "&Add or update trigger");
        // The click is posted with BeginInvoke so that Ui returns even when the save opens a modal
        // error box.
        void Save() => app.Ui(() => editor.BeginInvoke(new Action(() => ProgramHarness.Find<Button>(editor, "&Save triggers").PerformClick())));

        // A folder where the manifest belongs cannot be replaced by the saved file.
        File.Delete(manifest);
        // A folder at the manifest's path makes the save fail.
        Directory.CreateDirectory(manifest);
        Save();
        Form? error = null;
        ProgramHarness.WaitUntil(() => (error = app.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Visible && form.Text == "Save failed"))) is not null, "the save error");
        // After a failed save the editor must stay open with its edits.
        Assert.True(app.Ui(() => editor.Visible));
        app.Ui(() => error!.Close());

        // With the folder gone, the same save succeeds, closes the editor and writes the new
        // pattern.
        Directory.Delete(manifest);
        Save();
        ProgramHarness.WaitUntil(() => app.Ui(() => editor.IsDisposed), "the editor to close");
        Assert.Contains("bells ring", File.ReadAllText(manifest));
    }

    [Fact]
    public void UnexpectedCloseReconnectsAndDisconnectingDoesNot()
    {
        using var server = new LineServer();
        var profile = ProgramHarness.Profile(server.Port);
        profile.AutoReconnect = true;
        using var app = new ProgramHarness(With(profile), profile.Id);
        server.Accept();
        // Closing from the server side counts as unexpected, so with AutoReconnect on, the next
        // Accept receives the program's new connection.
        server.CloseClient();
        server.Accept();
        ProgramHarness.WaitUntil(() => app.Status.StartsWith("Connected"), "the reconnection");

        app.Menu("&Disconnect");
        ProgramHarness.WaitUntil(() => app.Status == "Disconnected.", "the disconnection");
        // After the user disconnects, no reconnection may arrive within two seconds.
        Assert.False(server.TryAccept(TimeSpan.FromSeconds(2)));
    }

    /// <summary>
    /// The main window's styled runs, read on its thread.
    /// </summary>
    private static List<(string Text, Color? Foreground, FontStyle Style)> Runs(ProgramHarness app) => app.Ui(() =>
        app.Private<System.Collections.IList>("_runs").Cast<object>().Select(run => (
            (string)Property(run, "Text"), (Color?)Property(run, "Foreground"), (FontStyle)Property(run, "Style"))).ToList());

    /// <summary>
    /// Reads a public property by name from an object whose type the test cannot name. The caller
    /// casts the result.
    /// </summary>
    private static object Property(object target, string name) => target.GetType().GetProperty(name)!.GetValue(target)!;
}
