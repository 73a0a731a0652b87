/*
 * Unit tests for alias expansion and storage, the per-day game log, game pack discovery and the
 * account menu character selector. Each test instance works in its own temporary folder, which the
 * constructor creates and Dispose deletes recursively, so tests that write files never see each
 * other's output. Helper A builds alias definitions. ReadLog reads one day's log for game "moo"
 * and character "bob" and turns CRLF into LF, so expected strings can be written with "\n".
 */
using System.Globalization;
using System.IO;
using Frontier.Client.Models;
using Frontier.Client.Services;
using Xunit;

namespace Frontier.Tests;

public sealed class ClientServiceTests : IDisposable
{
    /// <summary>
    /// The Guid in "N" format makes the folder name unique. xUnit creates a new class instance for
    /// each test, so every test gets a fresh root.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "frontier-tests-" + Guid.NewGuid().ToString("N"));

    public ClientServiceTests() => Directory.CreateDirectory(_root);

    /// <summary>
    /// The delete is recursive, so it also removes the nested pack, alias and log folders that the
    /// tests create.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Aliases are enabled by default, so only the tests about disabled aliases pass the third
    /// argument.
    /// </summary>
    private static AliasDefinition A(string name, string command, bool enabled = true) => new() { Name = name, Command = command, Enabled = enabled };

    /// <summary>
    /// This is the log layout the tests expect: root/game/character/"MMMM yyyy"/"MMMM d yyyy.txt".
    /// For example, 5 March 2024 gives "March 2024/March 5 2024.txt". Month names follow the
    /// current culture.
    /// </summary>
    private string ReadLog(DateTime day) => File.ReadAllText(
        Path.Combine(_root, "moo", "bob", day.ToString("MMMM yyyy"), day.ToString("MMMM d yyyy") + ".txt")).Replace("\r\n", "\n");

    // AliasService

    [Fact]
    public void AliasExpandsNumberedAllAndDollarParameters() => Assert.Equal(
        new AliasExpansion(true, "get sword from old box; say sword 'old box' extra for $5", null),
        AliasService.Expand("g sword 'old box' extra", [A("g", "get $1 from $2; say $* for $$5")], []));

    /// <summary>
    /// With one word of input, $1 becomes "sword" and $2 becomes nothing. The result keeps the
    /// partial text "put sword in " next to the error for argument 2, and the first flag stays true
    /// because an alias matched.
    /// </summary>
    [Fact]
    public void AliasMissingArgumentGivesError() => Assert.Equal(
        new AliasExpansion(true, "put sword in ", "Alias g needs argument 2."),
        AliasService.Expand("g sword", [A("g", "put $1 in $2")], []));

    /// <summary>
    /// The game list has "x" and the character list has "X". So the test also expects names to
    /// match regardless of case, with the character list (the third argument) winning.
    /// </summary>
    [Fact]
    public void CharacterAliasTakesPrecedenceOverGameAlias() =>
        Assert.Equal("say mine", AliasService.Expand("x", [A("x", "say game")], [A("X", "say mine")]).Text);

    /// <summary>
    /// Both inputs must come back unchanged with the flag false. "d" matches only a disabled alias.
    /// "/alias" is treated as a client command even though an enabled alias has that exact name.
    /// </summary>
    [Theory]
    [InlineData("d north")]
    [InlineData("/alias d say hi")]
    public void DisabledAliasesAndClientCommandsAreLeftUntouched(string input) => Assert.Equal(
        new AliasExpansion(false, input, null),
        AliasService.Expand(input, [A("d", "say $1", enabled: false), A("/alias", "say hi")], []));

    // AliasStore

    [Fact]
    public async Task AliasStoreRoundTripsGameAndCharacterFiles()
    {
        // GamePath and CharacterPath are built from the store's root, while SaveAsync and
        // LoadAsync are static and take a full file path.
        var store = new AliasStore(Path.Combine(_root, "Aliases"));
        var character = Guid.NewGuid();
        await AliasStore.SaveAsync(store.GamePath("Local.MOO"), [A("g", "get $1")]);
        await AliasStore.SaveAsync(store.CharacterPath(character), [A("h", "say hi", enabled: false)]);

        // The pack id "Local.MOO" is expected to be stored lowercased, as Games/local.moo.json, so
        // reading that literal path proves the file name.
        var game = Assert.Single(await AliasStore.LoadAsync(Path.Combine(_root, "Aliases", "Games", "local.moo.json")));
        Assert.Equal(("g", "get $1", true), (game.Name, game.Command, game.Enabled));
        var own = Assert.Single(await AliasStore.LoadAsync(store.CharacterPath(character)));
        Assert.Equal(("h", "say hi", false), (own.Name, own.Command, own.Enabled));
        // A character that never saved aliases loads as an empty list instead of throwing.
        Assert.Empty(await AliasStore.LoadAsync(store.CharacterPath(Guid.NewGuid())));
        // No *.tmp file may be left anywhere under the root, so any temporary file a save uses
        // must be gone by the time SaveAsync returns.
        Assert.Empty(Directory.GetFiles(_root, "*.tmp", SearchOption.AllDirectories));
    }

