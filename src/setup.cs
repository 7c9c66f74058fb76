using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Globalization;
using Microsoft.Win32;

namespace DorbeTia {
// language select: setup.exe --lang ar | --lang en   overrides the OS language
internal static class Lang {
    public static bool English = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en";
    public static string L(string ar, string en) { return English ? en : ar; }
    public static string Code { get { return English ? "en" : "ar"; } }
}

// a failure with an arabic message a cashier can read + a technical detail for support
internal class SetupError : Exception {
    public readonly string Detail;
    public SetupError(string message, string detail = null) : base(message) { Detail = detail; }
    public SetupError(string message, Exception inner) : base(message, inner) { Detail = inner.ToString(); }
}

// support codes: the cashier reads a short code, support matches it to the log line
internal static class Report {
    public static string Code(Exception ex) {
        string key = ex.GetType().Name + ":" + ex.Message;
        // The first three hash bytes give a six-hex-digit code. The key has no stack trace, so
        // repeats of one failure share a code.
        using (SHA1 sha = SHA1.Create())
            return String.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(key)).Take(3).Select(delegate(byte b){ return b.ToString("X2"); }));
    }
    public static string Log(Exception ex) {
        string code = Code(ex);
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MILANO");
        string entry = "[" + DateTime.UtcNow.ToString("o") + "] " + code + "\r\n" + ex + "\r\n" + ((ex is SetupError) ? ((SetupError)ex).Detail : "") + "\r\n\r\n";
        // If the shared folder cannot be written, the temp folder is tried. The code is returned
        // even when both writes fail.
        try { Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, "setup.log"), entry); }
        catch { try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "DorbeTia.log"), entry); } catch {} }
        return code;
    }
    public static string Message(Exception ex) {
        if (ex is SetupError) return ex.Message;
        if (ex is IOException || ex is UnauthorizedAccessException)
            return Lang.L("ملف من البرنامج ما زال قيد الاستخدام. أغلق البرنامج ثم أعد المحاولة.", "A program file is still in use. Close the program and try again.");
        return Lang.L("تعذر إكمال التثبيت. أعد المحاولة.", "Setup could not finish. Try again.");
    }
}

internal class Manifest {
    public string Version, File, Sha256, Mysql, Released;   // released: the manifest date, the support cut-off proof
    public long Bytes;
    public bool Free;
    public static Manifest Parse(string json) {
        Func<string, string> field = delegate(string key) {
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : "";
        };
        Match sz = Regex.Match(json, "\"bytes\"\\s*:\\s*(\\d+)");
        // the date is served as a header above the changelog: dates inside the notes never count
        int notes = json.IndexOf("\"notes\"");
        // The cut is made only when "notes" appears after position 0. Version, file, hash and size
        // are still read from the whole text.
        string head = notes > 0 ? json.Substring(0, notes) : json;
        Match dt = Regex.Match(head, "\"released\"\\s*:\\s*\"(\\d{4}-\\d{2}-\\d{2})\"");
        return new Manifest {
            Version = field("version"), File = field("file"), Sha256 = field("sha256"), Mysql = field("mysql"),
            Bytes = sz.Success ? Int64.Parse(sz.Groups[1].Value) : 0,
            Released = dt.Success ? dt.Groups[1].Value : "",
            Free = Regex.IsMatch(head, "\"free\"\\s*:\\s*true")
        };
    }
}

// the support window governs updates, and the installer enforces it: a release
// out of window installs no code. the window sits in the license payload
// (the "updates" date). a release dated after the window's end needs the renewal.
internal static class UpdateRights {

