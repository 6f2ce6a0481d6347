/*
 * Round-trips the remembered login settings in the current user's registry: a value set and read
 * back, null clearing it, a password protected and unprotected, and the start-with-Windows flag
 * writing the Run key. The user value and the startup flag are read first and put back in finally,
 * so the test leaves the registry as it found it even when an assertion fails.
 */
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PendriveVirtual.Tests
{
    // El recordatorio del login: valores en HKCU, contraseña cifrada e inicio con Windows.
    public class SettingsTests
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void RemembersValuesProtectsPasswordAndWritesRunKey()
        {
            string oldUser = Settings.Get("User");
            bool oldStartup = Settings.StartWithWindows;
            try
            {
                Settings.Set("User", "ana");
                Assert.Equal("ana", Settings.Get("User"));
                // Clearing with null reads back as an empty string, not null; the restore in
                // finally depends on this.
                Settings.Set("User", null);
                Assert.Equal("", Settings.Get("User"));

                string enc = Settings.Protect("contraseña secreta");
                Assert.NotEqual("contraseña secreta", enc);
                Assert.Equal("contraseña secreta", Settings.Unprotect(enc));
                // Replacing the first four characters of the protected text must make Unprotect
                // return an empty string rather than throw.
                Assert.Equal("", Settings.Unprotect("AAAA" + enc.Substring(4)));

                Settings.StartWithWindows = true;
                Assert.True(Settings.StartWithWindows);
                // The Run value is the quoted executable path followed by --auto.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                    Assert.Equal("\"" + Application.ExecutablePath + "\" --auto", k.GetValue("PendriveVirtual"));
                Settings.StartWithWindows = false;
                Assert.False(Settings.StartWithWindows);
            }
            finally
            {
                // An empty value read at the start goes back as null, the same form used above to
                // clear it.
                Settings.Set("User", oldUser == "" ? null : oldUser);
                Settings.StartWithWindows = oldStartup;
            }
        }
    }
}