    /// <summary>
    /// Each case pairs the valid alias "l" with one bad alias. "1g" starts with a digit, "L"
    /// clashes with "l" when case is ignored, and a command containing a newline holds two lines.
    /// The message fragment shows which check failed.
    /// </summary>
    [Theory]
    [InlineData("1g", "say hi", "Use an alias name")]
    [InlineData("L", "say hi", "unique")]
    [InlineData("g", "say a\nsay b", "one command on one line")]
    public async Task AliasStoreRejectsInvalidAliasesWithoutWriting(string name, string command, string message)
    {
        var path = Path.Combine(_root, "aliases.json");
        var error = await Assert.ThrowsAsync<ArgumentException>(() => AliasStore.SaveAsync(path, [A("l", "look"), A(name, command)]));
        Assert.Contains(message, error.Message);
        // The file must still not exist, so validation has to finish before anything is written.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task AliasStoreRejectsDuplicateNamesOnLoad()
    {
        var path = Path.Combine(_root, "aliases.json");
        // A hand-written file with "g" and "G" must fail on load with InvalidDataException,
        // whereas the same clash on save throws ArgumentException.
        File.WriteAllText(path, """[{"name":"g","command":"get"},{"name":"G","command":"give"}]""");
        await Assert.ThrowsAsync<InvalidDataException>(() => AliasStore.LoadAsync(path));
    }

    /// <summary>
    /// "../evil" would point outside the store's folder, so GamePath is expected to refuse it.
    /// </summary>
    [Fact]
    public void AliasStoreRejectsPackIdsLeavingTheFolder() =>
        Assert.Throws<ArgumentException>(() => new AliasStore(_root).GamePath("../evil"));

    // GameLogService

    [Fact]
    public void LogWritesOneFilePerDayWithHeaderWhenTheHourChanges()
    {
        // Hour headers are formatted with the current culture ("3:00 PM" in en-US). The culture is
        // fixed here and restored in finally so other tests keep theirs.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("en-US");
        try
        {
            var log = new GameLogService(_root);
            log.Start("moo", "bob");
            // Trace: "one\r\ntw" completes "one" and leaves "tw" pending. At 15:59, "o\n"
            // completes "two" under the 3 PM header, since the hour has not changed. At 16:10 a 4
            // PM header comes before "three". The next day's text starts a new file with its own
            // header.
            log.Append("one\r\ntw", new DateTime(2024, 3, 5, 15, 5, 0));
            log.Append("o\n", new DateTime(2024, 3, 5, 15, 59, 0));
            log.Append("three\n", new DateTime(2024, 3, 5, 16, 10, 0));
            log.Append("four\n", new DateTime(2024, 3, 6, 16, 20, 0));
            Assert.True(File.Exists(Path.Combine(_root, "moo", "bob", "March 2024", "March 5 2024.txt")));
            Assert.Equal("----- 3:00 PM -----\none\ntwo\n----- 4:00 PM -----\nthree\n", ReadLog(new DateTime(2024, 3, 5)));
            Assert.Equal("----- 4:00 PM -----\nfour\n", ReadLog(new DateTime(2024, 3, 6)));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void LogStripsAnsiEscapes()
    {
        var log = new GameLogService(_root);
        log.Start("moo", "bob");
        // Both an SGR sequence (ESC [ ... m) and an OSC title ended by BEL (ESC ] 0;title BEL)
        // must disappear, leaving only "Red and plain".
        log.Append("\x1b[1;31mRed\x1b[0m and \x1b]0;title\x07plain\n", new DateTime(2024, 3, 5, 15, 0, 0));
        Assert.EndsWith("-----\nRed and plain\n", ReadLog(new DateTime(2024, 3, 5)));
    }

    [Fact]
    public void LogKeepsTextBetweenTwoOscSequencesEndedByStringTerminator()
    {
        var log = new GameLogService(_root);
        log.Start("moo", "bob");
        // Each OSC here ends with ST (ESC \). The text between the two sequences must survive
        // rather than be swallowed up to the later terminator.
        log.Append("\x1b]0;a\x1b\\one \x1b]0;b\x1b\\two\n", new DateTime(2024, 3, 5, 15, 0, 0));
        Assert.EndsWith("-----\none two\n", ReadLog(new DateTime(2024, 3, 5)));
    }

    [Fact]
    public void LogFlushesPartialLineOnStopAndIgnoresTextAfterwards()
    {
        var log = new GameLogService(_root);
        log.Start("moo", "bob");
        // "prompt> " has no newline, so no file exists yet. Stop flushes it as a line of its own,
        // and an Append after Stop writes nothing.
        log.Append("prompt> ");
        Assert.Empty(Directory.GetFiles(_root, "*.txt", SearchOption.AllDirectories));
        log.Stop();
        log.Append("ignored\n");
        var file = Assert.Single(Directory.GetFiles(_root, "*.txt", SearchOption.AllDirectories));
        Assert.EndsWith("-----\nprompt> \n", File.ReadAllText(file).Replace("\r\n", "\n"));
    }

    // GamePackCatalog

    [Fact]
    public void DiscoverKeepsValidPacksAndReportsBadOnes()
    {
        // Writes pack.json into a folder of the given name under the root.
        void Pack(string folder, string json)
        {
            Directory.CreateDirectory(Path.Combine(_root, folder));
            File.WriteAllText(Path.Combine(_root, folder, "pack.json"), json);
        }
        Pack("alpha", """{"id":"alpha","version":"1.0","connection":{"gameName":"Alpha","host":"localhost","port":7777}}""");
        // beta's manifest gives an id that differs from its folder name and has no connection
        // section. It is expected to be reported as invalid rather than loaded.
        Pack("beta", """{"id":"gamma","version":"1.0"}""");
        Pack("broken", "{ not json");
        // A folder without pack.json must be skipped silently, because exactly two warnings are
        // expected.
        Directory.CreateDirectory(Path.Combine(_root, "empty"));

        var found = GamePackCatalog.Discover(_root);
        Assert.Equal("Alpha", Assert.Single(found.Packs).Connection!.GameName);
        // The warnings are expected in folder order: beta first, then broken.
        Assert.Collection(found.Warnings,
            w => Assert.Contains("pack beta has invalid", w),
            w => Assert.Contains("pack broken could not be read", w));
    }

    [Fact]
    public void AddNewPackSessionsAddsEachPackOnceEvenAfterRemoval()
    {
        var pack = new InstalledGamePack { Id = "alpha", Version = "1.0", Connection = new() { GameName = "Alpha", Host = "localhost", Port = 7777 } };
        var configuration = new ClientConfiguration();
        // A new pack gets one profile, linked to it through SoundPackId, and that profile becomes
        // the selected one.
        GamePackCatalog.AddNewPackSessions(configuration, [pack]);
        var profile = Assert.Single(configuration.Profiles);
        Assert.Equal("alpha", profile.SoundPackId);
        Assert.Equal(profile.Id, configuration.SelectedProfileId);

        // The second call adds nothing. Once the profile is removed, the pack stays in
        // KnownInstalledGamePacks, so the third call does not recreate it.
        GamePackCatalog.AddNewPackSessions(configuration, [pack]);
        Assert.Single(configuration.Profiles);
        configuration.Profiles.Clear();
        GamePackCatalog.AddNewPackSessions(configuration, [pack]);
        Assert.Empty(configuration.Profiles);
        Assert.Equal(["alpha"], configuration.KnownInstalledGamePacks);
    }

    // TkAccountCharacterSelector

    [Fact]
    public void SelectorAnswersWithWantedCharacterAcrossSplitReads()
    {
        // The menu arrives in pieces split inside "character" and "Alice". Process returns null
        // until the call that completes the Alice entry, then answers "2". The earlier "1. Alice"
        // line, which comes before the prompt, does not count. The wanted "alice" matches "Alice"
        // regardless of case. After the answer, further menu text gets null.
        var selector = new TkAccountCharacterSelector();
        selector.Begin("alice");
        Assert.Null(selector.Process("1. Alice\r\nChoose a char"));
        Assert.Null(selector.Process("acter:\r\n1. Bob\r\n2. Al"));
        Assert.Equal(new CharacterSelectionResult("2", "Signing in as Alice."), selector.Process("ice\r\n3. Create a character\r\n"));
        Assert.Null(selector.Process("Type a number\r\n"));
    }

    [Fact]
    public void SelectorChoosesTheOnlyCharacterAtTheNumberPrompt()
    {
        var selector = new TkAccountCharacterSelector();
        // With no wanted name and a single character, the selector answers "1" only at the "Type a
        // number" prompt, after the split "Create a new character" entry.
        selector.Begin();
        Assert.Null(selector.Process("Choose a character:\n1. Bob\n2. Create a new char"));
        Assert.Equal(new CharacterSelectionResult("1", "Signing in as Bob."), selector.Process("acter\nType a number:\n"));
    }

    [Fact]
    public void SelectorAsksForManualChoiceWhenWantedCharacterIsMissing()
    {
        var selector = new TkAccountCharacterSelector();
        // When the wanted character is missing, the result has no number and a message asking the
        // user to choose.
        selector.Begin("Carol");
        Assert.Equal(new CharacterSelectionResult(null, "The account menu did not contain Carol. Choose a character manually."),
            selector.Process("Choose a character:\n1. Bob\n2. Alice\nType a number\n"));
    }

    [Fact]
    public void SelectorReadsConnectEntriesOfTheAccountActionMenu()
    {
        // "Connect to Bob" entries in an account action menu count as characters; "Create a
        // character" and "Cancel" do not.
        var selector = new TkAccountCharacterSelector();
        selector.Begin();
        Assert.Equal(new CharacterSelectionResult("1", "Signing in as Bob."),
            selector.Process("Choose an account action:\n1. Connect to Bob\n2. Create a character\n3. Cancel\n"));
    }
}
