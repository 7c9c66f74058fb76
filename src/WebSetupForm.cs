using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DorbeTia;

/// <summary>
/// The same setup as SetupForm, drawn by setup.html in WebView2. The page only shows what this
/// form sends it and sends back what was pressed; every text comes from here through Lang.L.
/// </summary>
internal class WebSetupForm : Form
{
    private readonly Engine engine;
    private readonly Options opt;
    private readonly string temp;
    readonly WebView2 web = new() { Dock = DockStyle.Fill };
    readonly Timer rotate = new() { Interval = 4000 };
    readonly JavaScriptSerializer json = new();
    private Manifest manifest;
    // What the page's main button does on the screen that is showing; nothing while busy.
    private Action<Dictionary<string, object>> onAction;
    private bool server = true;
    private int sloganAt;
    private bool busy;
    private bool begun;     // Install has been called, so a failure can be tried again

    public WebSetupForm(Engine e, Options o, string t)
    {
        engine = e;
        opt = o;
        temp = t;
        Text = Lang.L("تثبيت مسارات", "Install MILANO");
        ClientSize = new Size(640, 430);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        RightToLeft = Lang.English ? RightToLeft.No : RightToLeft.Yes;
        RightToLeftLayout = !Lang.English;
        BackColor = Color.White;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Controls.Add(web);

        rotate.Tick += (_, _) => { sloganAt = (sloganAt + 1) % SetupForm.Slogans.Length; Send(new() { ["slogan"] = SetupForm.Slogans[sloganAt] }); };
        FormClosing += (_, a) => { if (busy) a.Cancel = true; };
        web.WebMessageReceived += Received;
        // Any failure to bring WebView2 up opens the plain window instead.
        Load += async (_, _) =>
        {
            try
            {
                Bundle.Unpack(temp, "setup.html");
                await web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, temp));
                web.CoreWebView2.Navigate(new Uri(Path.Combine(temp, "setup.html")).AbsoluteUri);
            }
            catch (Exception ex)
            {
                Program.ShowPlain(engine, opt, this, ex);
            }
        };
    }

    private void Received(object s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var m = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
        switch (m["do"] as string)
        {
            case "ready": Begin(); break;
            case "action": onAction?.Invoke(m); break;
            case "cancel": Close(); break;
            case "change":
                using (var d = new FolderBrowserDialog())
                    if (d.ShowDialog(this) == DialogResult.OK) Send(new() { ["folder"] = Engine.RootIn(d.SelectedPath) });
                break;
            case "retry":
                // The database service the failed try created must not stop this one.
                engine.Retrying = true;
                Start();
                break;
        }
    }

    /// <summary>First screen: finds out what this device is about to receive.</summary>
    private async void Begin()
    {
        Send(new()
        {
            ["dir"] = Lang.English ? "ltr" : "rtl",
            ["brand"] = Lang.L("مسارات المحاسبي", "MILANO"),
            ["tagline"] = Lang.L("نظام محاسبي وإداري متكامل", "Sales and accounting system"),
            ["title"] = Lang.L("جاري التحقق…", "Checking…"),
            ["cancel"] = Lang.L("إلغاء", "Cancel"),
        });
        try
        {
            manifest = await Task.Run(() => engine.ReadManifest());
            var installed = engine.InstalledVersion;
            if (installed is null)
                Send(new()
                {
                    ["title"] = Lang.L("مرحباً بك في مسارات", "Welcome to MILANO"),
                    ["detail"] = Lang.L("سيتم تثبيت الإصدار " + manifest.Version + ". اختر نوع هذا الجهاز ثم اضغط تثبيت.",
                                        "Version " + manifest.Version + " will be installed. Choose this device's role, then press Install."),
                    ["folderBox"] = true,
                    ["folder"] = opt.RootGiven ? opt.Root : engine.DefaultRoot(),
                    ["change"] = Lang.L("تغيير", "Change"),
                    ["roles"] = true,
                    ["serverText"] = Lang.L("هذا الجهاز هو السيرفر، أو الجهاز الوحيد في المحل", "This device is the server, or the only one in the shop"),
                    ["stationText"] = Lang.L("نقطة بيع تتصل بجهاز آخر", "A point of sale that connects to another device"),
                    ["action"] = Lang.L("تثبيت", "Install"),
                });
            else if (installed == manifest.Version)
                Send(new()
                {
                    ["title"] = Lang.L("لديك أحدث إصدار", "You have the latest version"),
                    ["detail"] = Lang.L("الإصدار " + installed + " مثبّت على هذا الجهاز. يمكنك إعادة تثبيته، وبياناتك تبقى كما هي.",
                                        "Version " + installed + " is installed on this device. You can reinstall it, and your data stays as it is."),
                    ["action"] = Lang.L("إعادة التثبيت", "Reinstall"),
                });
            else
                Send(new()
                {
                    ["title"] = Lang.L("يتوفر تحديث جديد", "A new update is available"),
                    ["detail"] = Lang.L("سيتم تحديث البرنامج من الإصدار " + installed + " إلى " + manifest.Version + ". بياناتك تبقى كما هي، وأغلق البرنامج على هذا الجهاز قبل المتابعة.",
                                        "The program updates from version " + installed + " to " + manifest.Version + ". Your data stays as it is. Close the program on this device first."),
                    ["action"] = Lang.L("تحديث", "Update"),
                });
            onAction = Install;
        }
        catch (Exception ex)
        {
            Fail(Lang.L("تعذر الاتصال بخادم التحميل. تأكد من الاتصال بالإنترنت ثم أعد المحاولة.",
                        "Could not reach the download server. Check your internet connection and try again."), ex);
        }
    }

    /// <summary>
    /// The folder and the role are asked only on a first install, and the Station option overrides
    /// the role; reinstalls and updates keep the role already recorded by the engine.
    /// </summary>
    private void Install(Dictionary<string, object> m)
    {
        if (engine.InstalledVersion is null)
        {
            var root = (string)m["root"];
            var problem = Engine.FolderProblem(root);
            if (problem != null)
            {
                Send(new() { ["problem"] = problem });
                return;
            }
            opt.Root = root;
            server = m["server"] is true && !opt.Station;
        }
        else server = engine.InstalledServer;
        Start();
    }

    /// <summary>Second screen: downloads and installs with a live bar, the four steps and slogans, then finishes.</summary>
    private async void Start()
    {
        onAction = null;
        busy = true;
        Send(new()
        {
            ["state"] = "",
            ["title"] = Lang.L("جاري تحميل مسارات", "Downloading MILANO"),
            ["detail"] = Lang.L("لا تغلق هذه النافذة.", "Keep this window open."),
            ["folderBox"] = null, ["problem"] = null, ["roles"] = null, ["action"] = null, ["cancel"] = null, ["retry"] = null,
            ["steps"] = false, ["bar"] = 0, ["status"] = "", ["slogan"] = SetupForm.Slogans[0],
        });
        rotate.Start();
        // The engine reports from the worker thread; Ui hands each report to the UI thread.
        engine.Bytes = (d, t) => Ui(new()
        {
            ["bar"] = (int)Math.Min(1000, d * 1000 / Math.Max(1, t)),
            ["status"] = (d / 1048576) + Lang.L(" من ", " of ") + (t / 1048576) + Lang.L(" ميجا", " MB"),
        });
        engine.Files = (done, all) => Ui(new()
        {
            ["bar"] = done * 1000 / Math.Max(1, all),
            ["status"] = done + Lang.L(" من ", " of ") + all + Lang.L(" ملف", " files"),
        });
        engine.Stage = text => Ui(new()
        {
            ["title"] = Lang.L("جاري التثبيت", "Installing"),
            ["detail"] = text + "…",
            ["step"] = new Dictionary<string, object> { ["at"] = engine.Step, ["text"] = text },
        });
        try
        {
            await Task.Run(() =>
            {
                var zip = engine.Fetch(manifest);
                begun = true;
                engine.Install(manifest, zip, server);
            });
            busy = false;
            rotate.Stop();
            Send(new()
            {
                ["state"] = "done",
                ["title"] = Lang.L("تم الانتهاء من التثبيت", "Setup finished"),
                ["detail"] = Lang.L("تم تثبيت مسارات الإصدار " + manifest.Version + ".", "MILANO version " + manifest.Version + " is installed."),
                ["steps"] = false, ["bar"] = null, ["status"] = null, ["slogan"] = null,
                // Hidden under NoService, and then Finish never opens the program.
                ["runNowBox"] = !opt.NoService,
                ["runNowText"] = Lang.L("تشغيل مسارات الآن", "Open MILANO now"),
                ["action"] = Lang.L("إنهاء", "Finish"),
            });
            onAction = m =>
            {
                if (!opt.NoService && m["runNow"] is true) engine.Open();
                Close();
            };
        }
        catch (Exception ex)
        {
            Fail(Report.Message(ex), ex);
        }
    }

    /// <summary>The error screen for both the manifest check and the install, with the code from Report.Log.</summary>
    private void Fail(string message, Exception ex)
    {
        busy = false;
        rotate.Stop();
        Send(new()
        {
            ["state"] = "fail",
            ["title"] = Lang.L("لم يكتمل التثبيت", "Setup did not finish"),
            ["detail"] = message + "  (" + Report.Log(ex) + ")",
            ["steps"] = false, ["bar"] = null, ["status"] = null, ["slogan"] = null, ["action"] = null,
            ["cancel"] = Lang.L("إغلاق", "Close"),
            ["retry"] = begun ? Lang.L("إعادة المحاولة", "Try again") : null,
        });
    }

    private void Send(Dictionary<string, object> view)
    {
        web.CoreWebView2.PostWebMessageAsJson(json.Serialize(view));
    }

    private void Ui(Dictionary<string, object> view)
    {
        // Reports that come before the window has a handle or after it is gone are dropped.
        if (IsHandleCreated) BeginInvoke(new Action(() => Send(view)));
    }
}
