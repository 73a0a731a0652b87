/*
 * Tests the sound side: saving and loading a pack manifest, matching server lines against text
 * triggers, choosing which sound events a line fires, finding sound files in the personal and
 * installed pack folders, and scaling or muting playback. The constructor creates a fresh
 * temporary folder for each test and Dispose deletes it with its contents. WriteWave supplies the
 * small WAV files that playback reads.
 */
using System.IO;
using Frontier.Client.Models;
using Frontier.Client.Services;
using Xunit;

namespace Frontier.Tests;

public sealed class SoundTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "frontier-sound-" + Guid.NewGuid().ToString("N"));

    public SoundTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task SavedManifestLoadsBackAndMissingFileLoadsEmpty()
    {
        var manifest = new SoundPackManifest();
        manifest.Events["door"] = new SoundEventDefinition { Sounds = ["door1.wav", "door2.wav"] };
        manifest.TextTriggers.Add(new SoundTextTriggerDefinition
        {
            Name = "Door", Pattern = "door opens", MatchType = "contains", SoundEvent = "door",
            AdditionalSoundEvents = ["creak"], StopAfterMatch = true, Sequence = 3
        });
        string path = Path.Combine(_folder, "pack", "sounds.json");

        await SoundPackService.SaveAsync(path, manifest);
        SoundPackManifest loaded = await SoundPackService.LoadAsync(path);

        Assert.Equal(["door1.wav", "door2.wav"], loaded.Events["door"].Sounds);
        SoundTextTriggerDefinition trigger = Assert.Single(loaded.TextTriggers);
        // One tuple comparison checks the trigger's Id, pattern, match type, extra event, stop
        // flag and sequence, and the Id part shows a saved trigger keeps the Id it was created
        // with.
        Assert.Equal((manifest.TextTriggers[0].Id, "door opens", "contains", "creak", true, 3),
            (trigger.Id, trigger.Pattern, trigger.MatchType, trigger.AdditionalSoundEvents.Single(), trigger.StopAfterMatch, trigger.Sequence));
        // A path with no file behind it gives an empty manifest rather than an error.
        SoundPackManifest missing = await SoundPackService.LoadAsync(Path.Combine(_folder, "none.json"));
        Assert.Empty(missing.Events);
        Assert.Empty(missing.TextTriggers);
    }

    [Fact]
    public void EachMatchTypeMatchesOneLineAndRefusesAnother()
    {
        // Match type, pattern, ignore case, preserve whitespace, a matching line, a refused line.
        (string Type, string Pattern, bool IgnoreCase, bool Preserve, string Match, string Refuse)[] cases =
        [
            ("exact line", "You win.", true, false, "  you WIN.  ", "You win. Again."),
            ("exact line", "You win.", true, true, "You win.", " You win."),
            ("starts with", "Bob says", true, false, " bob says hi", "Then Bob says hi"),
            ("ends with", "arrives.", true, false, "Ann arrives.  ", "Ann arrives. Then leaves."),
            ("contains", "thunder", false, false, "A thunder clap.", "A Thunder clap."),
            ("wildcard", "* hits you for ? points", true, false, "The orc hits you for 5 points", "The orc hits you for 15 points"),
            ("regular expression", @"^\w+ pages, """, true, false, "Ann pages, \"hi\"", "Ann and Bob page, \"hi\""),
            ("no such type", "Ding", true, false, "ding", "Ding dong")
        ];
        // Traced from the table: exact line without preserve trims and ignores case, so "  you
        // WIN.  " matches, while with preserve the leading space of " You win." refuses it;
        // contains respects case when IgnoreCase is false; in the wildcard "?" stands for one
        // character, so "5" fits and "15" does not; an unknown type behaves as an exact line,
        // taking "ding" and refusing "Ding dong".
        foreach (var item in cases)
        {
            var trigger = new SoundTextTriggerDefinition
            {
                MatchType = item.Type, Pattern = item.Pattern, IgnoreCase = item.IgnoreCase, PreserveWhitespace = item.Preserve
            };
            Assert.True(FrontierTextSoundDetector.Matches(item.Match, trigger), $"{item.Type} '{item.Pattern}' should match '{item.Match}'");
            Assert.False(FrontierTextSoundDetector.Matches(item.Refuse, trigger), $"{item.Type} '{item.Pattern}' should refuse '{item.Refuse}'");
        }
        // An unclosed regular expression makes Matches return false instead of throwing.
        var bad = new SoundTextTriggerDefinition { MatchType = "regular expression", Pattern = "([unclosed" };
        Assert.False(FrontierTextSoundDetector.Matches("([unclosed", bad));
    }

    [Fact]
    public void EventsForFollowsSequenceSkipsDisabledAndStopsAfterMatch()
    {
        SoundTextTriggerDefinition Contains(string pattern, string sound, int sequence) =>
            new() { MatchType = "contains", Pattern = pattern, SoundEvent = sound, Sequence = sequence };
        SoundTextTriggerDefinition[] triggers =
        [
            Contains("sword", "late", 5),
            Contains("sword", "clash", 1),
            Contains("sword", "disabled", 0),
            Contains("attacks", "alarm", 2),
            Contains("sword", "never", 9),
            Contains("nothing here", "miss", 3)
        ];
        triggers[1].AdditionalSoundEvents = ["", "metal"];
        triggers[2].Enabled = false;
        triggers[0].StopAfterMatch = true;

        // Traced by sequence: the disabled trigger at 0 is skipped; "clash" at 1 matches and adds
        // its extra events, dropping the empty name and keeping "metal"; "alarm" at 2 matches
        // "attacks"; "miss" at 3 finds nothing; "late" at 5 matches and has StopAfterMatch, so
        // "never" at 9 is not reached.
        Assert.Equal(["clash", "metal", "alarm", "late"], FrontierTextSoundDetector.EventsFor("Orc attacks with a sword", triggers));
    }

    [Fact]
    public void PersonalPackFilesComeFirstAndNamesCannotLeaveThePack()
    {
        string personal = Path.Combine(_folder, "personal"), installed = Path.Combine(_folder, "installed");
        Directory.CreateDirectory(Path.Combine(personal, "moo"));
        Directory.CreateDirectory(Path.Combine(installed, "moo", "doors"));
        File.WriteAllText(Path.Combine(installed, "moo", "sounds.json"), "{}");
        File.WriteAllText(Path.Combine(installed, "moo", "doors", "open.wav"), "");
        File.WriteAllText(Path.Combine(installed, "secret.wav"), "");

        // While the personal folder holds no manifest, the installed pack's one is chosen; once
        // the personal one is written it wins.
        Assert.Equal(Path.Combine(installed, "moo", "sounds.json"), SoundPackService.SessionManifestPath(personal, installed, "moo"));
        File.WriteAllText(Path.Combine(personal, "moo", "sounds.json"), "{}");
        File.WriteAllText(Path.Combine(personal, "moo", "open.wav"), "");
        Assert.Equal(Path.Combine(personal, "moo", "sounds.json"), SoundPackService.SessionManifestPath(personal, installed, "moo"));
        Assert.Equal(Path.Combine(personal, "moo", "open.wav"), SoundPackService.FindSoundFile(personal, installed, "moo", "open.wav"));
        // A name with a subfolder resolves inside the pack folder, here falling back to the
        // installed pack because the personal one lacks that file.
        Assert.Equal(Path.Combine(installed, "moo", "doors", "open.wav"), SoundPackService.FindSoundFile(personal, installed, "moo", "doors/open.wav"));
        Assert.Null(SoundPackService.FindSoundFile(personal, installed, "moo", "missing.wav"));
        // A parent-relative name and an absolute path outside the pack both give null even though
        // secret.wav exists.
        Assert.Null(SoundPackService.FindSoundFile(personal, installed, "moo", "../secret.wav"));
        Assert.Null(SoundPackService.FindSoundFile(personal, installed, "moo", Path.Combine(installed, "secret.wav")));
    }

    [Fact]
    public void SamplesPlayedAtHalfMasterVolumeAreHalved()
    {
        short[] samples = [0, 1000, -1000, 32766, -32768, 2];
        string path = Path.Combine(_folder, "tone.wav");
        WriteWave(path, samples);
        var player = new SoundEffectPlayer(new ClientConfiguration { MasterSoundVolumePercent = 50 });

        byte[]? played = player.Play(path);

        Assert.NotNull(played);
        // Each 16-bit sample is read back after the 44-byte header, so the returned buffer keeps
        // the input's layout; halving turns 1000 into 500, 32766 into 16383, -32768 into -16384
        // and 2 into 1.
        short[] result = Enumerable.Range(0, samples.Length).Select(index => BitConverter.ToInt16(played, 44 + index * 2)).ToArray();
        Assert.Equal(samples.Select(sample => (short)(sample / 2)), result);
    }

    [Fact]
    public void MutedConfigurationPlaysNothing()
    {
        string path = Path.Combine(_folder, "tone.wav");
        WriteWave(path, 1000, -1000);

        // Either SoundsMuted or AllAudioSilenced on its own is enough for Play to return null.
        Assert.Null(new SoundEffectPlayer(new ClientConfiguration { SoundsMuted = true }).Play(path));
        Assert.Null(new SoundEffectPlayer(new ClientConfiguration { AllAudioSilenced = true }).Play(path));
    }

    /// <summary>
    /// A mono 8000 Hz 16-bit PCM WAV file with a 44-byte header.
    /// </summary>
    internal static void WriteWave(string path, params short[] samples)
    {
        using var writer = new BinaryWriter(File.Create(path));
        // Header fields in order: RIFF size of 36 plus the data bytes, a 16-byte format chunk,
        // format 1 for PCM, one channel, 8000 samples per second, 16000 bytes per second (8000 ×
        // 2), 2-byte blocks, 16 bits per sample, then the data chunk size; char arrays are written
        // so no length prefix precedes the tags, as BinaryWriter.Write(string) would add.
        writer.Write("RIFF".ToCharArray());
        writer.Write(36 + samples.Length * 2);
        writer.Write("WAVEfmt ".ToCharArray());
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(8000);
        writer.Write(16000);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data".ToCharArray());
        writer.Write(samples.Length * 2);
        foreach (short sample in samples)
        {
            writer.Write(sample);
        }
    }
}
