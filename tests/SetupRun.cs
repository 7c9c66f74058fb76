using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// setup.exe run as its users run it: under Mono, with stubs/ first on PATH, and with a registry folder,
// stand-in state, TMPDIR, HOME and working folder of its own. Tests install into Root.
sealed class SetupRun
{
    public static readonly string Repo = Up(AppContext.BaseDirectory);
    public static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "setup.exe");
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "dorbetia-test-" + Guid.NewGuid().ToString("N"));
    public string Root => Path.Combine(Dir, "root");
    public string Work => Path.Combine(Dir, "work");
    public string Home => Path.Combine(Dir, "home");
    public string State => Path.Combine(Dir, "stubs");
    public string Output = "";

    public SetupRun()
    {
        foreach (var d in new[] { "registry", "stubs", "tmp", "home", "work" })
            Directory.CreateDirectory(Path.Combine(Dir, d));
    }

    static string Up(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : Up(Path.GetDirectoryName(dir.TrimEnd('/')));

    // Every call the stand-ins saw, a line each.
    public string Calls => File.Exists(Path.Combine(State, "calls.log")) ? File.ReadAllText(Path.Combine(State, "calls.log")) : "";

    // The Uninstall\MILANO values as Mono's registry keeps them, or null when there are none.
    public string Registered
    {
        get
        {
            var file = Path.Combine(Dir, "registry", "LocalMachine", "software", "microsoft", "windows", "currentversion", "uninstall", "milano", "values.xml");
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }
    }

    public string Read(string name) => File.ReadAllText(Path.Combine(Root, name));

    // A package folder made by stubs/make-package.
    public string Package(string version, string released = "2026-06-01", string free = "")
    {
        var folder = Path.Combine(Dir, "package-" + version + free);
        var p = Process.Start(new ProcessStartInfo("bash", Quote(Path.Combine(Repo, "stubs", "make-package"), folder, version, released, free)) { UseShellExecute = false });
        p.WaitForExit();
        Assert(p.ExitCode == 0, "make-package failed");
        return folder;
    }

    public Process Start(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", Quote(new[] { exe }.Concat(args).ToArray()))
        {
            UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Work
        };
        psi.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
        psi.EnvironmentVariables["DORBETIA_STUBS"] = State;
        psi.EnvironmentVariables["TMPDIR"] = Path.Combine(Dir, "tmp");
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        return Process.Start(psi);
    }

    // Runs setup.exe to its end; its exit code, with what it printed in Output.
    public int Setup(params string[] args)
    {
        using (var p = Start(Exe, args))
        {
            Output = p.StandardOutput.ReadToEnd();
            Assert(p.WaitForExit(120000), "setup.exe did not end");
            return p.ExitCode;
        }
    }

    static string Quote(params string[] args) => string.Join(" ", args.Select(a => "\"" + a + "\""));

    static void Assert(bool ok, string why) { if (!ok) throw new Exception(why); }
}

// A package folder served over HTTP by python3's http.server on a free loopback port, with its request log.
sealed class Served : IDisposable
{
    public readonly string Url;
    readonly Process server;
    readonly StringBuilder log = new StringBuilder();

    public Served(string folder)
    {
        int port = FreePort();
        Url = "http://127.0.0.1:" + port + "/";
        server = Process.Start(new ProcessStartInfo("python3", "-u -m http.server --bind 127.0.0.1 " + port + " --directory \"" + folder + "\"")
        { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
        server.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
        server.BeginErrorReadLine();
        for (int i = 0; i < 100; i++)
            try { using (new TcpClient("127.0.0.1", port)) return; }
            catch (SocketException) { Thread.Sleep(100); }
    }

    public string Log { get { lock (log) return log.ToString(); } }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose() { try { server.Kill(); } catch { } server.WaitForExit(); }
}
