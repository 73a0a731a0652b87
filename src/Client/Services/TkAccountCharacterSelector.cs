/*
 * Watches server output after login for an account menu and picks the numbered entry to send.
 * Begin arms it for 30 seconds. Process is then fed raw text chunks, joins them into lines and,
 * once a menu header appears, collects numbered entries. It returns a result as soon as the
 * desired character appears, or when the menu ends, and resets itself after producing a result.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Frontier.Client.Services;

public sealed record CharacterSelectionResult(string? Command, string Message);

public sealed class TkAccountCharacterSelector
{
    private readonly StringBuilder _partialLine = new();
    private readonly List<(string Number, string Character)> _characters = [];
    private string _desiredCharacter = string.Empty;
    private bool _collecting;
    private bool _active;
    private bool _accountActionMenu;
    private DateTimeOffset _expiresAt;

    public void Begin(string? desiredCharacter = null)
    {
        _partialLine.Clear();
        _characters.Clear();
        _desiredCharacter = desiredCharacter?.Trim() ?? string.Empty;
        _collecting = false;
        _active = true;
        _accountActionMenu = false;
        _expiresAt = DateTimeOffset.UtcNow.AddSeconds(30);
    }

    public void Reset()
    {
        _partialLine.Clear();
        _characters.Clear();
        _desiredCharacter = string.Empty;
        _collecting = false;
        _active = false;
        _accountActionMenu = false;
    }

    public CharacterSelectionResult? Process(string text)
    {
        if (!_active || string.IsNullOrEmpty(text)) return null;
        // Expiry is checked only when text arrives, 30 seconds after Begin.
        if (DateTimeOffset.UtcNow > _expiresAt)
        {
            Reset();
            return null;
        }

        _partialLine.Append(text);
        var content = _partialLine.ToString().Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = content.Split('\n');
        _partialLine.Clear();
        // The unfinished tail is kept for the next call. For example, 'Choose a character:\n1. Al'
        // processes the header and holds '1. Al'.
        if (!content.EndsWith('\n')) _partialLine.Append(lines[^1]);
        var completeLineCount = content.EndsWith('\n') ? lines.Length : lines.Length - 1;
        for (var i = 0; i < completeLineCount; i++)
        {
            // On a result, the remaining lines of this chunk are ignored, because Reset has
            // already cleared the state.
            if (ProcessLine(lines[i]) is { } result) return result;
        }
        return null;
    }

    private CharacterSelectionResult? ProcessLine(string line)
    {
        var clean = line.Trim();
        if (!_collecting)
        {
            if (clean.Equals("Choose a character:", StringComparison.OrdinalIgnoreCase) ||
                clean.Equals("Choose an account action:", StringComparison.OrdinalIgnoreCase))
            {
                _collecting = true;
                // An account-action menu lists entries as 'Connect to name', so CharacterFromLabel
                // reads labels differently there.
                _accountActionMenu = clean.Equals("Choose an account action:", StringComparison.OrdinalIgnoreCase);
            }
            return null;
        }

        var match = NumberedChoicePattern().Match(clean);
        if (match.Success)
        {
            var number = match.Groups[1].Value;
            var label = match.Groups[2].Value.Trim();
            var character = CharacterFromLabel(label);
            if (character is not null)
            {
                _characters.Add((number, character));
                // A match on the desired name wins immediately, without waiting for the menu to
                // finish.
                if (_desiredCharacter.Length > 0 && character.Equals(_desiredCharacter, StringComparison.OrdinalIgnoreCase))
                {
                    Reset();
                    return new(number, $"Signing in as {character}.");
                }
                return null;
            }
            if (label.Equals("cancel", StringComparison.OrdinalIgnoreCase)) return CompleteMenu();
            return null;
        }

        // A 'cancel' entry or a number prompt marks the end of the menu.
        if (clean.StartsWith("Type a number", StringComparison.OrdinalIgnoreCase) ||
            clean.StartsWith("Enter a number", StringComparison.OrdinalIgnoreCase))
        {
            return CompleteMenu();
        }
        return null;
    }

    private string? CharacterFromLabel(string label)
    {
        if (_accountActionMenu)
        {
            const string prefix = "Connect to ";
            return label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? label[prefix.Length..].Trim() : null;
        }
        // In a character menu, cancel entries and labels containing 'create' are not characters.
        return label.Equals("cancel", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("create", StringComparison.OrdinalIgnoreCase)
            ? null : label;
    }

    private CharacterSelectionResult CompleteMenu()
    {
        // A copy is taken first because Reset clears the list and the desired name.
        var characters = _characters.ToArray();
        var desired = _desiredCharacter;
        Reset();
        // A single listed character is chosen even when a different desired name was given. For
        // example, wanting 'Bob' when only 'Ann' is listed signs in as Ann.
        if (characters.Length == 1)
            return new(characters[0].Number, $"Signing in as {characters[0].Character}.");
        return new(null, desired.Length > 0
            ? $"The account menu did not contain {desired}. Choose a character manually."
            : characters.Length == 0
                ? "The account menu listed no characters. Choose a character manually."
                : "This account has multiple characters. Choose a character manually.");
    }

    /// <summary>
    /// Captures the number and the label, so '12.  Connect to Ann' gives '12' and 'Connect to Ann'.
    /// </summary>
    private static readonly Regex NumberedChoiceRegex = new(@"^(\d+)\.\s+(.+)$", RegexOptions.CultureInvariant);
    private static Regex NumberedChoicePattern() => NumberedChoiceRegex;
}
