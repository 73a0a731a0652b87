/*
 * Parses MCP out-of-band traffic mixed into a game connection's text. Process splits each chunk
 * into lines and holds back a trailing partial line that could still become an out-of-band or
 * quoted line. HandleLine hides out-of-band lines, strips the quote prefix and gathers legacy edit
 * bodies. Out-of-band lines either answer the handshake, which sets the session key, start keyed
 * messages that complete at once or wait for tagged multiline data, or close such a message.
 * Dispatch then turns simpleedit content messages into requests, and BuildSimpleEditSet needs the
 * key from a completed handshake.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Frontier.Client.Services;

public sealed record SimpleEditRequest(
    string Package,
    string Reference,
    string Name,
    string Type,
    IReadOnlyList<string> Content,
    string? LegacyUploadCommand = null)
{
    public string? GameUploadCommand =>
        !string.IsNullOrWhiteSpace(LegacyUploadCommand) ? LegacyUploadCommand :
        Type.Equals("moo-code", StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(Reference) && !Reference.Contains('\r') && !Reference.Contains('\n')
            ? $"@program {Reference.Trim()}"
            : null;
}

/// <summary>
/// Holds the text to show, the lines to send back to the server and the edit requests, all gathered
/// from one Process call.
/// </summary>
public sealed record McpProcessResult(
    string DisplayText,
    IReadOnlyList<string> Responses,
    IReadOnlyList<SimpleEditRequest> EditRequests);

/// <summary>
/// MCP 2.1 on one connection's text: hides out-of-band lines, answers the server's handshake and
/// turns edit messages into SimpleEditRequests. One instance must see every chunk in order.
/// </summary>
public sealed class McpSession
{
    private const string OutOfBand = "#$#";
    private const string Quote = "#$\"";
    private const string SimpleEdit = "dns-org-mud-moo-simpleedit";
    private static readonly Version Supported = new(2, 1);
    /// <summary>
    /// \G anchors each match where the previous one ended, so arguments must follow one another
    /// without gaps. A value is either a quoted string with backslash escapes or a run of
    /// characters without spaces or quotes.
    /// </summary>
    private static readonly Regex Argument = new(@"\G\s*([^\s:]+):\s*(""(?:[^""\\]|\\.)*""|[^\s""]*)", RegexOptions.Compiled);
    /// <summary>
    /// The name is matched lazily, up to the whitespace before "upload:", and the upload command is
    /// the rest of the line.
    /// </summary>
    private static readonly Regex LegacyEdit = new(@"^edit\s+name:\s*(.*?)\s+upload:\s*(.*)$", RegexOptions.Compiled);

    private readonly bool _enableSimpleEdit;
    // Multiline messages still receiving "#$#* TAG" lines, by data tag.
    private readonly Dictionary<string, PendingMessage> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Keeps the trailing partial line from the previous chunk, which might still start with an
    /// out-of-band or quote marker; it is prepended to the next chunk.
    /// </summary>
    private string _held = string.Empty;
    /// <summary>
    /// True after part of a line has been displayed without its newline; the rest of that line is
    /// then displayed as it is, without marker checks.
    /// </summary>
    private bool _midLine;
    /// <summary>
    /// Set while a legacy edit's body is being collected: complete lines go into it instead of the
    /// display, and partial lines are held.
    /// </summary>
    private PendingLegacyEdit? _legacyEdit;
    /// <summary>
    /// Null until a supported handshake arrives; messages that carry any other key are ignored.
    /// </summary>
    private string? _key;

    public McpSession(bool enableSimpleEdit) => _enableSimpleEdit = enableSimpleEdit;

    public McpProcessResult Process(string text)
    {
        var display = new StringBuilder();
        var responses = new List<string>();
        var requests = new List<SimpleEditRequest>();
        // Joining the held text to the new chunk lets a line split across chunks be judged whole.
        var buffer = _held + text;
        _held = string.Empty;

        for (var start = 0; start < buffer.Length;)
        {
            var newline = buffer.IndexOf('\n', start);
            // The part includes its newline when there is one; otherwise it is the rest of the
            // buffer.
            var part = newline < 0 ? buffer.Substring(start) : buffer.Substring(start, newline + 1 - start);
            start += part.Length;
            if (_midLine || (newline < 0 && _legacyEdit is null && !MayBeOutOfBand(part)))
            {
                // Shown at once: the rest of a line already partly shown (never at a line start),
                // or a partial line that cannot become out-of-band.
                display.Append(part);
                // Set only when the part had no newline; a part that ends its line brings back the
                // checks at the next line start.
                _midLine = newline < 0;
            }
            else if (newline < 0)
            {
                // Held until a later chunk completes the line. For example, a chunk ending in "#$"
                // could still become "#$#mcp ...", so it is not shown yet.
                _held = part;
            }
            else
            {
                HandleLine(part, display, responses, requests);
            }
        }

        return new McpProcessResult(display.ToString(), responses, requests);
    }

    public IEnumerable<string> BuildSimpleEditSet(SimpleEditRequest request, string content)
    {
        var key = _key ?? throw new InvalidOperationException("MCP has not been negotiated.");
        // A fresh data tag ties the -set header to its content lines and to the closing line.
        var tag = NewToken();
        var lines = new List<string>
        {
            $"{OutOfBand}{SimpleEdit}-set {key} reference: {Encode(request.Reference, true)} type: {Encode(request.Type)} content*: \"\" _data-tag: {tag}"
        };
        // Line endings are normalized first so that \r\n, a lone \r and \n each split once. For
        // example, "a\r\nb" gives the lines a and b, and a trailing newline gives a final empty
        // line.
        foreach (var line in content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            lines.Add($"{OutOfBand}* {tag} content: {line}");
        }
        lines.Add($"{OutOfBand}: {tag}");
        return lines;
    }

    /// <summary>
    /// True when the partial line already starts with a marker or is still a prefix of one; for
    /// example, "#$" qualifies but "#x" does not.
    /// </summary>
    private static bool MayBeOutOfBand(string partial) =>
        Starts(partial, OutOfBand) || Starts(partial, Quote) || Starts(OutOfBand, partial) || Starts(Quote, partial);

    private static bool Starts(string text, string prefix) => text.StartsWith(prefix, StringComparison.Ordinal);

    private void HandleLine(string full, StringBuilder display, List<string> responses, List<SimpleEditRequest> requests)
    {
        // Only the line ending is removed, and it is restored to the display exactly as received.
        var endingLength = full.EndsWith("\r\n", StringComparison.Ordinal) ? 2 : 1;
        var line = full.Substring(0, full.Length - endingLength);

        if (Starts(line, OutOfBand))
        {
            // Out-of-band lines are never displayed, even when they are ignored.
            HandleOutOfBand(line.Substring(OutOfBand.Length), responses, requests);
            return;
        }

        var quoted = Starts(line, Quote);
        if (quoted)
        {
            // The prefix is removed before display, and a quoted "." does not end a legacy edit.
            line = line.Substring(Quote.Length);
        }

        if (_legacyEdit is { } edit)
        {
            if (!quoted && line == ".")
            {
                // Legacy edits carry no reference; the upload command from the header is kept as
                // LegacyUploadCommand.
                requests.Add(new SimpleEditRequest(SimpleEdit, string.Empty, edit.Name, "moo-code", edit.Lines, edit.Upload));
                _legacyEdit = null;
            }
            else
            {
                edit.Lines.Add(line);
            }
            return;
        }

        display.Append(line).Append(full, full.Length - endingLength, endingLength);
    }

    private void HandleOutOfBand(string body, List<string> responses, List<SimpleEditRequest> requests)
    {
        if (Starts(body, "* "))
        {
            // "#$#* TAG key: value": the value is the rest of the line after one space.
            var (tag, line) = SplitWord(body.Substring(2));
            // colon > 0 requires a nonempty key. Lines for unknown tags, or for keys not declared
            // multiline, are dropped.
            var colon = line.IndexOf(':');
            if (colon > 0 && _pending.TryGetValue(tag, out var message)
                && message.Multiline.TryGetValue(line.Substring(0, colon).Trim(), out var lines))
            {
                var value = line.Substring(colon + 1);
                // Only the one separator space is removed, so the value keeps its indentation.
                lines.Add(Starts(value, " ") ? value.Substring(1) : value);
            }
        }
        else if (Starts(body, ": "))
        {
            var tag = body.Substring(2).Trim();
            if (_pending.TryGetValue(tag, out var message))
            {
                // The tag is removed before dispatch, so a repeated closing line does nothing.
                _pending.Remove(tag);
                Dispatch(message, requests);
            }
        }
        else
        {
            var (name, remainder) = SplitWord(body);
            // An empty name means the body began with a space, as in "#$# edit ...".
            if (name.Length == 0)
            {
                // The older "#$# edit name: N upload: CMD"; its content follows as plain lines up to ".".
                var match = LegacyEdit.Match(remainder);
                // The edit is accepted only with editing enabled and a nonblank upload command.
                // Otherwise the line is dropped and the lines after it display normally.
                if (_enableSimpleEdit && match.Success && match.Groups[2].Value.Trim().Length > 0)
                {
                    _legacyEdit = new PendingLegacyEdit(Unquote(match.Groups[1].Value.Trim()), Unquote(match.Groups[2].Value.Trim()));
                }
            }
            else if (name.Equals("mcp", StringComparison.OrdinalIgnoreCase))
            {
                Handshake(remainder, responses);
            }
            else
            {
                StartMessage(name, remainder, requests);
            }
        }
    }

    private void Handshake(string text, List<string> responses)
    {
        // The server offers versions "version" to "to"; 2.1 must lie within them.
        var arguments = ParseArguments(text);
        // Malformed arguments, or a missing or unparsable version, end the handshake quietly and
        // leave the key unset.
        if (arguments is null || !arguments.TryGetValue("version", out var low) || !Version.TryParse(low, out var min))
        {
            return;
        }
        // Without "to", the range is the single version given. For example, 1.0 to 2.1 is
        // accepted, while 2.2, or 2.0 alone, is rejected.
        var max = arguments.TryGetValue("to", out var high) && Version.TryParse(high, out var parsed) ? parsed : min;
        if (min > Supported || max < Supported)
        {
            return;
        }

        // A new key replaces any earlier one, so messages keyed to the old key are ignored from
        // then on.
        _key = NewToken();
        responses.Add($"{OutOfBand}mcp authentication-key: {_key} version: 2.1 to: 2.1");
        responses.Add($"{OutOfBand}mcp-negotiate-can {_key} package: mcp-negotiate min-version: 1.0 max-version: 2.0");
        if (_enableSimpleEdit)
        {
            responses.Add($"{OutOfBand}mcp-negotiate-can {_key} package: {SimpleEdit} min-version: 1.0 max-version: 1.0");
        }
        responses.Add($"{OutOfBand}mcp-negotiate-end {_key}");
    }

    private void StartMessage(string name, string text, List<SimpleEditRequest> requests)
    {
        var (key, remainder) = SplitWord(text);
        // Messages that arrive before the handshake, carry another key or have malformed arguments
        // are dropped.
        if (_key is null || key != _key || ParseArguments(remainder) is not { } arguments)
        {
            return;
        }

        var message = new PendingMessage(name, arguments);
        foreach (var multiline in arguments.Keys.Where(k => k.EndsWith("*", StringComparison.Ordinal)))
        {
            // Each key ending in "*" declares a multiline value whose lines arrive later under the
            // data tag; for example, content* is stored as content.
            message.Multiline[multiline.TrimEnd('*')] = [];
        }

        if (message.Multiline.Count == 0)
        {
            Dispatch(message, requests);
        }
        else if (arguments.TryGetValue("_data-tag", out var tag) && tag.Length > 0)
        {
            // A later message with the same tag replaces the pending one. A multiline message
            // without a nonempty tag is discarded.
            _pending[tag] = message;
        }
    }

    private void Dispatch(PendingMessage message, List<SimpleEditRequest> requests)
    {
        // Only simpleedit content messages become requests, and only with editing enabled; every
        // other message completes quietly.
        if (!_enableSimpleEdit || !message.Name.Equals(SimpleEdit + "-content", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        string Value(string key) => message.Values.TryGetValue(key, out var value) ? value : string.Empty;
        message.Multiline.TryGetValue("content", out var content);
        // Missing fields become empty strings, a missing or empty type becomes "string", and
        // missing content becomes an empty list.
        requests.Add(new SimpleEditRequest(SimpleEdit, Value("reference"), Value("name"), Value("type") is { Length: > 0 } type ? type : "string", content ?? []));
    }

    private static (string Word, string Remainder) SplitWord(string text)
    {
        var space = text.IndexOf(' ');
        // Spaces after the first are skipped; for example, "mcp  version: 2.1" gives "mcp" and
        // "version: 2.1".
        return space < 0 ? (text, string.Empty) : (text.Substring(0, space), text.Substring(space + 1).TrimStart(' '));
    }

    // "key: value key: \"quoted \\\" value\"" with keys case-insensitive; null when malformed.
    private static Dictionary<string, string>? ParseArguments(string text)
    {
        // Keys are compared without case, and a repeated key keeps its last value.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var end = 0;
        foreach (Match match in Argument.Matches(text))
        {
            result[match.Groups[1].Value] = Unquote(match.Groups[2].Value);
            end = match.Index + match.Length;
        }
        // Nonblank text left after the last contiguous match makes the whole list malformed, while
        // empty text gives an empty dictionary.
        return text.Substring(end).Trim().Length == 0 ? result : null;
    }

    /// <summary>
    /// Only a value wrapped in quotes is unescaped: each backslash is dropped and the character
    /// after it is kept, so the quoted text a\"b becomes a"b.
    /// </summary>
    private static string Unquote(string value) =>
        value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"'
            ? Regex.Replace(value.Substring(1, value.Length - 2), @"\\(.)", "$1")
            : value;

    /// <summary>
    /// A value stays bare only when quoting is not forced, it is nonempty and every character is
    /// printable ASCII other than space, quote, colon, star or backslash. Otherwise it is quoted,
    /// with backslashes and quotes escaped.
    /// </summary>
    private static string Encode(string value, bool quote = false) =>
        !quote && value.Length > 0 && value.All(c => c is > ' ' and < '\x7f' and not ('"' or ':' or '*' or '\\'))
            ? value
            : "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Gives sixteen lowercase hex digits from eight random bytes; the result serves as both
    /// session key and data tag.
    /// </summary>
    private static string NewToken()
    {
        var bytes = new byte[8];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(bytes);
        }
        return string.Concat(bytes.Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// Values holds every argument as parsed, with multiline keys still carrying their star.
    /// Multiline collects the data lines for each declared key.
    /// </summary>
    private sealed record PendingMessage(string Name, Dictionary<string, string> Values)
    {
        public Dictionary<string, List<string>> Multiline { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed record PendingLegacyEdit(string Name, string Upload)
    {
        public List<string> Lines { get; } = [];
    }
}
