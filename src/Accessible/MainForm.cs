using Frontier.Client.Models;
using Frontier.Client.Services;

namespace Frontier.Accessible;

public sealed class MainForm : Form
{
    public MainForm(ConfigurationStore store, ClientConfiguration configuration, Guid? requestedProfile, GameLogService? gameLog, IReadOnlyList<string> warnings) { }
}
