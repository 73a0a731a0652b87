namespace Frontier.Accessible;

/// <summary>
/// What the generated ApplicationConfiguration does on .NET 6 and later, written out for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