    // public half of the key that signs answers to /api/update-check
    const string AnswerKey = "<RSAKeyValue><Modulus>keiKZPAIwtGS3FGbjuUfIlH6NSQ0j2wS1y8V532PkTW2jMnfU5LQ2FhooieH2Y5WqTwngbxC/rUeFE4EKqMXpaWYOPwPHuP0Bhp4h4B9Zv5EsjUKQIAQjxyUCXPsR2H5A10ZU90g6Cl+CpJ6GvTXzap9keNo1yxdkT/UQZ7p4uQsKXV4UrdJqy3PWzkomVNp64QYwA74xTJbXDCC47WdoGJ3Q5vfJyIcSggekqfV5jHUg2EM1Tmna5sDuRI7Qof8XhDoIMHfCeTAe5jdHXrUL5p/BItxvZjwtJKGz0YUTo6NZ6J6UTexSfDcdVnbc9lxWQs6lL8+HUtF4ts7jrrcrw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    // the window recorded by the license, or "" when there is none.
    public static string Until() {
        string[] roots = {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MILANO", "license.json"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MILANO", "license.json")
        };
        // The machine-wide license is tried before the per-user one. The first file yielding a
        // window wins, and an unreadable file falls through to the next.
        foreach (string license in roots) {
            try {
                if (!File.Exists(license)) continue;
                Match lic = Regex.Match(File.ReadAllText(license), "\"license\"\\s*:\\s*\"([^\"]+)\"");
                if (!lic.Success) continue;
                // The stored base64 may carry real whitespace or JSON-escaped line breaks, and
                // both are stripped before decoding.
                string payload = Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Replace(lic.Groups[1].Value, @"\s|\\n|\\r", "")));
                // The quotes may be backslash-escaped because the payload can hold JSON nested as
                // a string.
                Match w = Regex.Match(payload, @"\\?""updates\\?""\s*:\s*\\?""(\d{4}-\d{2}-\d{2})");
                if (w.Success) return w.Groups[1].Value;
            } catch {}
        }
        return "";
    }

    // may updates run to this build? yes with no window, for a free or undated
    // release, or for a release dated within the window.
    public static bool Allowed(Manifest m, string until) {
        // Ordinal comparison is valid because both dates are zero-padded yyyy-mm-dd, which sorts
        // the same as the calendar. A release dated on the window's last day is still allowed.
        return until == "" || m.Free || m.Released == "" || String.CompareOrdinal(m.Released, until) <= 0;
    }

    // a short code for this device, from the machine GUID; "" when it cannot be read
    public static string DeviceCode() {
        try {
            // The 64-bit view is opened so a 32-bit process still reads the machine's own
            // MachineGuid.
            using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                using (RegistryKey sub = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                    string guid = sub == null ? null : sub.GetValue("MachineGuid") as string;
                    if (String.IsNullOrEmpty(guid)) return "";
                    using (SHA256 h = SHA256.Create()) {
                        // Trimming and lowercasing give one code for any casing of the GUID. The
                        // first 16 hex digits are grouped 4-4-4-4 into a 19-character code.
                        string hex = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes("milano:" + guid.Trim().ToLowerInvariant()))).Replace("-", "").Substring(0, 16).ToUpperInvariant();
                        return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
                    }
                }
            }
        } catch { return ""; }
    }

    // the exact text the server signs: changing a field here orphans every client
    public static string AnswerText(string device, string version, bool allowed, string until, string nonce) {
        // The "1" after the tag is the format number of the signed text.
        return String.Join("|", "milano-update", "1", device, version, allowed ? "1" : "0", until, nonce);
    }

    public static bool Verified(string text, string sig) {
        try { using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            // Keeps the imported public key from being stored in a machine key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(AnswerKey);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(text), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(sig));
        } } catch { return false; }
    }

    // the server's verdict on this build, signed against this device, this build
    // and a fresh nonce, or null when it cannot be got and checked
    // (no device code, unreachable, changed answer, bad signature)
    public static string[] AskServer(Manifest m, string downloadsUrl) {
        try {
            string device = DeviceCode();
            if (device == "") return null;
            // Only the scheme, host and port of the downloads URL are kept, so the check always
            // goes to /api/update-check at the server root.
            string nonce = Guid.NewGuid().ToString("N"), server = new Uri(downloadsUrl).GetLeftPart(UriPartial.Authority) + "/api/update-check";
            string body = "{\"device\":\"" + device + "\",\"version\":\"" + m.Version + "\",\"released\":\"" + m.Released + "\",\"nonce\":\"" + nonce + "\"}";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(server);
            req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 8000; req.ReadWriteTimeout = 8000;
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
            string json;
            using (HttpWebResponse rep = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(rep.GetResponseStream(), Encoding.UTF8)) json = sr.ReadToEnd();
            Func<string, string> field = delegate(string key) {
                Match hit = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
                // JSON may escape slashes, and the base64 signature can contain '/', so the escape
                // is undone before comparing or decoding.
                return hit.Success ? hit.Groups[1].Value.Replace(@"\/", "/") : "";
            };
            // Only a literal true counts; a missing field or any other value reads as not allowed.
            bool allowed = Regex.IsMatch(json, @"""allowed""\s*:\s*true");
            string until = field("until");
            // The echoed device, version and nonce must match what was sent. The fresh nonce means
            // an answer saved from an earlier run cannot be replayed.
            if (field("device") != device || field("version") != m.Version || field("nonce") != nonce) return null;
            if (!Verified(AnswerText(device, m.Version, allowed, until, nonce), field("sig"))) return null;
            return new string[] { allowed ? "1" : "0", until };
        } catch { return null; }
    }

    // the server's answer is the whole rule while the device can reach it;
    // an offline setup keeps the license's own window
    public static void Check(Manifest m, string downloadsUrl) {
        string[] verdict = AskServer(m, downloadsUrl);
        // A signed server answer decides alone: "1" returns without reading the license, and a
        // denial throws through Refuse. Only a null verdict falls back to the license window.
        if (verdict != null) { if (verdict[0] == "1") return; Refuse(m, verdict[1]); }
        string until = Until();
        if (!Allowed(m, until)) Refuse(m, until);
    }

    static void Refuse(Manifest m, string until) {
        // A yyyy-mm-dd window is shown as dd/mm/yyyy; any other length is shown as it is.
        string d = until.Length == 10 ? until.Substring(8, 2) + "/" + until.Substring(5, 2) + "/" + until.Substring(0, 4) : until;
        string ar = "الإصدار " + m.Version + " متاح مع تجديد الدعم الفني. تحديثاتك حتى " + d + ". جدّد الدعم الفني من حسابك ثم أعد المحاولة.";
        string en = "Version " + m.Version + " comes with the support renewal. Your updates run until " + d + ". Renew technical support from your account, then try again.";
        throw new SetupError(Lang.L(ar, en));
    }
}

internal class Options {
    public string Root = @"C:\MILANO"; public bool RootGiven;
    public string Url = Config.BaseUrl;      // downloads area
    public string Local;                                       // folder with latest.json and the package, read instead of downloading
    public bool NoService; public bool Unattended; public bool AutoStart; public bool Station; public bool Uninstall;
    public static Options Parse(string[] args) {
        Options o = new Options();
        for (int i = 0; i < args.Length; i++) {
            // Unknown arguments are ignored.
            switch (args[i]) {
                // RootGiven tells an explicit --root apart from the default folder.
                case "--root": o.Root = args[++i]; o.RootGiven = true; break;
                case "--local": o.Local = args[++i]; break;
                case "--url": o.Url = args[++i]; break;
                case "--no-service": o.NoService = true; break;
                case "--unattended": o.Unattended = true; break;
                case "--start": o.AutoStart = true; break;
                // Any value other than "en" selects Arabic, overriding the OS language read at
                // start-up.
                case "--lang": Lang.English = (args[++i] == "en"); break;
                case "--station": o.Station = true; break;
                case "--uninstall": o.Uninstall = true; break;
            }
        }
        return o;
    }
}
}
