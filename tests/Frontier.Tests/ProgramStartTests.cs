/*
 * Archives a deferred sound pack's files into one zip on the desktop and drops the profiles that
 * use it, checked against a temporary folder tree holding an installed pack, a personal copy and a
 * legacy folder. The test runs the archive step, then catalog discovery and session adding, then
 * the archive step again. It shows that the installed pack folder stays yet yields no new profile,
 * and that the second run neither rewrites the archive nor changes the profiles.
 */
using System.IO.Compression;
using Frontier.Client.Models;
using Frontier.Client.Services;
using Xunit;

namespace Frontier.Tests;

public class ProgramStartTests
{
    [Fact]
    public async Task TwilightIsArchivedOnceAndItsSessionsLeaveForGood()
    {
        var temp = Path.Combine(Path.GetTempPath(), "frontier-" + Guid.NewGuid().ToString("N"));
        try
        {
            var installed = Path.Combine(temp, "Program", "Sounds");
            var personal = Path.Combine(temp, "LocalData", "Sample Studio", "TK Moo Client");
            var desktop = Path.Combine(temp, "Desktop");
            Directory.CreateDirectory(Path.Combine(installed, "twilight"));
            File.WriteAllText(Path.Combine(installed, "twilight", "pack.json"),
                "{\"id\":\"twilight\",\"version\":\"1.0\",\"connection\":{\"gameName\":\"Twilight\",\"host\":\"localhost\",\"port\":4000}}");
            Directory.CreateDirectory(Path.Combine(personal, "Sounds", "twilight"));
            File.WriteAllText(Path.Combine(personal, "Sounds", "twilight", "sounds.json"), "{}");
            var legacy = Path.Combine(temp, "LocalData", "FrontierClient", "soundpacks", "twilight");
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "old.wav"), "legacy");
            var kept = new ConnectionProfile { SoundPackId = "other" };
            // The first profile names the pack "Twilight" while the pack id is "twilight", so its
            // removal shows the match ignores case.
            var configuration = new ClientConfiguration { Profiles = [new ConnectionProfile { SoundPackId = "Twilight" }, kept] };

            await DeferredTwilightSupport.ArchiveAsync(configuration, installed, personal, desktop);
            GamePackCatalog.AddNewPackSessions(configuration, GamePackCatalog.Discover(installed).Packs);

            var archive = Assert.Single(Directory.GetFiles(desktop));
            using (var zip = ZipFile.OpenRead(archive))
            {
                // Each entry is prefixed by the folder it came from, which keeps files of the same
                // pack from the three places apart inside the archive.
                Assert.Equal(["installed/pack.json", "legacy/old.wav", "personal/sounds.json"], zip.Entries.Select(e => e.FullName).OrderBy(n => n));
            }
            Assert.Equal([kept], configuration.Profiles);
            Assert.True(Directory.Exists(Path.Combine(installed, "twilight")));

            var written = File.GetLastWriteTimeUtc(archive);
            await DeferredTwilightSupport.ArchiveAsync(configuration, installed, personal, desktop);
            // An equal write time shows the second call left the existing archive as it was.
            Assert.Equal(written, File.GetLastWriteTimeUtc(archive));
            Assert.Equal([kept], configuration.Profiles);
        }
        finally
        {
            Directory.Delete(temp, true);
        }
    }
}
