/*
 * Writes game text to plain-text log files. Start sets the game and character folder names; Append
 * strips terminal escape sequences and control characters and writes each completed line to a
 * per-day file; Stop or Dispose writes out any trailing partial line and ends the session. One
 * lock guards all state, and text appended while no session is started is dropped.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Frontier.Client.Services;

public sealed class GameLogService : IDisposable
{
    private static readonly Regex CsiPattern = new(@"\x1b\[[0-?]*[ -/]*[@-~]", RegexOptions.Compiled);
    private static readonly Regex OscPattern = new(@"\x1b\][^\x07\x1b]*(?:\x07|\x1b\\)", RegexOptions.Compiled);
    private readonly object _gate = new();
    /// <summary>
    /// Holds the text after the last newline until a later newline, Start or Stop writes it out.
    /// </summary>
    private readonly StringBuilder _pending = new();
    private string? _gameName;
    private string? _characterName;
    /// <summary>
    /// The hour of the last line written, used to decide whether a new hour header is needed; it is
    /// cleared on Start and Stop, so the first line of each session always gets a header.
    /// </summary>
    private DateTime? _lastHour;

    public GameLogService(string? logsRoot = null)
    {
        LogsRoot = logsRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "Lantern Works", "TK Moo Client", "Logs");
    }

    public string LogsRoot { get; }

    public void Start(string gameName) => Start(gameName, "Unnamed Character");

    public void Start(string gameName, string characterName)
    {
        lock (_gate)
        {
            // Flushing before the names change sends a leftover partial line to the previous
            // session's folder.
            FlushPending(DateTime.Now);
            _gameName = SanitizeFolderName(gameName);
            _characterName = SanitizeFolderName(characterName);
            _lastHour = null;
        }
    }

    public void Append(string text, DateTime? localTime = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        lock (_gate)
        {
            if (_gameName is null) return;
            var now = localTime ?? DateTime.Now;
            var clean = OscPattern.Replace(CsiPattern.Replace(text, string.Empty), string.Empty)
                .Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (var character in clean)
            {
                // A newline ends the line. Tab is kept, and any other control character, including
                // an escape left behind by the patterns, is dropped.
                if (character == '\n') { WriteLine(_pending.ToString(), now); _pending.Clear(); }
                else if (character == '\t' || !char.IsControl(character)) _pending.Append(character);
            }
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            FlushPending(DateTime.Now);
            _gameName = null;
            _characterName = null;
            _lastHour = null;
        }
    }

    private void FlushPending(DateTime now)
    {
        if (_pending.Length == 0 || _gameName is null) return;
        WriteLine(_pending.ToString(), now);
        _pending.Clear();
    }

    private void WriteLine(string line, DateTime now)
    {
        if (_gameName is null || _characterName is null) return;
        var monthName = now.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
        var fileName = now.ToString("MMMM d yyyy", CultureInfo.CurrentCulture) + ".txt";
        var directory = Path.Combine(LogsRoot, _gameName, _characterName, monthName);
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, fileName);
        // The hour key includes the date. Lines at 9:59 and 10:01 get a 10:00 header before the
        // second, and the same hour on another day also gets a new header.
        var hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
        var output = new StringBuilder();
        if (_lastHour != hour)
        {
            output.Append("----- ").Append(now.ToString("h:00 tt", CultureInfo.CurrentCulture)).AppendLine(" -----");
            _lastHour = hour;
        }
        output.AppendLine(line);
        File.AppendAllText(file, output.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Replaces each character not allowed in file names with '_' and then trims, so 'A/B ' becomes
    /// 'A_B'; a name that ends up empty becomes 'Other Games'.
    /// </summary>
    private static string SanitizeFolderName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim();
        return clean.Length == 0 ? "Other Games" : clean;
    }

    public void Dispose() => Stop();
}
