/*
 * Runs the setup program as a single machine-wide instance, then either asks to uninstall or opens
 * the setup window. For setup, the WebView2 libraries are unpacked into a fresh temp folder and an
 * assembly resolver points at them before any WebView2 type is used; if any of that throws, the
 * plain SetupForm opens instead. Uninstall mode comes from the parsed options or from the
 * executable being named Uninstall.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace DorbeTia
{
    static class Program
    {
        // Kept out of line so the WebView2 assemblies load only after the resolver is in place.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Form WebWindow(Engine engine, Options opt, string temp)
        {
            // Points the WebView2 loader at the unpacked WebView2Loader.dll; the version query
            // then throws if no WebView2 runtime is available, which sends Run to the plain form.
            CoreWebView2Environment.SetLoaderDllFolderPath(temp);
            CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            return new WebSetupForm(engine, opt, temp);
        }

        // Shared fallback so a WebView launch failure still opens the same setup.
        public static void ShowPlain(Engine engine, Options opt, Form web, Exception ex)
        {
            // Hiding first keeps one window on screen; closing afterwards ends the message loop
            // when this web form is the main form.
            web.Hide();
            new SetupForm(engine, opt).ShowDialog();
            web.Close();
        }

        static void Run(Engine engine, Options opt)
        {
            Form web = null;
            // A GUID in "N" format gives each run its own folder, so concurrent or leftover runs
            // never share files.
            string temp = Path.Combine(Path.GetTempPath(), "DorbeTia-" + Guid.NewGuid().ToString("N"));
            if (!opt.Unattended)
            {
                try
                {
                    Directory.CreateDirectory(temp);
                    foreach (string d in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
                        Bundle.Unpack(temp, d);
                    // Only names that match a DLL in the temp folder are served; returning null
                    // leaves other lookups to normal resolution.
                    AppDomain.CurrentDomain.AssemblyResolve += (s, a) =>
                    {
                        string path = Path.Combine(temp, new AssemblyName(a.Name).Name + ".dll");
                        return File.Exists(path) ? Assembly.LoadFrom(path) : null;
                    };
                    web = WebWindow(engine, opt, temp);
                }
                catch { web = null; }
            }
            // Unattended runs, and any failure while preparing WebView2, land here with web still
            // null.
            Application.Run(web ?? new SetupForm(engine, opt));
            // A detached cmd waits about three seconds via ping before deleting, so the folder is
            // removed after this process has exited and released the DLLs loaded from it.
            if (Directory.Exists(temp))
                Process.Start(new ProcessStartInfo("cmd", "/c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"" + temp + "\"")
                { CreateNoWindow = true, UseShellExecute = false });
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool created;
            // The Global\ prefix makes the mutex visible across sessions; the using block holds it
            // until setup finishes.
            using (new Mutex(true, @"Global\DorbeTia", out created))
            {
                if (!created)
                {
                    MessageBox.Show(Lang.L("برنامج التثبيت مفتوح بالفعل. أكمل في النافذة المفتوحة.", "Setup is already open. Carry on in the open window."),
                        "MILANO", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1,
                        Lang.English ? 0 : MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                    return;
                }
                Run(args);
            }
        }

        static void Run(string[] args)
        {
            Options opt = Options.Parse(args);
            if (Path.GetFileNameWithoutExtension(Application.ExecutablePath)
                      .Equals("Uninstall", StringComparison.OrdinalIgnoreCase))
                opt.Uninstall = true;
            Engine engine = new Engine(opt);

            if (opt.Uninstall)
            {
                string meta = Path.Combine(opt.Root, "install.json");
                if (File.Exists(meta))
                    Lang.English = Regex.IsMatch(File.ReadAllText(meta), @"""lang""\s*:\s*""en""");
                var align = Lang.English ? 0 : MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign;
                string title = Lang.L("إزالة مسارات", "Remove MILANO");
                // No is the default button, so pressing Enter does not remove anything.
                var ask = MessageBox.Show(
                    Lang.L("هل تريد إزالة مسارات من هذا الجهاز؟\n\nقاعدة البيانات والنسخ الاحتياطية تبقى في " + opt.Root + " ولا تُحذف.",
                           "Remove MILANO from this device?\n\nThe database and backups stay in " + opt.Root + " and are not deleted."),
                    title,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, align);
                if (ask == DialogResult.Yes)
                {
                    engine.Uninstall();
                    MessageBox.Show(Lang.L("تمت إزالة البرنامج.", "The program was removed."),
                                    title, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, align);
                }
                return;
            }

            Run(engine, opt);
        }
    }

    static class Config
    {
        public const string BaseUrl = "https://pos.milano.example/downloads/";
    }
}
