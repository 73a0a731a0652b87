// Stand-in game server for running the client on this machine. Not a real game: it listens on
// 127.0.0.1 only and gives the client something to talk to: telnet with a GMCP offer, MCP 2.1
// with simpleedit, a character menu and a few commands.
//
// Run: dotnet run --project stubs/moo-server -- [PORT]      (default port 7777)
// Accounts: guest/guest (character Guest), bob/secret (characters Bob and Robert, from a menu).
// Commands once signed in: say TEXT (or "TEXT), look, @edit NAME, @program REF (lines, then "."),
// @play [EVENT] (GMCP Frontier.Sound.Play, default "bell"), help, quit. Anything else is echoed.

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 7777;
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Stand-in game server listening on 127.0.0.1:{port}");
for (var id = 1; ; id++)
{
    var session = new Session(await listener.AcceptTcpClientAsync(), id);
    _ = Task.Run(session.RunAsync);
}

sealed class Session(TcpClient client, int id)
{
    const byte Iac = 255, Will = 251, Wont = 252, Do = 253, Dont = 254, Sb = 250, Se = 240, Gmcp = 201;
    const string Esc = "\u001b[", Tips = "Try: say hello, look, @edit #1:look, @edit notes, @play bell, quit.";

    static readonly Dictionary<string, (string Password, string[] Characters)> Accounts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["guest"] = ("guest", ["Guest"]),
        ["bob"] = ("secret", ["Bob", "Robert"]),
    };

    // Texts for @edit, shared by all connections.
    static readonly ConcurrentDictionary<string, string[]> Texts = new()
    {
        ["#1:look"] = ["\"Describe the room to the player.\";",
                       "player:tell(\"A small test room with plain walls.\");",
                       "player:tell(\"A bell rings in the distance.\");"],
        ["notes"] = ["Buy more candles.", "Ask Robert about the bell."],
    };

    readonly NetworkStream stream = client.GetStream();
    string? key; // MCP authentication key from the client
    bool gmcp; // the client answered the GMCP offer with DO
    string[]? menu; // characters on offer while the menu is open
    string? character; // signed-in character
    string? programRef; // open @program upload
    List<string> programLines = [];
    (string Tag, string Reference, List<string> Lines)? pendingSet; // open simpleedit-set message
    bool closing;

    void Log(string text) => Console.WriteLine($"[{id}] {text}");
    Task SendBytes(byte[] bytes) => stream.WriteAsync(bytes).AsTask();
    Task Send(params string[] lines) => SendBytes(Encoding.UTF8.GetBytes(string.Concat(lines.Select(l => l + "\r\n"))));

    public async Task RunAsync()
    {
        Log("connected");
        try
        {
            await SendBytes([Iac, Will, Gmcp]);
            await Send("#$#mcp version: 2.1 to: 2.1",
                $"{Esc}1;31m*** Local MOO ***{Esc}0m",
                $"{Esc}32mA stand-in game server for trying the client on this machine.{Esc}0m",
                "Sign in with: connect NAME PASSWORD   (accounts: guest guest, bob secret)");

            // Telnet commands are stripped from the input. States: 0 text, 1 after IAC,
            // 2 option byte, 3 inside a subnegotiation, 4 IAC inside it.
            var buffer = new byte[4096];
            List<byte> line = [], sub = [];
            int state = 0, read;
            byte command = 0;
            while (!closing && (read = await stream.ReadAsync(buffer)) > 0)
            {
                for (var i = 0; i < read && !closing; i++)
                {
                    var b = buffer[i];
                    if (state == 0 && b == Iac) state = 1;
                    else if (state == 0 && b == '\n')
                    {
                        await HandleLine(Encoding.UTF8.GetString([.. line]).TrimEnd('\r'));
                        line.Clear();
                    }
                    else if (state == 0) line.Add(b);
                    else if (state == 1 && b == Iac) { line.Add(b); state = 0; }
                    else if (state == 1 && b is Will or Wont or Do or Dont) { command = b; state = 2; }
                    else if (state == 1) { sub.Clear(); state = b == Sb ? 3 : 0; }
                    else if (state == 2) { await Negotiate(command, b); state = 0; }
                    else if (state == 3) { if (b == Iac) state = 4; else sub.Add(b); }
                    else if (b == Se)
                    {
                        if (sub.Count > 0 && sub[0] == Gmcp) Log("GMCP from client: " + Encoding.UTF8.GetString([.. sub.Skip(1)]));
                        state = 0;
                    }
                    else { if (b == Iac) sub.Add(b); state = 3; }
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException) { }
        finally { client.Dispose(); Log("disconnected"); }
    }

    async Task Negotiate(byte command, byte option)
    {
        Log($"telnet {command switch { Will => "WILL", Wont => "WONT", Do => "DO", _ => "DONT" }} {option}");
        if (option == Gmcp) gmcp = command == Do;
        // Anything else the client offers or asks for is refused; refusals are never answered.
        else if (command is Will or Do) await SendBytes([Iac, command == Will ? Dont : Wont, option]);
    }

    async Task HandleLine(string line)
    {
        if (line.StartsWith("#$\"")) line = line[3..]; // quoted plain text
        else if (line.StartsWith("#$#")) { await HandleMcp(line); return; }

        if (programRef is not null) // @program upload, ended by "."
        {
            if (line.Trim() != ".") programLines.Add(line);
            else { await Store(programRef, programLines); programRef = null; }
            return;
        }

        var text = line.Trim();
        if (text.Length == 0) return;
        Log("> " + (text.StartsWith("connect ", StringComparison.OrdinalIgnoreCase) ? "connect ..." : text));
        var words = text.Split(' ', 2);
        var verb = words[0].ToLowerInvariant();
        var rest = words.Length > 1 ? words[1].Trim() : "";

        if (verb is "quit" or "@quit")
        {
            closing = true;
            await Send($"Goodbye{(character is null ? "" : ", " + character)}. Come back soon.");
        }
        else if (menu is not null) await ChooseCharacter(text);
        else if (character is null) await SignIn(verb, rest);
        else if (text.StartsWith('"')) await Send($"You say, \"{text[1..]}\"");
        else switch (verb)
        {
            case "say": await Send($"You say, \"{rest}\""); break;
            case "look" or "l": await Send("A small test room with plain walls.", "A bell rings in the distance."); break;
            case "@edit" when rest.Length > 0: await SendEdit(rest); break;
            case "@play": await Play(rest.Length > 0 ? rest : "bell"); break;
            case "@program" when rest.Length > 0:
                (programRef, programLines) = (rest, []);
                await Send($"Now programming {rest}. End with \".\" on a line by itself.");
                break;
            case "help": await Send(Tips); break;
            default: await Send($"You typed: {text}"); break;
        }
    }

    async Task SignIn(string verb, string rest)
    {
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (verb != "connect" || words.Length != 2) { await Send("Sign in with: connect NAME PASSWORD"); return; }
        if (!Accounts.TryGetValue(words[0], out var account) || account.Password != words[1])
        {
            Log($"refused sign-in for {words[0]}");
            await Send($"{Esc}31mWrong name or password.{Esc}0m Try again: connect NAME PASSWORD");
        }
        else if (account.Characters.Length == 1) await Enter(account.Characters[0]);
        else { menu = account.Characters; await ShowMenu(); }
    }

    // The menu that the client's character selector reads.
    Task ShowMenu() => Send(["Choose a character:", .. menu!.Select((name, i) => $"{i + 1}. {name}"),
        $"{menu!.Length + 1}. Create a new character", "Type a number to choose."]);

    async Task ChooseCharacter(string text)
    {
        var choices = menu!;
        int.TryParse(text, out var n);
        if (n >= 1 && n <= choices.Length) { menu = null; await Enter(choices[n - 1]); return; }
        if (n == choices.Length + 1) await Send("Creating characters is not possible on this stand-in server.");
        await ShowMenu();
    }

    Task Enter(string name)
    {
        character = name;
        Log($"signed in as {name}");
        return Send($"*** Connected as {name} ***", $"{Esc}32mWelcome, {name}.{Esc}0m {Tips}");
    }

    async Task Play(string soundEvent)
    {
        if (!gmcp) { await Send("Your client has not agreed to GMCP, so no sound was sent."); return; }
        var payload = $"Frontier.Sound.Play {{\"event\":{Quote(soundEvent)}}}";
        Log("GMCP to client: " + payload);
        await SendBytes([Iac, Sb, Gmcp, .. Encoding.UTF8.GetBytes(payload), Iac, Se]);
        await Send($"You play the sound {soundEvent}.");
    }

    async Task SendEdit(string name)
    {
        if (key is null) { await Send("Your client has not set up MCP, so there is no editor to send to."); return; }
        // "#1:look" names a verb (program code, which the client sends back with @program);
        // anything else is a list of text lines, sent back with simpleedit-set.
        var type = name.StartsWith('#') && name.Contains(':') ? "moo-code" : "string-list";
        var lines = Texts.GetOrAdd(name, n => [$"Text stored under {n}.", "Change these lines and save them."]);
        var tag = Random.Shared.Next(100000, 1000000).ToString();
        Log($"sending {name} ({lines.Length} lines, {type}) to the editor");
        await Send([$"#$#dns-org-mud-moo-simpleedit-content {key} reference: {Quote(name)} name: {Quote(name)} type: {type} content*: \"\" _data-tag: {tag}",
            .. lines.Select(l => $"#$#* {tag} content: {l}"), $"#$#: {tag}"]);
    }

    Task Store(string reference, List<string> lines)
    {
        Texts[reference] = [.. lines];
        Log($"stored {lines.Count} lines to {reference}");
        return Send($"Saved {lines.Count} line{(lines.Count == 1 ? "" : "s")} to {reference}.");
    }

    async Task HandleMcp(string line)
    {
        var parts = line.Split(' ', 3);
        if (parts[0] == "#$#*") // multiline data: #$#* TAG content: value
        {
            if (pendingSet is { } edit && parts.Length == 3 && parts[1] == edit.Tag && parts[2].StartsWith("content:"))
                edit.Lines.Add(parts[2][8..].StartsWith(' ') ? parts[2][9..] : parts[2][8..]);
            return;
        }
        if (parts[0] == "#$#:") // end of multiline data: #$#: TAG
        {
            if (pendingSet is { } edit && parts.Length > 1 && parts[1].Trim() == edit.Tag)
            {
                pendingSet = null;
                await Store(edit.Reference, edit.Lines);
            }
            return;
        }

        // Words of a message: the name, the key (not on "mcp" itself), then "keyword: value" pairs,
        // where a "quoted value" may hold spaces and \" or \\ escapes.
        var tokens = Regex.Matches(line[3..], @"""((?:[^""\\]|\\.)*)""|\S+")
            .Select(m => m.Groups[1].Success ? Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1") : m.Value).ToList();
        if (tokens.Count == 0) return;
        var first = tokens[0] == "mcp" ? 1 : 2;
        var values = new Dictionary<string, string>();
        for (var i = first; i + 1 < tokens.Count; i += 2) values[tokens[i].TrimEnd(':').ToLowerInvariant()] = tokens[i + 1];

        if (tokens[0] == "mcp")
        {
            if (!values.TryGetValue("authentication-key", out var newKey)) return;
            key = newKey;
            Log($"MCP authentication key {key}");
            await Send($"#$#mcp-negotiate-can {key} package: mcp-negotiate min-version: 1.0 max-version: 2.0",
                $"#$#mcp-negotiate-can {key} package: dns-org-mud-moo-simpleedit min-version: 1.0 max-version: 1.0",
                $"#$#mcp-negotiate-end {key}");
        }
        else if (key is null || tokens.Count < 2 || tokens[1] != key) Log("ignored MCP (wrong key): " + line);
        else
        {
            Log("MCP: " + line);
            if (tokens[0] == "dns-org-mud-moo-simpleedit-set" && values.TryGetValue("reference", out var reference)
                && values.TryGetValue("_data-tag", out var tag))
                pendingSet = (tag, reference, []);
        }
    }

    static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
