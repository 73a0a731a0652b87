/*
 * Turns a typed line into alias output. Validate checks an alias's name and command template.
 * Expand looks up the line's first word among character aliases, then game aliases, and fills the
 * template's $ tokens from the rest of the line. Expand revalidates whatever alias it finds, so a
 * definition that skipped Validate still yields an error rather than text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Frontier.Client.Models;

namespace Frontier.Client.Services;

public static class AliasService
{
    /// <summary>
    /// Allows 1 to 48 characters: a letter followed by up to 47 letters, digits, underscores or
    /// hyphens.
    /// </summary>
    private static readonly Regex NameRegex = new("^[A-Za-z][A-Za-z0-9_-]{0,47}$", RegexOptions.CultureInvariant);
    private static Regex NamePattern() => NameRegex;

    /// <summary>
    /// The final dot catches any other character after a dollar, such as $0 or $x, so Validate can
    /// reject it. A lone $ at the very end of a command is not matched and stays literal.
    /// </summary>
    private static readonly Regex ParameterRegex = new(@"\$(?:\$|\*|[1-9]|.)", RegexOptions.CultureInvariant);
    private static Regex ParameterPattern() => ParameterRegex;

    private static readonly Regex ArgumentRegex = new("\"[^\"]*\"|'[^']*'|[^\\s]+", RegexOptions.CultureInvariant);
    private static Regex ArgumentPattern() => ArgumentRegex;

    public static string Validate(AliasDefinition alias)
    {
        if (string.IsNullOrEmpty(alias.Name) || !NamePattern().IsMatch(alias.Name))
        {
            return "Use an alias name beginning with a letter, followed by letters, digits, hyphens or underscores.";
        }
        if (string.IsNullOrWhiteSpace(alias.Command))
        {
            return "Enter the command this alias should send.";
        }
        // Carriage return and line feed count as control characters, so this keeps the command on
        // one line.
        if (alias.Command.Any(char.IsControl))
        {
            return "An alias must contain one command on one line.";
        }
        foreach (Match match in ParameterPattern().Matches(alias.Command))
        {
            if (match.Value is "$$" or "$*" || match.Value[^1] is >= '1' and <= '9')
            {
                continue;
            }
            return "Use $* for all arguments, $1 through $9 for words, and $$ for a dollar sign.";
        }
        return null;
    }

    public static AliasExpansion Expand(
        string input,
        IEnumerable<AliasDefinition> gameAliases,
        IEnumerable<AliasDefinition> characterAliases)
    {
        string trimmed = input.TrimStart();
        int split = trimmed.IndexOfAny([' ', '\t']);
        string name = split < 0 ? trimmed : trimmed[..split];
        // A first word starting with a slash is returned unchanged and never looked up as an
        // alias.
        if (name.StartsWith('/'))
        {
            return new AliasExpansion(false, input, null);
        }

        // Character aliases shadow game aliases of the same name, compared without case.
        AliasDefinition alias = characterAliases.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? gameAliases.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (alias is null || !alias.Enabled)
        {
            return new AliasExpansion(false, input, null);
        }
        string error = Validate(alias);
        if (error is not null)
        {
            return new AliasExpansion(true, input, error);
        }
        if (input.Contains('\r') || input.Contains('\n'))
        {
            return new AliasExpansion(true, input, "Alias arguments must be on one line.");
        }

        string arguments = split < 0 ? string.Empty : trimmed[(split + 1)..].Trim();
        // Surrounding quotes are stripped, so greet "Ann Lee" 'x' gives the words Ann Lee and x,
        // while $* still receives the quotes.
        string[] words = [.. ArgumentPattern().Matches(arguments).Cast<Match>()
            .Select(m => m.Value.Length > 1 && m.Value[0] is '"' or '\'' && m.Value[^1] == m.Value[0] ? m.Value[1..^1] : m.Value)];
        string missing = null;
        // For command say $1 costs $$5 and input greet Bob, the result is say Bob costs $5.
        string result = ParameterPattern().Replace(alias.Command, match =>
        {
            if (match.Value == "$$")
            {
                return "$";
            }
            if (match.Value == "$*")
            {
                return arguments;
            }
            int index = match.Value[^1] - '1';
            if (index < 0 || index >= words.Length)
            {
                // Only the last missing argument is reported; its token becomes empty and
                // replacement carries on.
                missing = $"Alias {alias.Name} needs argument {index + 1}.";
                return string.Empty;
            }
            return words[index];
        });
        return new AliasExpansion(true, result, missing);
    }
}
