using Frontier.Client.Models;
namespace Frontier.Client.Services;
// Placeholder, being written.
public static class FrontierTextSoundDetector { public static bool Matches(string line, SoundTextTriggerDefinition t) => false; }
