using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PortalStub;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sellalor.Tests;

/// <summary>
/// Every test gets its own settings folder (Mono's ApplicationData follows XDG_CONFIG_HOME), the
/// settings of a first start, and a scratch folder.
/// </summary>
public abstract class TestBase : IDisposable
{
    protected readonly string Temp = Path.Combine(Path.GetTempPath(), "sellalor-test-" + Guid.NewGuid().ToString("N"));

    protected TestBase()
    {
        Directory.CreateDirectory(Temp);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Temp, "config"));
        AppConfig.ServerUrl = AppConfig.Login = AppConfig.Password = AppConfig.WatchFolder = "";
        AppConfig.Remember = AppConfig.AutoMode = AppConfig.LightTheme = false;
        AppConfig.AskWhenNoReports = true;
        AppConfig.Servers = null;
    }

    public virtual void Dispose()
    {
        foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        try { Directory.Delete(Temp, true); } catch { }
    }

    /// <summary>Runs the Windows Forms message loop of this thread until the condition holds.</summary>
    protected static void Pump(Func<bool> until, int ms = 20000)
    {
        var sw = Stopwatch.StartNew();
        while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(until(), "timed out");
    }

    protected static void PumpFor(int ms)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
    }

    protected static T Wait<T>(Task<T> t) { Pump(() => t.IsCompleted); return t.GetAwaiter().GetResult(); }
    protected static void Wait(Task t) { Pump(() => t.IsCompleted); t.GetAwaiter().GetResult(); }

    /// <summary>An export as the plug-in leaves it: geometry with material and texture, and the sealed pack.</summary>
    protected static (string obj, string pack) Export(string dir, string name)
    {
        Directory.CreateDirectory(Path.Combine(dir, name + "_textures"));
        File.WriteAllText(Path.Combine(dir, name + ".obj"), "mtllib " + name + ".mtl\nv 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
        File.WriteAllText(Path.Combine(dir, name + ".mtl"), "newmtl oak\nmap_Kd " + name + "_textures/oak.png\n");
        File.WriteAllBytes(Path.Combine(dir, name + "_textures", "oak.png"), new byte[2048]);
        File.WriteAllBytes(Path.Combine(dir, name + ".nwap"), Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray());
        return (Path.Combine(dir, name + ".obj"), Path.Combine(dir, name + ".nwap"));
    }

    protected static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    protected static Button FindButton(Form f, string text) => (Button)All(f).First(c => c is Button && c.Text == text);
}

/// <summary>Closes the program's modal dialogs as they appear, keeping what they said.</summary>
public sealed class DialogCloser : IDisposable
{
    public readonly List<string> Seen = new();
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 200 };

    public DialogCloser(Func<Form, bool> which)
    {
        _timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Visible && which(f)).ToList())
            {
                Seen.Add(f.Text + ": " + string.Join(" ", f.Controls.Cast<Control>().Select(c => c.Text)));
                f.Close();
            }
        };
        _timer.Start();
    }

    public void Dispose() => _timer.Dispose();
}

/// <summary>The portal's stand-in from stubs/, on a free port of this machine.</summary>
public sealed class Portal : IDisposable
{
    public readonly string Url;
    readonly Server _server;

    public Portal(string data, params string[] options)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new Server(Options.Parse(new[] { "--port", port.ToString(), "--data", data,
            "--account", "demo:demo123", "--folders", "Кухни,Шкафы" }.Concat(options).ToArray()));
        _server.Start();
        Url = "http://127.0.0.1:" + port;
    }

    /// <summary>Signs in the way LoginForm leaves the settings after a successful login.</summary>
    public void SignIn()
    {
        AppConfig.ServerUrl = Url;
        AppConfig.Login = "demo";
        AppConfig.Password = "demo123";
    }

    /// <summary>A customer's comment posted on the model page.</summary>
    public static string Comment(string link, string author, string text, string password = "")
    {
        using var http = new System.Net.Http.HttpClient();
        var form = new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string>
            { ["author"] = author, ["text"] = text, ["password"] = password });
        return WebUtility.HtmlDecode(http.PostAsync(link, form).Result.Content.ReadAsStringAsync().Result);
    }

    public void Dispose() => _server.Stop();
}
