using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DorbeTia
{
    // The whole install, done by hand. Each step reports a plain sentence as it goes.
    class Engine
    {
        const string Service = "MILANO_DB";
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MILANO";
        const int FirstPort = 3307;

        const string DisplayName = "مسارات المحاسبي";

        public readonly Options Opt;
        public string InstalledVersion;     // null when MILANO isn't on this machine
        public string InstalledRoot;
        public bool InstalledServer = true; // false when it was installed as a simple computer
        public bool Retrying;               // lets Install go on even though the database service already exists

        public int Step;    // which of the four steps is under way

        // Where the installer reports its progress. Nothing above here shows anything on its own.
        public Action<string> Stage = s => { };
        public Action<long, long> Bytes = (a, b) => { };
        public Action<int, int> Files = (a, b) => { };

        public Engine(Options o)
        {
            Opt = o;
            using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey))
                if (key != null)
                {
                    InstalledVersion = key.GetValue("DisplayVersion") as string;
                    InstalledRoot = key.GetValue("InstallLocation") as string;
                }
            // The comparison is plain text. "C:\MILANO\" and "C:\MILANO" count as different
            // folders here.
            if (o.RootGiven && !string.Equals(InstalledRoot, o.Root, StringComparison.OrdinalIgnoreCase))
                InstalledVersion = InstalledRoot = null;    // instructed to put it elsewhere, so it's a fresh install rather than an upgrade
            if (!string.IsNullOrEmpty(InstalledRoot))
            {
                // An upgrade always goes back into the folder already registered.
                Opt.Root = InstalledRoot;
                var file = Path.Combine(InstalledRoot, "install.json");
                if (File.Exists(file))
                    InstalledServer = !Regex.IsMatch(File.ReadAllText(file), "\"server\"\\s*:\\s*false");
            }
        }

        // What goes in the box for the first time: a MILANO folder inside whatever was picked. Picking MILANO itself isn't doubled.
        public static string RootIn(string picked)
        {
            // "D:\Apps\MILANO\" gives "D:\Apps\MILANO", and "D:\Apps" gives "D:\Apps\MILANO". For
            // "C:\" the name is empty, so the result is "C:\MILANO".
            return string.Equals(Path.GetFileName(picked.TrimEnd('\\')), "MILANO", StringComparison.OrdinalIgnoreCase)
                ? picked.TrimEnd('\\')
                : Path.Combine(picked, "MILANO");
        }

        // Why a folder can't take the install, or null when it can. The database can't work from a non-ASCII path.
        public static string FolderProblem(string root)
        {
            // Anything outside printable ASCII is refused, including tabs.
            if (Regex.IsMatch(root, @"[^\x20-\x7E]"))
                return Lang.L("اختر مساراً بأحرف إنجليزية، فقاعدة البيانات لا تقبل الأحرف العربية.",
                              "Choose a path in English letters. The database can't use others.");
            // root must be a full path with a drive letter for GetPathRoot to give a drive.
            var drive = new DriveInfo(Path.GetPathRoot(root));
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                return Lang.L("اختر قرصاً ثابتاً على هذا الجهاز، وليس قرصاً خارجياً أو مشتركاً.",
                              "Choose a fixed drive on this device, not an external or shared one.");
            // 3L << 30 is 3,221,225,472 bytes, which is 3 GB.
            if (drive.AvailableFreeSpace < 3L << 30)
                return Lang.L("لا توجد مساحة كافية على القرص " + drive.Name + ". يحتاج البرنامج إلى 3 جيجا.",
                              "Not enough space on " + drive.Name + ". The program needs 3 GB.");
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (root.StartsWith(windows, StringComparison.OrdinalIgnoreCase))
                return Lang.L("لا يمكن التثبيت داخل مجلد ويندوز.", "Setup can't install inside the Windows folder.");
            // A folder with files in it passes only when it already holds an earlier install.
            if (Directory.Exists(root)
                && Directory.EnumerateFileSystemEntries(root).Any()
                && !IsOurs(root))
                return Lang.L("هذا المجلد فيه ملفات أخرى. اختر مكاناً آخر.",
                              "This folder has other files in it. Choose another location.");
            return null;
        }

        // A folder is ours when it holds Options.ini or a database.
        static bool IsOurs(string root)
        {
            return File.Exists(Path.Combine(root, "Options.ini"))
                || Directory.Exists(Path.Combine(root, "Data", "mysql"));
        }

        // C:\MILANO first, then the two C:\MILANO_POS folders. The first one that's free and safe is the default.
        public string DefaultRoot()
        {
            foreach (var c in new[] { @"C:\MILANO", @"C:\MILANO_POS", @"C:\MILANO_POS2" })
                if (FolderProblem(c) == null) return c;
            // When none of the three passes, the current root is kept.
            return Opt.Root;
        }

        // Wherever this copy of the installer lives. A latest.json beside it means the package is there too.
        string SelfFolder { get { return Path.GetDirectoryName(Application.ExecutablePath); } }
        string LocalFolder
        {
            get
            {
                var f = Opt.Local;
                // An explicit local folder wins. Otherwise the installer's own folder is used only
                // when latest.json is beside it, and null means download.
                if (f == null)
                {
                    if (!File.Exists(Path.Combine(SelfFolder, "latest.json"))) return null;
                    f = SelfFolder;
                }
                return f;
            }
        }

        public Manifest ReadManifest()
        {
            var local = LocalFolder;
            if (local != null)
                return Manifest.Parse(File.ReadAllText(Path.Combine(local, "latest.json")));
            using (var w = NewClient())
                return Manifest.Parse(Encoding.UTF8.GetString(w.DownloadData(Opt.Url + "latest.json")));
        }

        static WebClient NewClient()
        {
            // This setting is process-wide and affects every later connection too.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var w = new WebClient();
            w.Headers[HttpRequestHeader.UserAgent] = "DorbeTia";
            return w;
        }

        // Where the package is: in the local folder, an earlier download in the temp folder, or a fresh download there.
        public string Fetch(Manifest m)
        {
            UpdateRights.Check(m, Opt.Url);

            var local = LocalFolder;
            if (local != null)
            {
                var file = Path.Combine(local, m.File);
                // Nothing is downloaded, so progress is reported as complete at once.
                Bytes(m.Bytes, m.Bytes);
                Check(file, m);
                return file;
            }

            // A complete earlier download in the temp folder isn't downloaded again.
            var temp = Path.Combine(Path.GetTempPath(), m.File);
            // Hash gives lowercase hex, so the manifest value is lowercased to match.
            if (File.Exists(temp) && Hash(temp) == m.Sha256.ToLowerInvariant())
            {
                Bytes(m.Bytes, m.Bytes);
                return temp;
            }

            using (var w = NewClient())
            {
                var done = new ManualResetEventSlim();
                Exception failure = null;
                w.DownloadProgressChanged += (s, e) =>
                    Bytes(e.BytesReceived, e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive : m.Bytes);
                w.DownloadFileCompleted += (s, e) => { failure = e.Error; done.Set(); };
                w.DownloadFileAsync(new Uri(Opt.Url + m.File), temp);
                // The async download is awaited by blocking here so that progress events still
                // fire. WebClient raises those events through the caller's synchronization
                // context, so this has to run on a worker thread and not the UI thread.
                done.Wait();
                if (failure != null) throw new SetupError(
                    Lang.L("تعذر تحميل البرنامج. تأكد من الاتصال بالإنترنت ثم أعد المحاولة.",
                           "The download failed. Check your internet connection and try again."), failure);
            }
            // A damaged temp file fails here. The next run finds a mismatching hash and downloads
            // over it.
            Check(temp, m);
            return temp;
        }

        static string Hash(string file)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(file))
                return string.Concat(sha.ComputeHash(fs).Select(b => b.ToString("x2")));
        }

        static void Check(string file, Manifest m)
        {
            if (Hash(file) != m.Sha256.ToLowerInvariant())
                throw new SetupError(Lang.L("الملف الذي تم تحميله تالف. أعد المحاولة.",
                                            "The downloaded file is damaged. Try again."));
        }

        // The four steps: close the program, copy the files, set up the database, finish up.
        public void Install(Manifest m, string package, bool server)
        {
            bool upgrade = InstalledVersion != null;

            // A database service that's already there without a registered install was set up another way.
            if (!upgrade && !Retrying && !Opt.NoService && ServiceExists())
                throw new SetupError(Lang.L("يوجد إصدار سابق مثبّت بطريقة مختلفة. احذفه من إعدادات ويندوز ثم أعد التثبيت.",
                                            "An earlier version was installed another way. Remove it from Windows settings, then run setup again."));

            Go(0, "إغلاق البرنامج", "Closing the program");
            // Runs before the Program folder is deleted, because a running program or database
            // holds its files open.
            Stop();

            Go(1, "نسخ ملفات البرنامج", "Copying the program files");
            Directory.CreateDirectory(Opt.Root);
            var app = Path.Combine(Opt.Root, "Program");
            // The whole Program folder is replaced so files dropped from a newer version don't
            // linger. Data and my.ini sit outside it.
            if (Directory.Exists(app)) Directory.Delete(app, true);
            Extract(package, server);
            // The runtime folder, when the package has one, is hidden.
            var runtime = Path.Combine(app, "runtime");
            if (Directory.Exists(runtime))
                File.SetAttributes(runtime, File.GetAttributes(runtime) | FileAttributes.Hidden | FileAttributes.System);

            var mysql = Path.Combine(Opt.Root, m.Mysql);
            // ReadPort reads install.json before WriteInfo rewrites it, so a reinstall keeps its
            // port. FreePort only runs when the file or its port is missing.
            var port = ReadPort() ?? FreePort();
            // Without a service, step 2 is skipped and Step goes from 1 straight to 3.
            if (server && !Opt.NoService)
            {
                Go(2, "إعداد قاعدة البيانات", "Setting up the database");
                SetupDatabase(mysql, port);
            }

            Go(3, "اللمسات الأخيرة", "Finishing up");
            // WriteInfo calls BackupsFolder before it overwrites install.json, so a backups path
            // saved by an earlier install is read back and kept.
            Retry(() => WriteInfo(port, server, m.Version));
            if (!Opt.NoService) Shortcuts();
            Grant();
            Register(m.Version);
        }

        // A file can be held for a moment by indexing, an antivirus or a program that was just closed: tries again every half second.
        static void Retry(Action work, int tries = 20)
        {
            // The default 20 tries is about 9.5 seconds of waiting. The last failure is rethrown,
            // and other exception types pass at once.
            for (int attempt = 1; ; attempt++)
                try { work(); return; }
                catch (IOException) { if (attempt >= tries) throw; Thread.Sleep(500); }
                catch (UnauthorizedAccessException) { if (attempt >= tries) throw; Thread.Sleep(500); }
        }

        void Go(int step, string ar, string en)
        {
            // Step is set before Stage runs, so a listener reading Step sees the new step.
            Step = step;
            Stage(Lang.L(ar, en));
        }

        void Stop()
        {
            foreach (var p in Process.GetProcessesByName("MILANO"))
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            if (!Opt.NoService && ServiceExists())
                Run("net", "stop " + Service, false);
            WaitForDatabaseToStop();
        }

        // Waits up to a minute for every mysqld.exe running from under the install folder to end.
        void WaitForDatabaseToStop()
        {
            // The trailing backslash keeps C:\MILANO from matching a mysqld that runs from
            // C:\MILANO_POS\.
            var folder = Opt.Root.TrimEnd('\\') + "\\";
            for (int i = 0; ; i++)
            {
                var running = Process.GetProcessesByName("mysqld")
                    .Where(p => { try { return p.MainModule.FileName.StartsWith(folder, StringComparison.OrdinalIgnoreCase); } catch { return false; } })
                    .ToList();
                if (running.Count == 0) return;
                // 120 checks at half a second each is the one-minute limit.
                if (i == 120) throw new SetupError(
                    Lang.L("تعذر إيقاف قاعدة البيانات. أعد تشغيل الجهاز ثم أعد المحاولة.",
                           "The database could not be stopped. Restart the device and try again."));
                Thread.Sleep(500);
            }
        }

        // Unpacks the package into the install folder. A simple computer only gets the Program folder.
        void Extract(string package, bool server)
        {
            var root = Path.GetFullPath(Opt.Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var zip = ZipFile.OpenRead(package))
            {
                var entries = zip.Entries
                    .Where(e => !string.IsNullOrEmpty(e.Name) && (server || e.FullName.StartsWith("Program", StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                int n = 0;
                foreach (var e in entries)
                {
                    // Zip paths use '/'. GetFullPath resolves "..", so an entry such as "../x"
                    // resolves outside the root and is refused below.
                    var target = Path.GetFullPath(Path.Combine(root, e.FullName.Replace('/', '\\')));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new SetupError(Lang.L("الملف الذي تم تحميله تالف. أعد المحاولة.",
                                                    "The downloaded file is damaged. Try again."));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    e.ExtractToFile(target, true);
                    Files(++n, entries.Count);
                }
            }
        }

        static bool ServiceExists()
        {
            // sc query exits with 0 only when the service exists.
            return Run("sc", "query " + Service, false) == 0;
        }

        // Adds (A;;LCRPLORC;;;IU) to the service's access list, so the person logged on at this computer can query and start the database service. The audit part (S:) is kept as it was.
        static void AllowUsersToStart()
        {
            try
            {
                var query = new ProcessStartInfo("sc", "sdshow " + Service)
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                string acl;
                using (var p = Process.Start(query))
                {
                    acl = p.StandardOutput.ReadToEnd().Trim();
                    p.WaitForExit();
                }
                // Only an SDDL that starts with D: is changed. An entry that is already there
                // leaves it alone, so running this again adds nothing.
                if (!acl.StartsWith("D:") || acl.Contains("(A;;LCRPLORC;;;IU)")) return;
                int sacl = acl.IndexOf("S:", StringComparison.Ordinal);
                var dacl = sacl < 0 ? acl : acl.Substring(0, sacl);
                // Example: "D:(A;;...)S:(AU;...)" becomes
                // "D:(A;;...)(A;;LCRPLORC;;;IU)S:(AU;...)". The new entry ends the DACL, ahead of
                // the S: part.
                Run("sc", "sdset " + Service + " " + dacl + "(A;;LCRPLORC;;;IU)" + (sacl < 0 ? "" : acl.Substring(sacl)), false);
            }
            catch { }
        }

        static int Run(string exe, string args, bool must)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEndAsync();          // drained so the pipe never fills and hangs
                // Both streams are read asynchronously. Reading one to the end while the other
                // fills up could block both processes.
                var err = p.StandardError.ReadToEndAsync();
                p.WaitForExit();
                if (must && p.ExitCode != 0)
                    throw new SetupError(Lang.L("تعذر إعداد قاعدة البيانات. أعد المحاولة.",
                                                "The database could not be set up. Try again."),
                                         Path.GetFileName(exe) + " " + p.ExitCode + ": " + err.Result.Trim());
                return p.ExitCode;
            }
        }

        // The port an earlier install wrote into install.json, so a reinstall keeps it.
        int? ReadPort()
        {
            var file = Path.Combine(Opt.Root, "install.json");
            if (!File.Exists(file)) return null;
            var m = Regex.Match(File.ReadAllText(file), "\"port\"\\s*:\\s*(\\d+)");
            // A digit run too long for an int makes int.Parse throw.
            return m.Success ? int.Parse(m.Groups[1].Value) : (int?)null;
        }

        // The first free port from 3307 on.
        static int FreePort()
        {
            // 50 ports are tried, 3307 through 3356.
            for (int p = FirstPort; p < FirstPort + 50; p++)
                try
                {
                    var l = new TcpListener(IPAddress.Any, p);
                    l.Start(); l.Stop();
                    return p;
                }
                catch (SocketException) { }
            throw new SetupError(Lang.L("لا يوجد منفذ متاح لقاعدة البيانات.", "No port is free for the database."));
        }

        void SetupDatabase(string mysql, int port)
        {
            var mysqld = Path.Combine(mysql, "bin", "mysqld.exe");
            var data = Path.Combine(Opt.Root, "Data");
            var my = Path.Combine(Opt.Root, "my.ini");
            bool first = !Directory.Exists(Path.Combine(data, "mysql"));

            if (first)
                Run(mysqld, "--no-defaults --initialize-insecure --basedir=\"" + mysql
                          + "\" --datadir=\"" + data
                          + "\" --lc-messages-dir=\"" + Path.Combine(mysql, "share") + "\"", true);

            // Backslashes in MySQL option files are read as escapes, so paths are written with
            // forward slashes.
            string ForwardSlashes(string s) { return s.Replace('\\', '/'); }
            // The file is written with no byte-order mark, so its first bytes are "[mysqld]".
            File.WriteAllLines(my, new[] {
                "[mysqld]",
                "basedir=" + ForwardSlashes(mysql),
                "datadir=" + ForwardSlashes(data),
                "lc-messages-dir=" + ForwardSlashes(mysql) + "/share",
                "port=" + port,
                "bind-address=0.0.0.0",
                "max_allowed_packet=64M",
                "innodb_buffer_pool_size=256M",
                "sql_mode=IGNORE_SPACE,STRICT_TRANS_TABLES,NO_ZERO_IN_DATE,NO_ZERO_DATE,ERROR_FOR_DIVISION_BY_ZERO,NO_AUTO_CREATE_USER,NO_ENGINE_SUBSTITUTION"
            }, new UTF8Encoding(false));

            if (ServiceExists())
            {
                // Drop the old service entry so the new one reads the my.ini just written.
                Run("sc", "delete " + Service, false);
                Thread.Sleep(1500);
            }
            Run(mysqld, "--install " + Service + " --defaults-file=\"" + my + "\"", true);
            // sc needs the space after "start=".
            Run("sc", "config " + Service + " start= auto", false);
            // The failure count resets after 86400 s, which is one day. The service restarts after
            // 5, 10 and then 30 seconds.
            Run("sc", "failure " + Service + " reset= 86400 actions= restart/5000/restart/10000/restart/30000", false);
            AllowUsersToStart();
            Run("net", "start " + Service, true);
            OpenFirewall(mysqld, port);

            // Marks a database that was just created.
            if (first) File.WriteAllText(Path.Combine(Opt.Root, "first-run.flag"), "");
        }

        // One rule, named after the service, for the database's port; an older one is removed first.
        static void OpenFirewall(string bin, int port)
        {
            // Every rule with this name is deleted first, so repeated installs never stack rules.
            CloseFirewall();
            Run("netsh", "advfirewall firewall add rule name=\"" + Service + "\" dir=in action=allow protocol=TCP localport=" + port
                       + " program=\"" + bin + "\" enable=yes", false);
        }

        static void CloseFirewall()
        {
            Run("netsh", "advfirewall firewall delete rule name=\"" + Service + "\"", false);
        }

        // What the installed program and later updates read back: port, kind of install, version, language, update address and backups folder.
        void WriteInfo(int port, bool server, string version)
        {
            File.WriteAllText(Path.Combine(Opt.Root, "install.json"),
                "{\"port\":" + port + ",\"server\":" + (server ? "true" : "false")
                + ",\"version\":\"" + version + "\",\"lang\":\"" + Lang.Code + "\",\"url\":\"" + Opt.Url.Replace("\\", "/")
                + "\",\"backups\":\"" + BackupsFolder().Replace("\\", "/") + "\"}", new UTF8Encoding(false));
        }

        /// <summary>
        /// Worked out once per Engine and reused by WriteInfo and Grant.
        /// </summary>
        string backups;

        // The one from install.json when there is one; else an existing "<root> Backups" folder with something in it; else a writable fixed drive other than the system one, D first; else "<root> Backups".
        string BackupsFolder()
        {
            if (backups != null) return backups;
            var file = Path.Combine(Opt.Root, "install.json");
            if (File.Exists(file))
            {
                var m = Regex.Match(File.ReadAllText(file), "\"backups\"\\s*:\\s*\"([^\"]+)\"");
                if (m.Success) return backups = m.Groups[1].Value.Replace("/", "\\");
            }
            var mine = Opt.Root + " Backups";
            if (Directory.Exists(mine) && Directory.EnumerateFileSystemEntries(mine).Any())
                return backups = mine;          // already here from before this option existed
            foreach (var d in DriveInfo.GetDrives()
                .Where(d => { try { return d.DriveType == DriveType.Fixed && d.IsReady && !d.Name.Equals(Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase) && d.AvailableFreeSpace > 2L << 30; } catch { return false; } })
                .OrderBy(d => d.Name.StartsWith("D", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(d => d.Name))
            {
                var target = Path.Combine(d.Name, "MILANO Backups");
                try
                {
                    Directory.CreateDirectory(target);
                    var probe = Path.Combine(target, ".write-test");
                    // The probe file proves the folder is writable. Any failure moves on to the
                    // next drive.
                    File.WriteAllText(probe, "");
                    File.Delete(probe);
                    return backups = target;
                }
                catch { }
            }
            return backups = mine;
        }

        // The install folder: full control for SYSTEM and administrators, read and execute for users. The Data folder: SYSTEM and administrators only.
        void Lock()
        {
            if (Opt.NoService) return;
            // Well-known SIDs are used instead of account names so this works on a Windows in any
            // language: 18 is SYSTEM, 544 is Administrators and 545 is Users. /inheritance:r drops
            // inherited entries, and (OI)(CI) passes the grants down to files and subfolders.
            Run("icacls", "\"" + Opt.Root + "\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F *S-1-5-32-545:(OI)(CI)RX", false);
            var data = Path.Combine(Opt.Root, "Data");
            if (Directory.Exists(data))
                Run("icacls", "\"" + data + "\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F", false);
        }

        // The few things the program writes while running get Modify for users: Options.ini, Users.ini, the first-run flag, UserFiles and the backups folder.
        void Grant()
        {
            // Lock runs first. The Modify grants below are added on top of what it sets.
            Lock();
            foreach (var name in new[] { "Options.ini", "Users.ini" })
            {
                var path = Path.Combine(Opt.Root, name);
                // An empty file is created so there is something to grant on.
                if (!File.Exists(path)) Retry(() => File.WriteAllText(path, ""));
                GrantPath(path, "");
            }
            var flag = Path.Combine(Opt.Root, "first-run.flag");
            if (File.Exists(flag)) GrantPath(flag, "");
            foreach (var d in new[] { Path.Combine(Opt.Root, "UserFiles"), BackupsFolder() })
            {
                Directory.CreateDirectory(d);
                GrantPath(d, "(OI)(CI)");
            }
        }

        void GrantPath(string path, string inherit)
        {
            // M is Modify. The inherit flags are "(OI)(CI)" for folders and empty for single
            // files.
            if (!Opt.NoService) Run("icacls", "\"" + path + "\" /grant *S-1-5-32-545:" + inherit + "M", false);
        }

        // Under Programs and Features, which is where people look first when they want to remove something.
        void Register(string version)
        {
            var uninstaller = Path.Combine(Opt.Root, "Uninstall.exe");
            // When this is already the uninstaller running, it isn't copied onto itself.
            if (!string.Equals(Application.ExecutablePath, uninstaller, StringComparison.OrdinalIgnoreCase))
                try { Retry(() => File.Copy(Application.ExecutablePath, uninstaller, true)); }
                catch (Exception e)
                {
                    // The uninstall button has to work; an uninstaller already there is kept when it can't be replaced.
                    if (!File.Exists(uninstaller)) throw;
                    Report.Log(e);
                }

            // With no registry entry, a later run finds no InstalledVersion here.
            if (Opt.NoService) return;      // a simple computer's installation doesn't appear under Programs and Features

            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", DisplayName);
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", "مسارات");
                key.SetValue("InstallLocation", Opt.Root);
                key.SetValue("UninstallString", "\"" + uninstaller + "\" --uninstall");
                key.SetValue("DisplayIcon", Exe);
                key.SetValue("NoModify", 1);
                key.SetValue("NoRepair", 1);
            }
        }

        public string Exe { get { return Path.Combine(Opt.Root, "Program", "MILANO.exe"); } }

        // Through Explorer rather than starting it directly, so it doesn't run as administrator like this installer.
        public void Open()
        {
            try { Process.Start("explorer.exe", "\"" + Exe + "\""); }
            catch { }
        }

        static void RemoveShortcuts()
        {
            foreach (var folder in new[] { Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.CommonPrograms })
                foreach (var name in new[] { "MILANO.lnk", "مسارات المحاسبي.lnk" })
                    try { File.Delete(Path.Combine(Environment.GetFolderPath(folder), name)); }
                    catch { }
        }

        void Shortcuts()
        {
            // Either name may be there from before; only one ends up in each folder.
            RemoveShortcuts();
            foreach (var folder in new[] { Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.CommonPrograms })
            {
                var dir = Environment.GetFolderPath(folder);
                try
                {
                    Directory.CreateDirectory(dir);
                    // 6 tries is about 2.5 seconds. The Arabic name is tried first, and MILANO.lnk
                    // is the fallback.
                    Retry(() => ShellLink.Save(Path.Combine(dir, DisplayName + ".lnk"), Exe, DisplayName), 6);
                }
                catch (Exception e)
                {
                    // Not worth failing the whole install for: the program works without it.
                    Report.Log(e);
                    try { Retry(() => ShellLink.Save(Path.Combine(dir, "MILANO.lnk"), Exe, "MILANO"), 6); }
                    catch (Exception e2) { Report.Log(e2); }
                }
            }
        }

        public void Uninstall()
        {
            Stop();

            if (ServiceExists())
            {
                Run("sc", "delete " + Service, false);
                // The pause gives sc delete time to finish before the firewall and files go.
                Thread.Sleep(1000);
            }
            CloseFirewall();

            // The program and the database engine go; the data and the backups stay.
            foreach (var d in Directory.GetDirectories(Opt.Root))
            {
                var name = Path.GetFileName(d);
                // Only Program and folders whose names start with mysql are removed. Data,
                // Options.ini, Users.ini and the backups stay.
                if (name.Equals("Program", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("mysql", StringComparison.OrdinalIgnoreCase))
                    try { Directory.Delete(d, true); } catch { }
            }
            RemoveShortcuts();
            try { Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false); } catch { }
            foreach (var f in new[] { "my.ini", "install.json" })
                try { File.Delete(Path.Combine(Opt.Root, f)); } catch { }

            // ping -n 3 waits about two seconds, which gives this process time to exit so that del
            // can remove its own executable.
            Process.Start(new ProcessStartInfo("cmd", "/c ping -n 3 127.0.0.1 >nul & del \"" + Application.ExecutablePath + "\"")
            { CreateNoWindow = true, UseShellExecute = false });
        }
    }
}
