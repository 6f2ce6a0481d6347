// Stand-in for rclone.exe, the Windows rclone that the server hands out, for trying and
// testing Pendrive Virtual on Linux under Mono (a downloaded file has no run bit, and Mono
// starts a managed .exe through mono). It hands on to Debian's rclone: it replaces itself with
// /usr/bin/rclone (execv, same arguments), so the process id and the name "rclone" that the
// program keeps are rclone's. For "mount", the drive argument "P:" becomes the folder "P:\" in
// the working directory, created before and removed after rclone ends, so that the letter is
// free again after eject, as on Windows (where WinFsp drops the drive of a killed rclone too).
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

static class Rclone
{
    const string Real = "/usr/bin/rclone";

    [DllImport("libc", SetLastError = true)]
    static extern int execv(string path, string[] argv);

    static int Main(string[] args)
    {
        int i = Array.IndexOf(args, "mount");
        if (i >= 0 && i + 2 < args.Length && args[i + 2].Length == 2 && args[i + 2][1] == ':')
        {
            string dir = Path.Combine(Environment.CurrentDirectory, args[i + 2] + "\\");
            Directory.CreateDirectory(dir);
            args[i + 2] = dir;
            // Quien borra la carpeta espera a que este proceso (que pasa a ser rclone) termine.
            var psi = new ProcessStartInfo("/bin/sh", "-c 'while kill -0 " + Process.GetCurrentProcess().Id +
                " 2>/dev/null; do sleep 1; done; fusermount3 -uz \"$PV_DIR\" 2>/dev/null; rmdir \"$PV_DIR\"'");
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["PV_DIR"] = dir;
            Process.Start(psi);
        }
        string[] argv = new string[args.Length + 2];
        argv[0] = "rclone";
        args.CopyTo(argv, 1);
        execv(Real, argv);
        Console.Error.WriteLine("rclone.exe: no se pudo ejecutar " + Real + " (errno " + Marshal.GetLastWin32Error() + ")");
        return 1;
    }
}
