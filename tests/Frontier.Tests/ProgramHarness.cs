using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Frontier.Accessible;
using Frontier.Client.Models;
using Frontier.Client.Services;
using Xunit;

namespace Frontier.Tests;

/// <summary>
/// Runs MainForm on its own STA thread with a personal root in a temporary folder, and drives it
/// and its dialogs from the test thread.
/// </summary>
internal sealed class ProgramHarness : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Mono's Windows Forms keeps one message loop working per process, so every window of the
    /// tests lives on this one thread.
    /// </summary>
    private static readonly Lazy<Control> UiThread = new(() =>
    {
        Control? anchor = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            anchor = new Control();
            _ = anchor.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return anchor!;
    });

    private MainForm? _form;

    public ProgramHarness(ClientConfiguration configuration, Guid? requestedProfile = null, Action<string>? prepareRoot = null)
    {
        Root = Path.Combine(Path.GetTempPath(), "frontier-" + Guid.NewGuid().ToString("N"));
        Store = new ConfigurationStore(Root);
        prepareRoot?.Invoke(Root);
        Configuration = configuration;
        // Posted, since showing the window may open a modal dialog at once.
        UiThread.Value.BeginInvoke(new Action(() =>
        {
            var form = new MainForm(Store, configuration, requestedProfile, new GameLogService(Path.Combine(Root, "Logs")), []);
            form.Load += (_, _) => _form = form;
            form.Show();
        }));
        WaitUntil(() => _form is not null, "the main window");
    }

    public string Root { get; }
    public ConfigurationStore Store { get; }
    public ClientConfiguration Configuration { get; }
    public MainForm Form => _form!;

    public string Status => Ui(() => Find<Label>(Form, "Status").Text);

    public T Ui<T>(Func<T> action) => (T)UiThread.Value.Invoke(action);

    public void Ui(Action action) => UiThread.Value.Invoke(action);

    public static void WaitUntil(Func<bool> condition, string what)
    {
        var end = DateTime.UtcNow + Timeout;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }

    public T Dialog<T>() where T : Form
    {
        T? dialog = null;
        WaitUntil(() => (dialog = Ui(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible))) is not null, typeof(T).Name);
        return dialog!;
    }

    public void Click(Control root, string text) => Ui(() => Find<Button>(root, text).PerformClick());

    /// <summary>
    /// Posted, since the item opens a modal dialog.
    /// </summary>
    public void Menu(string text) => UiThread.Value.BeginInvoke(new Action(() => Form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>()
        .SelectMany(item => item.DropDownItems.OfType<ToolStripItem>()).First(item => item.Text == text).PerformClick()));

    public void Type(string line) => Ui(() =>
    {
        Find<TextBox>(Form, "Command").Text = line;
        Press(Keys.Enter);
    });

    /// <summary>
    /// A key pressed in the command line reaches KeyDown unless the window first takes it as a
    /// dialog key, as it takes Tab to move on.
    /// </summary>
    public void Press(Keys key) => Ui(() =>
    {
        var input = Find<TextBox>(Form, "Command");
        var message = Message.Create(input.Handle, 0x0100, (IntPtr)(int)key, IntPtr.Zero);
        if (!input.PreProcessMessage(ref message))
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(input, [new KeyEventArgs(key)]);
        }
    });

    public T Private<T>(string field) => Ui(() => (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Form)!);

    /// <summary>
    /// Finds a control by its accessible name or its text.
    /// </summary>
    public static T Find<T>(Control root, string name) where T : Control
        => Descendants(root).OfType<T>().First(c => c.AccessibleName == name || c.Text == name);

    private static IEnumerable<Control> Descendants(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    public static ConnectionProfile Profile(int port) => new()
    {
        Name = "Local MOO", GameName = "Local MOO", Host = "127.0.0.1", StandardPort = port,
        SoundPackId = "localmoo", Username = "bob", CharacterName = "Robert", AuthenticationMethod = AuthenticationMethod.StandardMoo
    };

    public void Dispose()
    {
        try
        {
            Ui(() =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToList()) form.Close();
                Form.Close();
            });
        }
        catch (ObjectDisposedException) { }
        WaitUntil(() => Form.IsDisposed, "the main window to close");
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>
/// A game server on 127.0.0.1 that reads the client's lines.
/// </summary>
internal sealed class LineServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly BlockingCollection<string> _lines = new();
    private readonly BlockingCollection<NetworkStream> _clients = new();
    private NetworkStream? _client;

    public LineServer()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var stream = (await _listener.AcceptTcpClientAsync()).GetStream();
                _clients.Add(stream);
                _ = ReadAsync(stream);
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }

    private async Task ReadAsync(NetworkStream stream)
    {
        var line = new StringBuilder();
        var buffer = new byte[4096];
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                foreach (var character in Encoding.UTF8.GetString(buffer, 0, read))
                {
                    if (character == '\n') { _lines.Add(line.ToString().TrimEnd('\r')); line.Clear(); }
                    else line.Append(character);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Waits for the next connection and makes it the one Send writes to.
    /// </summary>
    public void Accept() => Assert.True(TryAccept(TimeSpan.FromSeconds(15)), "No client connected.");

    public bool TryAccept(TimeSpan wait) => _clients.TryTake(out _client, wait);

    public void Send(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        _client!.Write(bytes, 0, bytes.Length);
    }

    public void SendBytes(params byte[] bytes) => _client!.Write(bytes, 0, bytes.Length);

    public string NextLine()
    {
        Assert.True(_lines.TryTake(out var line, TimeSpan.FromSeconds(15)), "No line arrived.");
        return line!;
    }

    /// <summary>
    /// Skips lines until one passes the test, and returns it.
    /// </summary>
    public string LineWhere(Func<string, bool> test)
    {
        string line;
        while (!test(line = NextLine())) { }
        return line;
    }

    public void CloseClient() => _client!.Dispose();

    public void Dispose()
    {
        _listener.Stop();
        _client?.Dispose();
    }
}
