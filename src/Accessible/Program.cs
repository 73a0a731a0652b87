/*
 * Starts the application: loads and prepares the configuration, then runs the main window. Main
 * blocks on InitializeConfigurationAsync through Task.Run, so migration, loading, pack discovery
 * and saving all finish before any form exists. RunClient then reads an optional "--profile
 * <guid>" argument and starts MainForm with the configuration and the pack warnings.
 */
using Frontier.Client.Models;
using Frontier.Client.Services;

namespace Frontier.Accessible;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        var configurationStore = ConfigurationStore.CreateDefault();
        var (configuration, packWarnings) = Task.Run(() => InitializeConfigurationAsync(configurationStore)).GetAwaiter().GetResult();
        RunClient(configurationStore, configuration, packWarnings);
    }

    private static async Task<(ClientConfiguration Configuration, IReadOnlyList<string> PackWarnings)> InitializeConfigurationAsync(ConfigurationStore configurationStore)
    {
        // Legacy sound files are copied before the configuration loads. The new pack sessions are
        // added after the archive step, and the result is saved once before returning.
        MigrateLegacyPersonalSounds();
        var configuration = await configurationStore.LoadAsync();
        await DeferredTwilightSupport.ArchiveAsync(
            configuration,
            Path.Combine(AppContext.BaseDirectory, "Sounds"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sample Studio", "TK Moo Client"),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        var packs = GamePackCatalog.Discover(Path.Combine(AppContext.BaseDirectory, "Sounds"));
        GamePackCatalog.AddNewPackSessions(configuration, packs.Packs);
        await configurationStore.SaveAsync(configuration);
        return (configuration, packs.Warnings);
    }

    private static void RunClient(
        ConfigurationStore configurationStore,
        ClientConfiguration configuration,
        IReadOnlyList<string> warnings)
    {
        Guid? requested = null;
        var args = Environment.GetCommandLineArgs();
        // Scanning starts at index 1 because index 0 is the program path. The bound keeps args[i +
        // 1] in range. A flag with an invalid GUID is skipped and the scan goes on, so in
        // "--profile x --profile <guid>" the second value is used.
        for (var i = 1; i + 1 < args.Length; i++)
            if (args[i].Equals("--profile", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(args[i + 1], out var id)) { requested = id; break; }
        Application.Run(new MainForm(
            configurationStore, configuration, requested, null, warnings));
    }

    private static void MigrateLegacyPersonalSounds()
    {
        var personal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var oldDirectory = Path.Combine(personal, "FrontierClient", "soundpacks");
        var newDirectory = Path.Combine(personal, "Sample Studio", "TK Moo Client", "Sounds");
        // Files are copied and never moved or overwritten, and existing destination files are
        // skipped, so running this again copies only files not yet present.
        if (!Directory.Exists(oldDirectory)) return;
        foreach (var sourcePath in Directory.EnumerateFiles(oldDirectory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(oldDirectory, sourcePath);
            // Anything under a "twilight" folder at the top of the old directory is left out.
            if (relative.StartsWith($"twilight{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)) continue;
            var destinationPath = Path.GetFullPath(Path.Combine(newDirectory, relative));
            var root = Path.GetFullPath(newDirectory) + Path.DirectorySeparatorChar;
            // A destination that resolves outside the new directory is skipped. The trailing
            // separator on root stops a sibling folder with a longer name from matching.
            if (!destinationPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
            if (File.Exists(destinationPath)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            File.Copy(sourcePath, destinationPath);
        }
    }
}
