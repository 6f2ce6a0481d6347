/*
 * Builds a throwaway server setup for the tests: the constructor fills a temporary data folder
 * (users list, the built rclone.exe, a placeholder winfsp.msi), starts server.py on port 0 and
 * reads the chosen port from its first output line, then switches the environment to it. Dispose
 * restores the saved environment, stops the server and deletes the folder. The assembly attribute
 * disables parallel runs because all tests share these process-wide variables and the working
 * directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PendriveVirtual.Tests
{
    // Starts stubs/server.py on a free port with a temporary data folder, as stubs/start does:
    // PV_SERVER points at it, stubs/ goes first on PATH, and the program's data folder
    // (Cfg.AppDir, through XDG_DATA_HOME) is a temporary one and the working directory.
    public class StubServer : IDisposable
    {
        /// <summary>
        /// Four levels up from the test output folder is taken as the repository root.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// A new GUID per fixture keeps separate runs from sharing a data folder.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "pv-test-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        readonly Process server;
        /// <summary>
        /// These saved values are read at field initialisation, before the constructor changes
        /// anything, so Dispose can restore them.
        /// </summary>
        readonly string oldPath = Environment.GetEnvironmentVariable("PATH");
        readonly string oldServer = Environment.GetEnvironmentVariable("PV_SERVER");
        readonly string oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly string oldDir = Environment.CurrentDirectory;

        public StubServer()
        {
            Directory.CreateDirectory(Path.Combine(Data, "files"));
            File.Copy(Path.Combine(Repo, "stubs/users"), Path.Combine(Data, "users"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rclone.exe"), Path.Combine(Data, "files/rclone.exe"));
            File.WriteAllText(Path.Combine(Data, "files/winfsp.msi"), "WinFsp (stand-in)");

            // Port 0 lets the server pick a free port.
            var psi = new ProcessStartInfo("python3", "stubs/server.py \"" + Data + "\" 0");
            psi.WorkingDirectory = Repo;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            server = Process.Start(psi);
            // Standard error is drained in the background; only the first standard output line is
            // read.
            server.BeginErrorReadLine();
            // The port is the third space-separated word of that first line.
            Url = "http://127.0.0.1:" + server.StandardOutput.ReadLine().Split(' ')[2];

            Environment.SetEnvironmentVariable("PV_SERVER", Url);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + ":" + oldPath);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Data, "local"));
            // Cfg.AppDir is read after XDG_DATA_HOME is set, so it lies inside the temporary data
            // folder.
            Environment.CurrentDirectory = Cfg.AppDir;
        }

        public void Dispose()
        {
            // The working directory is moved out of the data folder before that folder is deleted.
            Environment.CurrentDirectory = oldDir;
            Environment.SetEnvironmentVariable("PV_SERVER", oldServer);
            Environment.SetEnvironmentVariable("PATH", oldPath);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
            // SIGTERM, so that the server also stops the rclone serve it started.
            Process.Start("kill", server.Id.ToString()).WaitForExit();
            // Waits up to 10 s for the server to exit.
            server.WaitForExit(10000);
            Directory.Delete(Data, true);
        }
    }

    /// <summary>
    /// Binds this fixture to the name used by [Collection("stubs")], so xUnit creates one server
    /// for all tests in that collection.
    /// </summary>
    [CollectionDefinition("stubs")]
    public class StubCollection : ICollectionFixture<StubServer> { }
}
