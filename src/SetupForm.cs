/*
 * Runs an install or update wizard in a fixed-size window. Once the window is shown, it reads a
 * manifest off the UI thread, compares its version with the installed one, and offers Install,
 * Reinstall or Update. The button, or unattended mode, then runs the engine's fetch and install on
 * a worker thread. Meanwhile, engine callbacks routed through Ui drive a 0–1000 progress bar, a
 * status line and stage text, and a timer rotates slogans. Both paths end on either the finished
 * screen or the shared Fail screen. While work runs, the busy flag blocks closing the window, and
 * unattended runs print OK or FAILED and close on their own.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorbeTia;

/// <summary>The window the people in a shop see: a calm wizard, never a terminal.</summary>
internal class SetupForm : Form
{
    private readonly Engine engine;
    private readonly Options opt;
    private Manifest? manifest;
    readonly Panel body = new() { Dock = DockStyle.Fill, Padding = new Padding(32, 20, 32, 20), BackColor = Color.White };
    readonly Label title = new() { Dock = DockStyle.Top, Height = 44, Font = new Font("Segoe UI", 16, FontStyle.Bold) };
    readonly Label detail = new() { Dock = DockStyle.Top, Height = 58, Font = new Font("Segoe UI", 10.5f), ForeColor = Muted };
    readonly Label slogan = new() { Dock = DockStyle.Top, Height = 54, Font = new Font("Segoe UI", 12, FontStyle.Bold), ForeColor = Brand, TextAlign = ContentAlignment.MiddleCenter, Visible = false };
    /// <summary>
    /// Maximum of 1000 gives per-mille resolution, and both the byte and the file callbacks scale
    /// their counts to it.
    /// </summary>
    readonly ProgressBar bar = new() { Dock = DockStyle.Top, Height = 16, Maximum = 1000, Visible = false };
    readonly Label status = new() { Dock = DockStyle.Top, Height = 26, Font = new Font("Segoe UI", 9.5f), ForeColor = Muted, Visible = false };
    /// <summary>
    /// Checked by default, so leaving the choice untouched means server unless opt.Station says
    /// otherwise.
    /// </summary>
    readonly RadioButton asServer = new() { Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI", 10.5f), Text = Lang.L("هذا الجهاز هو السيرفر، أو الجهاز الوحيد في المحل", "This device is the server, or the only one in the shop"), Checked = true, Visible = false };
    readonly RadioButton asStation = new() { Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI", 10.5f), Text = Lang.L("نقطة بيع تتصل بجهاز آخر", "A point of sale that connects to another device"), Visible = false };
    readonly CheckBox runNow = new() { Dock = DockStyle.Top, Height = 34, Font = new Font("Segoe UI", 11), Text = Lang.L("تشغيل مسارات الآن", "Open MILANO now"), Checked = true, Visible = false };
    readonly Button action = new() { Width = 160, Height = 42, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = Color.White, BackColor = Brand };
    readonly Button cancel = new() { Width = 110, Height = 42, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10.5f), Text = Lang.L("إلغاء", "Cancel") };
    readonly Timer rotate = new() { Interval = 4000 };
    /// <summary>
    /// Index into Slogans of the one on screen, advanced by the timer.
    /// </summary>
    private int sloganAt;
    /// <summary>
    /// True from the start of Start until success or Fail, and the FormClosing handler refuses
    /// every close while it is set.
    /// </summary>
    private bool busy;

    public SetupForm(Engine e, Options o)
    {
        engine = e;
        opt = o;
        Text = Lang.L("تثبيت مسارات", "Install MILANO");
        ClientSize = new Size(640, 430);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        RightToLeft = Lang.English ? RightToLeft.No : RightToLeft.Yes;
        RightToLeftLayout = !Lang.English;
        BackColor = Color.White;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        var head = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Brand };
        var brand = new Label { Text = Lang.L("مسارات المحاسبي", "MILANO"), ForeColor = Color.White, Font = new Font("Segoe UI", 20, FontStyle.Bold), AutoSize = true, Location = new Point(28, 12) };
        var tagline = new Label { Text = Lang.L("نظام محاسبي وإداري متكامل", "Sales and accounting system"), ForeColor = Color.FromArgb(222, 236, 249), Font = new Font("Segoe UI", 10.5f), AutoSize = true, Location = new Point(30, 56) };
        head.Controls.Add(brand);
        head.Controls.Add(tagline);

        var foot = new Panel { Dock = DockStyle.Bottom, Height = 66, BackColor = Color.FromArgb(243, 242, 241) };
        action.Location = new Point(24, 12);
        cancel.Location = new Point(196, 12);
        action.FlatAppearance.BorderSize = 0;
        foot.Controls.Add(action);
        foot.Controls.Add(cancel);

        // Top-docked controls stack with the last one added at the top, so this reversed order
        // shows title first and runNow last.
        foreach (Control c in new Control[] { runNow, status, bar, slogan, asStation, asServer, detail, title })
            body.Controls.Add(c);
        // The Fill panel is added first and the header last, so the header and footer claim their
        // edges and body takes the remaining space.
        Controls.Add(body);
        Controls.Add(foot);
        Controls.Add(head);

        cancel.Click += (_, _) => Close();
        // Wraps with modulo, so with eight slogans index 7 moves back to 0.
        rotate.Tick += (_, _) => { sloganAt = (sloganAt + 1) % Slogans.Length; slogan.Text = Slogans[sloganAt]; };
        // Cancels the title-bar close and this form's own Close() calls alike, which is why every
        // exit path clears busy first.
        FormClosing += (_, a) => { if (busy) a.Cancel = true; };
        // Begin runs only once the window is visible, so the checking screen appears before the
        // manifest read starts.
        Shown += (_, _) => Begin();
    }

    /// <summary>First screen: finds out what this device is about to receive.</summary>
    private async void Begin()
    {
        title.Text = Lang.L("جاري التحقق…", "Checking…");
        action.Visible = false;
        try
        {
            // ReadManifest runs on the thread pool, and the await resumes on the UI thread, so the
            // label updates that follow are on the right thread.
            manifest = await Task.Run(() => engine.ReadManifest());
            var installed = engine.InstalledVersion;
            action.Visible = true;
            // Only a fresh install shows the role choice. Reinstall and update keep the role
            // recorded for the existing install.
            if (installed is null)
            {
                title.Text = Lang.L("مرحباً بك في مسارات", "Welcome to MILANO");
                detail.Text = Lang.L("سيتم تثبيت الإصدار " + manifest.Version + ". اختر نوع هذا الجهاز ثم اضغط تثبيت.",
                                     "Version " + manifest.Version + " will be installed. Choose this device's role, then press Install.");
                asServer.Visible = asStation.Visible = true;
                action.Text = Lang.L("تثبيت", "Install");
            }
            else if (installed == manifest.Version)
            {
                title.Text = Lang.L("لديك أحدث إصدار", "You have the latest version");
                detail.Text = Lang.L("الإصدار " + installed + " مثبّت على هذا الجهاز. يمكنك إعادة تثبيته، وبياناتك تبقى كما هي.",
                                     "Version " + installed + " is installed on this device. You can reinstall it, and your data stays as it is.");
                action.Text = Lang.L("إعادة التثبيت", "Reinstall");
            }
            else
            {
                title.Text = Lang.L("يتوفر تحديث جديد", "A new update is available");
                detail.Text = Lang.L("سيتم تحديث البرنامج من الإصدار " + installed + " إلى " + manifest.Version + ". بياناتك تبقى كما هي، وأغلق البرنامج على هذا الجهاز قبل المتابعة.",
                                     "The program updates from version " + installed + " to " + manifest.Version + ". Your data stays as it is. Close the program on this device first.");
                action.Text = Lang.L("تحديث", "Update");
            }
            // The button is wired only after the manifest read succeeded, so Start never runs with
            // a null manifest.
            action.Click += Start;
            // Unattended mode skips the click and calls Start directly with null sender and
            // arguments.
            if (opt.Unattended)
                Start(null, null);
        }
        catch (Exception ex)
        {
            // Any exception from the manifest read or the version check lands here and shows this
            // connection message.
            Fail(Lang.L("تعذر الاتصال بخادم التحميل. تأكد من الاتصال بالإنترنت ثم أعد المحاولة.",
                        "Could not reach the download server. Check your internet connection and try again."), ex);
        }
    }

    /// <summary>Second screen: downloads with a live bar and slogans, then finishes.</summary>
    private async void Start(object? s, EventArgs? a)
    {
        // Detaching first means a second click cannot start a second install.
        action.Click -= Start;
        busy = true;
        action.Visible = false;
        cancel.Visible = false;
        asServer.Visible = asStation.Visible = false;
        // On a fresh install, opt.Station forces station mode even if the server option is
        // checked. Otherwise the installed role is kept and the radio buttons are ignored.
        var server = engine.InstalledVersion is null ? asServer.Checked && !opt.Station : engine.InstalledServer;
        title.Text = Lang.L("جاري تحميل مسارات", "Downloading MILANO");
        detail.Text = Lang.L("لا تغلق هذه النافذة.", "Keep this window open.");
        bar.Visible = status.Visible = slogan.Visible = true;
        slogan.Text = Slogans[0];
        rotate.Start();
        // Called from the worker thread with downloaded and total bytes. For example, 5,242,880 of
        // 20,971,520 gives a bar value of 250 and the status "5 of 20 MB", with megabytes
        // truncated. Max(1, t) avoids dividing by zero, and Min keeps the value within the bar's
        // maximum.
        engine.Bytes = (d, t) => Ui(() =>
        {
            bar.Value = (int)Math.Min(1000, d * 1000 / Math.Max(1, t));
            status.Text = (d / 1048576) + Lang.L(" من ", " of ") + (t / 1048576) + Lang.L(" ميجا", " MB");
        });
        // Reuses the same bar for the file count during installation. For example, 3 of 12 files
        // gives 250.
        engine.Files = (done, all) => Ui(() =>
        {
            bar.Value = done * 1000 / Math.Max(1, all);
            status.Text = done + Lang.L(" من ", " of ") + all + Lang.L(" ملف", " files");
        });
        // The first stage report switches the heading from downloading to installing.
        engine.Stage = text => Ui(() =>
        {
            title.Text = Lang.L("جاري التثبيت", "Installing");
            detail.Text = text + "…";
        });
        try
        {
            await Task.Run(() =>
            {
                // Fetch must finish before Install, which receives the archive Fetch returns.
                var zip = engine.Fetch(manifest!);
                engine.Install(manifest!, zip, server);
            });
            // Cleared before any Close below, so the closing guard lets the window go.
            busy = false;
            rotate.Stop();
            bar.Visible = status.Visible = slogan.Visible = false;
            title.Text = Lang.L("تم الانتهاء من التثبيت", "Setup finished");
            title.ForeColor = Green;
            detail.Text = Lang.L("تم تثبيت مسارات الإصدار " + manifest!.Version + ".", "MILANO version " + manifest!.Version + " is installed.");
            // The checkbox is offered only when opt.NoService is false.
            runNow.Visible = !opt.NoService;
            action.Text = Lang.L("إنهاء", "Finish");
            action.Visible = true;
            action.Click += (x, y) =>
            {
                // Checking Visible keeps the hidden, pre-checked box from launching anything when
                // opt.NoService is set.
                if (runNow.Visible && runNow.Checked) engine.Open();
                Close();
            };
            if (opt.Unattended)
            {
                // Unattended runs ignore the checkbox, and launch only with AutoStart and without
                // NoService.
                if (opt.AutoStart && !opt.NoService) engine.Open();
                Console.WriteLine("OK");
                Close();
            }
        }
        catch (Exception ex)
        {
            // Report.Message(ex) chooses the text for install failures, unlike the fixed message
            // used for the manifest check.
            Fail(Report.Message(ex), ex);
        }
    }

    /// <summary>
    /// Shared error screen for both the manifest check and the install: it stops the slogans,
    /// leaves only the Close button, and appends the support code returned by Report.Log to the
    /// message.
    /// </summary>
    private void Fail(string message, Exception ex)
    {
        // Must come before the unattended Close below, or the closing guard would cancel it.
        busy = false;
        rotate.Stop();
        bar.Visible = status.Visible = slogan.Visible = false;
        title.Text = Lang.L("لم يكتمل التثبيت", "Setup did not finish");
        title.ForeColor = Color.FromArgb(164, 38, 44);
        detail.Text = message + "  (" + Report.Log(ex) + ")";
        cancel.Visible = true;
        cancel.Text = Lang.L("إغلاق", "Close");
        action.Visible = false;
        if (opt.Unattended)
        {
            Console.WriteLine("FAILED " + ex);
            // Exit code 1 tells the calling process that the unattended install failed.
            Environment.ExitCode = 1;
            Close();
        }
    }

    /// <summary>
    /// Engine callbacks arrive on the worker thread, so each update is posted to the UI thread.
    /// BeginInvoke does not block the worker. Before the window handle exists, updates are simply
    /// dropped.
    /// </summary>
    private void Ui(Action work)
    {
        if (IsHandleCreated) BeginInvoke(work);
    }

    private static readonly Color Brand = Color.FromArgb(0, 120, 212);
    private static readonly Color Green = Color.FromArgb(16, 124, 16);
    private static readonly Color Muted = Color.FromArgb(96, 94, 92);
    /// <summary>
    /// Shown in order from index 0 and rotated every four seconds. They do not pass through Lang.L,
    /// so the same text appears in either language.
    /// </summary>
    internal static readonly string[] Slogans =
    {
        "فواتير ضريبية معتمدة مع رمز QR جاهزة من أول يوم",
        "نقاط بيع متعددة تعمل معاً على قاعدة بيانات واحدة",
        "متابعة المخزون والفروع والجرد والتحويلات بسهولة",
        "كشوف حساب العملاء والموردين دقيقة ومحدثة لحظياً",
        "تقارير المبيعات والأرباح والضريبة بضغطة زر",
        "نسخ احتياطي تلقائي يحفظ بياناتك من الضياع",
        "يعمل دون إنترنت، وبياناتك تبقى على جهازك",
        "تصميم نماذج الطباعة والفواتير كما تحب",
    };
}
