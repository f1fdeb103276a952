// Stand-in for the engine's Windows executables (php.exe, mysqld.exe, httpd.exe, node.exe ...):
// one managed launcher, copied under each name, that replaces itself, keeping its PID, with
// "/bin/sh X.sh args..." beside it. Installed files have no run bit, and Mono starts a managed .exe.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

static class Lanzador {
    [DllImport("libc", SetLastError = true)]
    static extern int execv(string ruta, string[] argv);

    static int Main(string[] args) {
        var argv = new string[args.Length + 3];
        argv[0] = "/bin/sh";
        argv[1] = Path.ChangeExtension(Assembly.GetEntryAssembly().Location, ".sh");
        args.CopyTo(argv, 2);
        execv(argv[0], argv);
        Console.Error.WriteLine("execv " + argv[1] + ": " + Marshal.GetLastWin32Error());
        return 127;
    }
}
