using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PendriveVirtual.Tests
{
    // The jobs that run through the stand-ins: sign-in, components and the drive.
    [Collection("stubs")]
    public class StubJobTests
    {
        /// <summary>
        /// Injected by xUnit; Url and Data locate the running server and its data folder.
        /// </summary>
        readonly StubServer stub;
        public StubJobTests(StubServer stub) { this.stub = stub; }

        /// <summary>
        /// Status callback that discards progress text.
        /// </summary>
        static void NoStatus(string s) { }

        [Fact]
        public void SignInChecksPasswordAndServer()
        {
            Net.CheckLogin("ana", "pendrive123");
            Assert.Equal("Usuario o contraseña incorrectos.", Assert.Throws<UserError>(() => Net.CheckLogin("ana", "mala")).Message);
            try
            {
                // Nothing listens on port 1, so the connection fails; finally resets PV_SERVER to
                // the fixture's Url.
                Environment.SetEnvironmentVariable("PV_SERVER", "http://127.0.0.1:1");
                Assert.StartsWith("No se puede contactar con el servidor", Assert.Throws<UserError>(() => Net.CheckLogin("ana", "pendrive123")).Message);
            }
            finally { Environment.SetEnvironmentVariable("PV_SERVER", stub.Url); }
        }

        [Fact]
        public void ComponentsAreFetchedCheckedAndInstalled()
        {
            Setup.EnsureRclone(NoStatus);
            // The installed rclone must match, byte for byte, the file the fixture placed in
            // files/.
            Assert.Equal(File.ReadAllBytes(Path.Combine(stub.Data, "files/rclone.exe")), File.ReadAllBytes(Cfg.RclonePath));
            // Asking for a file the server does not have must fail with a UserError.
            Assert.Contains("no tiene disponible", Assert.Throws<UserError>(() => Setup.Fetch("nada.exe", Path.Combine(Cfg.AppDir, "nada.exe"), NoStatus, "")).Message);

            // WinFsp, si ya constaba, se quita durante la prueba y se deja después como estaba.
            object old;
            // InstallDir is null when the key is missing; passing false below keeps
            // DeleteSubKeyTree from throwing on a missing key.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WinFsp")) old = k == null ? null : k.GetValue("InstallDir");
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WinFsp", false);
            try
            {
                Assert.False(Setup.WinFspInstalled());
                Setup.EnsureWinFsp(NoStatus);
                Assert.True(Setup.WinFspInstalled());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WinFsp", false);
                // The key is recreated only when it existed before the test.
                if (old != null) using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WinFsp")) k.SetValue("InstallDir", old);
            }
        }

        [Fact]
        public void DriveMountsUploadsAndEjects()
        {
            Setup.EnsureRclone(NoStatus);
            Mount m = Mount.Start("ana", "pendrive123", "P");
            int errored;
            try
            {
                Assert.True(Directory.Exists("P:\\"));
                File.WriteAllText(Path.Combine(m.Root, "nota.txt"), "hola");
                // Right after the write the file still counts as a pending upload.
                Assert.True(m.PendingUploads(out errored) > 0);
                string onServer = Path.Combine(stub.Data, "dav/ana/nota.txt");
                // Polls up to 60 × 500 ms = 30 s until nothing is pending and the file is in the
                // server's dav folder.
                for (int i = 0; i < 60 && (m.PendingUploads(out errored) != 0 || !File.Exists(onServer)); i++) Thread.Sleep(500);
                Assert.Equal(0, m.PendingUploads(out errored));
                Assert.Equal("hola", File.ReadAllText(onServer));
            }
            finally { m.Quit(); }
            Assert.False(m.Alive);
            Assert.False(File.Exists(Cfg.StatePath));
            for (int i = 0; i < 20 && Directory.Exists("P:\\"); i++) Thread.Sleep(500);
            Assert.False(Directory.Exists("P:\\"));

            // The cache survives Quit; only CleanCache removes it.
            Assert.True(Directory.Exists(Cfg.CacheDir("ana")));
            m.CleanCache();
            Assert.False(Directory.Exists(Cfg.CacheDir("ana")));
        }
    }
}
