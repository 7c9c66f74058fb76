/*
 * Calls the setup library's rule types in process: manifest parsing, the update-window check,
 * verification of a server answer, error codes and messages, and the bytes of a shortcut file. The
 * constructor sets Lang to English, so every message is compared in English. The test that reads a
 * license points XDG_CONFIG_HOME at a temporary folder and clears it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DorbeTia;
using Xunit;

// The rules the jobs rest on, in process and in English.
public class RuleTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so this runs before every test.
    /// </summary>
    public RuleTests() { Lang.English = true; }

    [Fact]
    public void Manifest_reads_each_field_and_no_date_or_free_inside_the_notes()
    {
        var m = Manifest.Parse("{\"version\":\"2.1\",\"file\":\"M.zip\",\"sha256\":\"AB\",\"bytes\":1234,\"mysql\":\"mysql-8.0\",\"released\":\"2026-05-01\",\"free\":true,\"notes\":\"x\"}");
        // bytes comes back as a long, hence 1234L.
        Assert.Equal(new object[] { "2.1", "M.zip", "AB", 1234L, "mysql-8.0", "2026-05-01", true },
                     new object[] { m.Version, m.File, m.Sha256, m.Bytes, m.Mysql, m.Released, m.Free });

        // released and free count only at the top level. The same names inside notes leave
        // Released empty and Free false.
        var notes = Manifest.Parse("{\"version\":\"2.1\",\"notes\":{\"released\":\"2020-01-01\",\"free\":true}}");
        Assert.Equal("", notes.Released);
        Assert.False(notes.Free);
    }

    [Fact]
    public void Updates_are_allowed_with_no_window_a_free_or_undated_release_or_one_within_the_window()
    {
        Manifest Dated(string released, bool free = false) => new Manifest { Version = "2.1", Released = released, Free = free };
        // An empty window allows every release.
        Assert.True(UpdateRights.Allowed(Dated("2026-05-01"), ""));
        Assert.True(UpdateRights.Allowed(Dated("2026-05-01", true), "2026-01-31"));
        Assert.True(UpdateRights.Allowed(Dated(""), "2026-01-31"));
        // The window includes its last day. A release one day later is refused.
        Assert.True(UpdateRights.Allowed(Dated("2026-01-31"), "2026-01-31"));
        Assert.False(UpdateRights.Allowed(Dated("2026-02-01"), "2026-01-31"));
    }

    [Fact]
    public void Check_refuses_a_release_after_the_license_window_with_the_renewal_message()
    {
        var config = Path.Combine(Path.GetTempPath(), "dorbetia-config-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(config, "MILANO"));
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"updates\":\"2026-01-31\"}"));
        File.WriteAllText(Path.Combine(config, "MILANO", "license.json"), "{\"license\":\"" + payload + "\"}");
        // The variable is process-wide, so the finally block clears it for the tests that follow.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            var e = Assert.Throws<SetupError>(() => UpdateRights.Check(new Manifest { Version = "2.1", Released = "2026-05-01" }, "http://127.0.0.1:9/"));
            // StartsWith allows more text after the renewal message.
            Assert.StartsWith("Version 2.1 comes with the support renewal. Your updates run until 31/01/2026.", e.Message);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null); }
    }

    [Fact]
    public void A_server_answer_with_a_bad_signature_is_not_verified()
    {
        var text = UpdateRights.AnswerText("ABCD-EF01-2345-6789", "2.1", true, "2027-01-01", "n");
        Assert.False(UpdateRights.Verified(text, Convert.ToBase64String(new byte[256])));
        // Text that is not base64 gives false rather than an exception.
        Assert.False(UpdateRights.Verified(text, "not base64"));
    }

    [Fact]
    public void Report_gives_a_stable_code_and_the_message_a_cashier_reads()
    {
        Assert.Matches("^[0-9A-F]{6}$", Report.Code(new SetupError("a")));
        // The code depends on the message only. The second argument does not change it, and a
        // different message gives a different code.
        Assert.Equal(Report.Code(new SetupError("a")), Report.Code(new SetupError("a", "other detail")));
        Assert.NotEqual(Report.Code(new SetupError("a")), Report.Code(new SetupError("b")));

        Assert.Equal("Own words", Report.Message(new SetupError("Own words")));
        Assert.Equal("A program file is still in use. Close the program and try again.", Report.Message(new IOException("x")));
        Assert.Equal(Report.Message(new IOException("x")), Report.Message(new UnauthorizedAccessException("x")));
        Assert.Equal("Setup could not finish. Try again.", Report.Message(new InvalidOperationException("x")));
    }

    [Fact]
    public void Shortcut_reads_back_at_the_format_offsets()
    {
        var file = Path.GetTempFileName();
        ShellLink.Save(file, @"C:\MILANO\Program\MILANO.exe", "مسارات");
        var b = File.ReadAllBytes(file);

        Assert.Equal(0x4C, BitConverter.ToInt32(b, 0));
        Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(b.Skip(4).Take(16).ToArray()));
        Assert.Equal(0x86, BitConverter.ToInt32(b, 20));        // HasLinkInfo, HasName, IsUnicode
        // LinkInfo follows the 76-byte header, and its first int is its size. The 28-character
        // path plus its terminator takes 29 bytes, so the size is 28 + 17 + 29 + 1 = 75.
        int info = 76, infoSize = BitConverter.ToInt32(b, info);
        // The path offset is relative to LinkInfo: 28 + 17 = 45, which puts the path at byte 121.
        int path = info + BitConverter.ToInt32(b, info + 16);   // LocalBasePathOffset
        Assert.Equal(@"C:\MILANO\Program\MILANO.exe", Encoding.ASCII.GetString(b, path, Array.IndexOf(b, (byte)0, path) - path));
        // NAME_STRING starts right after LinkInfo, at 76 + 75 = 151.
        int name = info + infoSize;
        Assert.Equal(6, BitConverter.ToUInt16(b, name));
        // Six UTF-16 characters take 12 bytes after the 2-byte count.
        Assert.Equal("مسارات", Encoding.Unicode.GetString(b, name + 2, 12));
        Assert.Equal(0, BitConverter.ToInt32(b, name + 14));    // the terminal block ends the file
        // The file ends 4 bytes after the terminal block starts, at 151 + 18 = 169 bytes.
        Assert.Equal(name + 18, b.Length);
    }
}
