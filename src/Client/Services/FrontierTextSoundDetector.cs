using System.Text;
using System.Text.RegularExpressions;
using Frontier.Client.Models;

namespace Frontier.Client.Services;

/// <summary>
/// Decides which sound events an incoming line of game text raises.
/// </summary>
public static class FrontierTextSoundDetector
{
    /// <summary>
    /// A pattern that takes longer than this on one line counts as not matching, so that it
    /// cannot hang the window.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Whether the line matches the trigger's pattern under its match type. A bad regular
    /// expression matches nothing; an unknown match type behaves as "exact line".
    /// </summary>
    public static bool Matches(string line, SoundTextTriggerDefinition trigger)
    {
        string text = line ?? string.Empty;
        if (!trigger.PreserveWhitespace)
        {
            text = text.Trim();
        }
        string pattern = trigger.Pattern ?? string.Empty;
        StringComparison comparison = trigger.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        switch (trigger.MatchType?.Trim().ToLowerInvariant())
        {
            case "starts with":
                return text.StartsWith(pattern, comparison);
            case "ends with":
                return text.EndsWith(pattern, comparison);
            case "contains":
                return text.IndexOf(pattern, comparison) >= 0;
            case "wildcard":
                return RegexMatches(text, WildcardToRegex(pattern), trigger.IgnoreCase, RegexOptions.Singleline);
            case "regular expression":
                return RegexMatches(text, pattern, trigger.IgnoreCase, RegexOptions.None);
            default:
                return string.Equals(text, pattern, comparison);
        }
    }

    /// <summary>
    /// The events for one line: enabled triggers in Sequence order, each match giving its
    /// SoundEvent and then its AdditionalSoundEvents, stopping after a match with StopAfterMatch.
    /// </summary>
    public static IReadOnlyList<string> EventsFor(string line, IEnumerable<SoundTextTriggerDefinition> triggers)
    {
        var events = new List<string>();
        // OrderBy is stable, so triggers with the same Sequence keep their list order.
        foreach (SoundTextTriggerDefinition trigger in triggers.Where(item => item is { Enabled: true }).OrderBy(item => item.Sequence))
        {
            if (!Matches(line, trigger))
            {
                continue;
            }
            IEnumerable<string> names = [trigger.SoundEvent, .. trigger.AdditionalSoundEvents ?? []];
            events.AddRange(names.Where(name => !string.IsNullOrWhiteSpace(name)));
            if (trigger.StopAfterMatch)
            {
                break;
            }
        }
        return events;
    }

    /// <summary>
    /// "*" stands for any run of characters and "?" for one; the whole line must match.
    /// </summary>
    private static string WildcardToRegex(string pattern)
    {
        var builder = new StringBuilder(@"\A");
        foreach (char character in pattern)
        {
            builder.Append(character switch
            {
                '*' => ".*",
                '?' => ".",
                _ => Regex.Escape(character.ToString())
            });
        }
        return builder.Append(@"\z").ToString();
    }

    private static bool RegexMatches(string text, string pattern, bool ignoreCase, RegexOptions options)
    {
        options |= RegexOptions.CultureInvariant | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        try
        {
            // The static method caches the parsed expression, so a trigger is not parsed per line.
            return Regex.IsMatch(text, pattern, options, RegexTimeout);
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }
}
