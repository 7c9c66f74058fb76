/*
 * Runs setup.exe end to end through SetupRun, which starts it under Mono with its own registry,
 * home, temp and working folders and with stubs/ first on PATH. The results are checked on disk,
 * in the registry values file, and in calls.log, where the helper programs on PATH record each
 * call they get. Packages come from SetupRun.Package, and the download tests serve them through
 * Served so that its request log can be counted. Each test makes a fresh SetupRun. Tests that run
 * setup.exe twice on one SetupRun rely on the first run's registry entry and on calls.log growing
 * across runs. The uninstall test drives its windows with xdotool, so it needs an X display.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// Each install job, through setup.exe run as a process as its users run it.
public class JobTests
{
    /// <summary>
    /// Joins folder and the parts into one path and reports whether a file, not a folder, is there.
    /// </summary>
    static bool Has(string folder, params string[] path) => File.Exists(Path.Combine(new[] { folder }.Concat(path).ToArray()));

    [Fact]
    public void Fresh_install_unpacks_sets_up_the_database_and_registers()
    {
        var run = new SetupRun();
        Assert.Equal(0, run.Setup("--unattended", "--local", run.Package("1.0"), "--root", run.Root));
        Assert.Contains("OK", run.Output);

        Assert.True(Has(run.Root, "Program", "MILANO.exe"));
        Assert.True(Has(run.Root, "mysql-8.0", "bin", "mysqld.exe"));
        Assert.True(Directory.Exists(Path.Combine(run.Root, "Data", "mysql")));
        Assert.Contains("port=3307", run.Read("my.ini"));
        // The pattern fixes the order of the install.json fields and allows no spaces between
        // them, so a change in how the file is written fails here even when every value is right.
        Assert.Matches("\"port\":3307,\"server\":true,\"version\":\"1.0\",\"lang\":\"\\w\\w\",\"url\":\"[^\"]+\",\"backups\":\"[^\"]+\"", run.Read("install.json"));
        Assert.True(Has(run.Root, "Uninstall.exe"));

        // mysqld.exe registers the service as STOPPED, so RUNNING shows that setup started it
        // afterwards.
        Assert.Equal("RUNNING", File.ReadAllText(Path.Combine(run.State, "services", "MILANO_DB")).Trim());
        Assert.Contains("localport=3307", File.ReadAllText(Path.Combine(run.State, "firewall", "MILANO_DB")));
        Assert.Contains("type=\"string\">1.0</value>", run.Registered);
        Assert.Contains(">" + run.Root + "</value>", run.Registered);
        // Without --start the program is never opened, which is what the next test checks.
        Assert.DoesNotContain("explorer.exe", run.Calls);
    }

    [Fact]
    public void Start_opens_the_program_after_an_unattended_install()
    {
        var run = new SetupRun();
        Assert.Equal(0, run.Setup("--unattended", "--start", "--local", run.Package("1.0"), "--root", run.Root));
        // Polls for at most 50 × 100 ms, that is 5 s, for the explorer.exe call to appear.
        for (int i = 0; i < 50 && !run.Calls.Contains("explorer.exe"); i++) Thread.Sleep(100); // setup.exe does not wait for it
        Assert.Contains("explorer.exe " + Path.Combine(run.Root, "Program", "MILANO.exe"), run.Calls);
    }

    [Fact]
    public void Point_of_sale_gets_only_the_program_and_keeps_its_role_on_update()
    {
        var run = new SetupRun();
        Assert.Equal(0, run.Setup("--unattended", "--station", "--local", run.Package("1.0"), "--root", run.Root));
        Assert.True(Has(run.Root, "Program", "MILANO.exe"));
        Assert.False(Directory.Exists(Path.Combine(run.Root, "mysql-8.0")));
        Assert.Contains("\"server\":false", run.Read("install.json"));

        // The update finds the install through the registry and keeps the role without --station.
        Assert.Equal(0, run.Setup("--unattended", "--local", run.Package("1.1")));
        // No --root is given to this run, and the role stays false.
        Assert.Contains("\"server\":false,\"version\":\"1.1\"", run.Read("install.json"));
        // calls.log holds the calls from both runs, so this covers the first install and the
        // update together.
        Assert.DoesNotContain("mysqld.exe", run.Calls);
        Assert.False(File.Exists(Path.Combine(run.State, "services", "MILANO_DB")));
    }

    [Fact]
    public void Simple_computer_without_the_service_gets_no_service_shortcut_rights_or_registry_entry()
    {
        var run = new SetupRun();
        Assert.Equal(0, run.Setup("--unattended", "--no-service", "--local", run.Package("1.0"), "--root", run.Root));
        Assert.True(Has(run.Root, "Program", "MILANO.exe"));
        Assert.True(Has(run.Root, "Uninstall.exe"));
        Assert.DoesNotContain("mysqld.exe", run.Calls);
        Assert.DoesNotContain("icacls", run.Calls);
        Assert.False(File.Exists(Path.Combine(run.State, "services", "MILANO_DB")));
        // The working folder setup.exe ran in is left empty.
        Assert.Empty(Directory.GetFiles(run.Work));
        Assert.Null(run.Registered);
    }

    [Fact]
    public void Download_installs_from_the_downloads_area_and_does_not_fetch_a_complete_zip_again()
    {
        var run = new SetupRun();
        using (var server = new Served(run.Package("1.0")))
        {
            Assert.Equal(0, run.Setup("--unattended", "--url", server.Url, "--root", run.Root));
            Assert.True(Has(run.Root, "Program", "MILANO.exe"));
            Assert.Contains(server.Url, run.Read("install.json"));
            Assert.Equal(0, run.Setup("--unattended", "--url", server.Url, "--root", run.Root));
            // The http.server request log gets one line per request. latest.json is read on both
            // runs, but the zip only on the first, because the second run reuses the complete zip
            // it already has.
            Assert.Equal(2, server.Log.Split('\n').Count(l => l.Contains("GET /latest.json")));
            Assert.Equal(1, server.Log.Split('\n').Count(l => l.Contains("GET /MILANO-1.0.zip")));
        }
    }

    [Fact]
    public void Download_fails_on_a_damaged_package_and_on_a_server_that_is_not_there()
    {
        var run = new SetupRun();
        var package = run.Package("1.0");
        var manifest = Path.Combine(package, "latest.json");
        // Overwrites every 64-hex-digit run in latest.json, so the hash it lists no longer matches
        // the zip.
        File.WriteAllText(manifest, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(manifest), "[0-9a-f]{64}", new string('0', 64)));
        using (var server = new Served(package))
        {
            Assert.Equal(1, run.Setup("--unattended", "--lang", "en", "--url", server.Url, "--root", run.Root));
            Assert.StartsWith("FAILED", run.Output);
            Assert.Contains("The downloaded file is damaged", run.Output);
            // A failed check stops setup before anything is unpacked into the root.
            Assert.False(Directory.Exists(Path.Combine(run.Root, "Program")));
        }
        // FreePort releases the port before it returns, so nothing answers there and the manifest
        // request fails.
        Assert.Equal(1, run.Setup("--unattended", "--url", "http://127.0.0.1:" + Served.FreePort() + "/", "--root", run.Root));
        Assert.StartsWith("FAILED", run.Output);
    }

    [Fact]
    public void Update_and_reinstall_keep_the_port_and_backups_and_register_the_service_anew()
    {
        var run = new SetupRun();
        Assert.Equal(0, run.Setup("--unattended", "--local", run.Package("1.0"), "--root", run.Root));
        var info = Path.Combine(run.Root, "install.json");
        // Root ends in "root", so the default backups path ends in "root Backups". Changing it,
        // and the port, shows below whether the update keeps values it did not choose itself.
        File.WriteAllText(info, run.Read("install.json").Replace("3307", "3399").Replace("root Backups", "saved backups"));
        // Marks where this run's calls end, so that Substring below sees only the update's calls.
        var before = run.Calls.Length;

        Assert.Equal(0, run.Setup("--unattended", "--local", run.Package("1.1")));
        Assert.Matches("\"port\":3399,\"server\":true,\"version\":\"1.1\".*saved backups", run.Read("install.json"));
        Assert.Contains("port=3399", run.Read("my.ini"));
        var update = run.Calls.Substring(before);
        // The old service is deleted before mysqld.exe registers it again. The data folder is not
        // initialized a second time.
        Assert.Matches("sc delete MILANO_DB\n(.*\n)*mysqld.exe --install MILANO_DB", update);
        Assert.DoesNotContain("--initialize-insecure", update);

        // The same version again is a reinstall. It must still rewrite install.json and the
        // registry version.
        Assert.Equal(0, run.Setup("--unattended", "--local", run.Package("1.1")));
        Assert.Contains("\"version\":\"1.1\"", run.Read("install.json"));
        Assert.Contains("type=\"string\">1.1</value>", run.Registered);
    }

    [Fact]
    public void A_database_service_without_a_registered_install_is_refused()
    {
        var run = new SetupRun();
        Directory.CreateDirectory(Path.Combine(run.State, "services"));
        // A running database service with no registry entry makes setup refuse to install.
        File.WriteAllText(Path.Combine(run.State, "services", "MILANO_DB"), "RUNNING\n");
        Assert.Equal(1, run.Setup("--unattended", "--lang", "en", "--local", run.Package("1.0"), "--root", run.Root));
        Assert.Contains("An earlier version was installed another way", run.Output);
        Assert.False(Directory.Exists(Path.Combine(run.Root, "Program")));
    }

    [Fact]
    public void Update_rights_refuse_a_release_after_the_window_and_let_a_free_one_through()
    {
        var run = new SetupRun();
        var license = Path.Combine(run.Home, ".config", "MILANO", "license.json");
        Directory.CreateDirectory(Path.GetDirectoryName(license));
        // The license value is base64 of a small JSON with the last day of the update window. The
        // file is read from HOME/.config, because SetupRun removes XDG_CONFIG_HOME.
        File.WriteAllText(license, "{\"license\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"updates\":\"2026-01-31\"}")) + "\"}");

        Assert.Equal(1, run.Setup("--unattended", "--lang", "en", "--local", run.Package("1.0", "2026-06-01"), "--root", run.Root));
        // The message shows the window's last day with the day first.
        Assert.Contains("Version 1.0 comes with the support renewal. Your updates run until 31/01/2026.", run.Output);
        Assert.False(Directory.Exists(Path.Combine(run.Root, "Program")));

        // The same release date, now marked free, installs despite the window.
        Assert.Equal(0, run.Setup("--unattended", "--local", run.Package("1.0", "2026-06-01", "free"), "--root", run.Root));
        Assert.True(Has(run.Root, "Program", "MILANO.exe"));
    }

    // Answers the uninstall question the way a person does, with a key press in the window that asks
    // in English, which install.json records; Yes is answered by a second box that says it is done.
    // The key is pressed again until answered() holds, since a slow window can miss it; then Return closes that box.
    static void Answer(Process setup, string key, Func<bool> answered)
    {
        // Tries for up to 60 × 500 ms, about 30 s. Once answered() holds, Return is sent in place
        // of the key.
        for (int i = 0; i < 60 && !setup.WaitForExit(500); i++)
            Xdotool("search --name \"Remove MILANO\" windowfocus key " + (answered() ? "Return" : key));
        // Kills setup.exe if it is still running when the loop ends.
        if (!setup.HasExited) setup.Kill();
    }

    static void Xdotool(string args)
    {
        // Each xdotool call gets at most 30 s before it is killed.
        using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false }))
            if (!p.WaitForExit(30000)) p.Kill();
    }

    [Fact]
    public void Uninstall_asks_in_the_installed_language_and_removes_the_program_but_keeps_the_data()
    {
        var run = new SetupRun();
        Assert.Equal(0, run.Setup("--unattended", "--lang", "en", "--local", run.Package("1.0"), "--root", run.Root));
        var uninstaller = Path.Combine(run.Root, "Uninstall.exe");

        // answered never holds, so "n" is pressed until setup.exe exits, and nothing may be
        // removed.
        Answer(run.Start(SetupRun.Exe, "--uninstall"), "n", () => false);
        Assert.True(Has(run.Root, "Program", "MILANO.exe"));
        Assert.NotNull(run.Registered);

        // Uninstall.exe in the root is used this time. Once install.json is gone, the next press
        // is Return, which closes the box that says the uninstall is done.
        Answer(run.Start(uninstaller), "y", () => !File.Exists(Path.Combine(run.Root, "install.json")));
        foreach (var gone in new[] { "Program", "mysql-8.0", "my.ini", "install.json" })
            Assert.False(File.Exists(Path.Combine(run.Root, gone)) || Directory.Exists(Path.Combine(run.Root, gone)), gone);
        foreach (var kept in new[] { "Data", run.Root + " Backups", "Options.ini", "Users.ini" })
            Assert.True(File.Exists(Path.Combine(run.Root, kept)) || Directory.Exists(Path.Combine(run.Root, kept)), kept);
        Assert.False(File.Exists(Path.Combine(run.State, "services", "MILANO_DB")));
        Assert.False(File.Exists(Path.Combine(run.State, "firewall", "MILANO_DB")));
        Assert.Null(run.Registered);
        // Uninstall.exe can still exist right after Answer returns, so this polls for up to 100 ×
        // 100 ms, about 10 s, before checking.
        for (int i = 0; i < 100 && File.Exists(uninstaller); i++) Thread.Sleep(100);
        Assert.False(File.Exists(uninstaller));
    }
}
