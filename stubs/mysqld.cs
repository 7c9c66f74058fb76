// Stand-in for mysqld.exe, the database server binary that a package carries under <mysql>/bin.
// It is not a database: it appends its call to calls.log in $DORBETIA_STUBS, creates <datadir>/mysql
// on --initialize-insecure and registers service NAME, stopped, on --install NAME.
using System;
using System.IO;
using System.Linq;

static class Mysqld
{
    static int Main(string[] args)
    {
        var state = Environment.GetEnvironmentVariable("DORBETIA_STUBS") ?? Path.Combine(Path.GetTempPath(), "dorbetia-stubs");
        Directory.CreateDirectory(Path.Combine(state, "services"));
        File.AppendAllText(Path.Combine(state, "calls.log"), "mysqld.exe " + string.Join(" ", args) + "\n");
        if (args.Contains("--initialize-insecure"))
            Directory.CreateDirectory(Path.Combine(args.First(a => a.StartsWith("--datadir=")).Substring(10).Trim('"'), "mysql"));
        int i = Array.IndexOf(args, "--install");
        if (i >= 0) File.WriteAllText(Path.Combine(state, "services", args[i + 1]), "STOPPED\n");
        return 0;
    }
}
