/*
 * Mounts a user's remote WebDAV storage as a local Windows drive letter by running an rclone mount
 * process. Cfg derives the server address and the per-user paths, Settings keeps registry values
 * and DPAPI-protected strings, and Net makes the HTTP calls. Setup and Updater download components
 * listed in the server's /api/client manifest, check them by SHA-256, and put them in place;
 * rclone.exe must be present before Mount.Start, because Start also uses it to obscure the
 * password. Mount.Start writes an encrypted state file that Adopt reads to reattach after a crash.
 * Quit and PendingUploads talk to rclone's loopback remote-control port with a random per-mount
 * password.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PendriveVirtual {

    // ------------------------------------------------------------------ errores claros
    internal class UserError : Exception {
        /// <summary>
        /// Low-level failures throughout this file are rethrown as this type with a Spanish message
        /// written for the end user, so its Message can be shown as is.
        /// </summary>
        public UserError(string msg) : base(msg) {}
    }

    // ------------------------------------------------------------------ configuración
    internal static class Cfg {
        public const string Version = "1.1.0";
        public const string Title = "Pendrive Virtual";
        const string DefaultServer = "https://pendrive.example";

        public static string Server {
            get {
                var env = Environment.GetEnvironmentVariable("PV_SERVER");
                string s = string.IsNullOrEmpty(env) ? DefaultServer : env;
                return s.TrimEnd('/');
            }
        }

        /// <summary>
        /// Every read creates the folder if it is missing, so any path built from it can be written
        /// without first checking that the folder exists.
        /// </summary>
        public static string AppDir {
            get {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PendriveVirtual");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>
        /// The bin folder is created on every read as well, so a download into RclonePath has a
        /// folder to write into.
        /// </summary>
        public static string BinDir {
            get { string d = Path.Combine(AppDir, "bin"); Directory.CreateDirectory(d); return d; }
        }

        public static string RclonePath { get { return Path.Combine(BinDir, "rclone.exe"); } }
        public static string LogPath { get { return Path.Combine(AppDir, "rclone.log"); } }
        public static string StatePath { get { return Path.Combine(AppDir, "sesion.dat"); } }
        /// <summary>
        /// Unlike AppDir, this folder is not created here; Mount.Start creates it. The user name is
        /// used directly as the folder name.
        /// </summary>
        public static string CacheDir(string user) { return Path.Combine(AppDir, "cache", user); }

        /// <summary>
        /// Falls back in three steps: the embedded "icon.ico" resource at the requested size, then
        /// the icon associated with the executable, then the generic system application icon.
        /// </summary>
        public static Icon AppIcon(int size) {
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("icon.ico"))
                    return new Icon(s, size, size);
            } catch {
                try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch { return SystemIcons.Application; }
            }
        }
    }

    // ------------------------------------------------------------------ ajustes del registro y cifrado
    internal static class Settings {
        const string Key = @"Software\CalnoZa\PendriveVirtual";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Returns "" rather than null when the key or the value is missing, so callers can compare
        /// the result with an empty string.
        /// </summary>
        public static string Get(string name) {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) {
                object v = (k == null) ? null : k.GetValue(name);
                return (v == null) ? "" : v.ToString();
            }
        }

        /// <summary>
        /// A null value deletes the entry, and the false argument means no error is raised if it is
        /// already absent.
        /// </summary>
        public static void Set(string name, string value) {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) {
                if (value == null) k.DeleteValue(name, false);
                else k.SetValue(name, value);
            }
        }

        /// <summary>
        /// Encrypts with DPAPI in CurrentUser scope using a fixed entropy string, so only the same
        /// Windows user on this machine can decrypt it. The result is Base64 so it can be stored as
        /// text in the registry or in a file.
        /// </summary>
        public static string Protect(string plain) {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain),
                                                Encoding.UTF8.GetBytes("PendriveVirtual"),
                                                DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Uses the same entropy as Protect. Empty input, invalid Base64 and data from another user
        /// all give "", so callers cannot tell a corrupt value from a missing one.
        /// </summary>
        public static string Unprotect(string enc) {
            try {
                if (string.IsNullOrEmpty(enc)) return "";
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(enc),
                                                      Encoding.UTF8.GetBytes("PendriveVirtual"),
                                                      DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            } catch { return ""; }
        }

        /// <summary>
        /// The getter only checks that the Run value exists, not that it points at this executable.
        /// The setter quotes the path so folders with spaces survive, and it adds "--auto".
        /// </summary>
        public static bool StartWithWindows {
            get { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue("PendriveVirtual") != null; }
            set {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) {
                    if (value) k.SetValue("PendriveVirtual", "\"" + Application.ExecutablePath + "\" --auto");
                    else k.DeleteValue("PendriveVirtual", false);
                }
            }
        }
    }

    // ------------------------------------------------------------------ red
    internal static class Net {
        /// <summary>
        /// The timeout covers both getting the response and each read or write on its stream.
        /// Loopback URLs skip the system proxy. Basic credentials are added only when user is
        /// non-null, encoded as UTF-8 "user:pass".
        /// </summary>
        public static HttpWebRequest Req(string url, string method, string user, string pass, int timeoutMs) {
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.Method = method;
            r.UserAgent = "PendriveVirtual/" + Cfg.Version;
            r.Timeout = timeoutMs;
            r.ReadWriteTimeout = timeoutMs;
            if (url.StartsWith("http://127.0.0.1")) r.Proxy = null; // el mando de rclone, en local
            if (user != null) r.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass));
            return r;
        }

        /// <summary>
        /// Gives -1 when no HTTP response arrived (DNS failure, timeout, refused connection), which
        /// lets CheckLogin tell a network problem from a server error.
        /// </summary>
        static int StatusOf(WebException ex) {
            var resp = ex.Response as HttpWebResponse;
            return (resp == null) ? -1 : (int)resp.StatusCode;
        }

        // Comprueba usuario y contraseña contra el pendrive (comprobación rápida).
        public static void CheckLogin(string user, string pass) {
            // A PROPFIND with Depth 0 on /dav/ asks only for the root's own properties, which
            // makes it a cheap request that still needs valid credentials. The empty body requires
            // ContentLength 0.
            var r = Req(Cfg.Server + "/dav/", "PROPFIND", user, pass, 20000);
            r.Headers["Depth"] = "0";
            r.ContentLength = 0;
            try {
                // GetResponse throws a WebException for error status codes, so returning normally
                // means the login was accepted; the body is discarded.
                using (WebResponse resp = r.GetResponse()) { }
            } catch (WebException ex) {
                // Checked in order: 401 for bad credentials, 429 for rate limiting, any other HTTP
                // code, and finally -1 for no response at all.
                int code = StatusOf(ex);
                if (code == 401) throw new UserError("Usuario o contraseña incorrectos.");
                if (code == 429) throw new UserError("Demasiados intentos fallidos. Espera 15 minutos y vuelve a probar.");
                if (code > 0) throw new UserError("El servidor ha respondido con un error (" + code + ").");
                throw new UserError("No se puede contactar con el servidor. Comprueba la conexión a Internet.\n\n(" + ex.Message + ")");
            }
        }

        /// <summary>
        /// No credentials are sent. The body must be a JSON object, otherwise the deserializer
        /// throws and the exception reaches the caller.
        /// </summary>
        public static Dictionary<string, object> GetJson(string url) {
            var r = Req(url, "GET", null, null, 20000);
            using (WebResponse resp = r.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
        }

        // Descarga con aviso de progreso; falla si la descarga se corta.
        public static void Download(string url, string dest, Action<int> progress) {
            // Each read may wait up to 60 s, which is longer than the 20 s used for the small JSON
            // calls.
            var r = Req(url, "GET", null, null, 60000);
            using (WebResponse resp = r.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (FileStream fs = File.Create(dest)) {
                // ContentLength is -1 when the server omits it; in that case no progress is
                // reported and the truncation check below is skipped.
                long total = resp.ContentLength;
                long read = 0;
                byte[] buf = new byte[81920];
                int n; int last = -1;
                while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                    fs.Write(buf, 0, n);
                    read += n;
                    if (total > 0 && progress != null) {
                        // For example, 40960 of 81920 bytes gives 50. Progress is reported only
                        // when the integer percentage changes, so the callback runs at most about
                        // 101 times.
                        int pct = (int)(read * 100 / total);
                        if (pct != last) { last = pct; progress(pct); }
                    }
                }
                // A stream that ends early still returns 0 from Read, so this comparison is the
                // only thing that detects a cut-off download.
                if (total > 0 && read != total)
                    throw new IOException("la descarga se cortó (" + read + " de " + total + " bytes)");
            }
        }

        /// <summary>
        /// Produces lowercase hex with no dashes, so it can be compared with == against the
        /// "sha256" strings from the server manifest.
        /// </summary>
        public static string Sha256(string path) {
            using (SHA256 hash = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                return BitConverter.ToString(hash.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
    }

    // ------------------------------------------------------------------ componentes (instalación y actualización)
    internal static class Setup {
        /// <summary>
        /// Looks first for InstallDir under SOFTWARE\WinFsp in the 32-bit registry view, ignoring
        /// any registry error. It then falls back to the x64 DLL under Program Files (x86).
        /// </summary>
        public static bool WinFspInstalled() {
            try {
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\WinFsp"))
                    if (k != null && k.GetValue("InstallDir") != null) return true;
            } catch {}
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            return File.Exists(Path.Combine(pf, @"WinFsp\bin\winfsp-x64.dll"));
        }

        /// <summary>
        /// Downloads /api/client again on every call, so each ShaOf or Fetch makes its own manifest
        /// request. The expected shape is {"files": {name: {"sha256": ...}}}, and a missing entry
        /// becomes a UserError.
        /// </summary>
        static Dictionary<string, object> FileInfo(string name) {
            Dictionary<string, object> m;
            try { m = Net.GetJson(Cfg.Server + "/api/client"); }
            catch (Exception e) { throw new UserError("No se pudo consultar el servidor: " + e.Message); }
            var files = m.ContainsKey("files") ? m["files"] as Dictionary<string, object> : null;
            if (files == null || !files.ContainsKey(name))
                throw new UserError("El servidor no tiene disponible el componente " + name + ". Avisa al administrador.");
            return (Dictionary<string, object>)files[name];
        }

        public static string ShaOf(string name) { return (string)FileInfo(name)["sha256"]; }

        // Baja un archivo del servidor, lo verifica (SHA-256) y lo deja en su sitio. Hasta 3 intentos.
        public static void Fetch(string name, string dest, Action<string> status, string label) {
            string sha = ShaOf(name);
            // Calling this again is cheap once the file is in place: a matching hash skips the
            // download entirely.
            if (File.Exists(dest) && Net.Sha256(dest) == sha) return; // ya está bien (repetición)
            string tmp = dest + ".part";
            string last = "";
            for (int attempt = 1; attempt <= 3; attempt++) {
                string l = (attempt == 1) ? label : label + " (reintento " + attempt + " de 3)";
                try {
                    Net.Download(Cfg.Server + "/download/" + name, tmp,
                                 pct => status(l + " " + pct + " %"));
                    // A hash mismatch is treated like a failed attempt and is retried.
                    if (Net.Sha256(tmp) == sha) {
                        // File.Move does not overwrite, so an older dest must be removed first.
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(tmp, dest);
                        return;
                    }
                    last = "el archivo descargado no coincide con el del servidor";
                } catch (WebException ex) { last = ex.Message; }
                catch (IOException ex) { last = ex.Message; }
                // Removes the partial or corrupt file so the next attempt starts empty.
                try { File.Delete(tmp); } catch {}
                if (attempt < 3) Thread.Sleep(3000);
            }
            throw new UserError("No se pudo descargar " + name + " tras 3 intentos (" + last +
                ").\n\nComprueba la conexión. Si sigue pasando, puede que el antivirus esté bloqueando la descarga.");
        }

        public static void EnsureRclone(Action<string> status) {
            status("Comprobando el programa de conexión...");
            Fetch("rclone.exe", Cfg.RclonePath, status, "Descargando el programa de conexión (solo la primera vez)...");
        }

        /// <summary>
        /// Does nothing if WinFsp is already found. Otherwise it fetches the MSI to the temp folder
        /// and runs msiexec elevated through the "runas" verb, which requires UseShellExecute.
        /// </summary>
        public static void EnsureWinFsp(Action<string> status) {
            if (WinFspInstalled()) return;
            string msi = Path.Combine(Path.GetTempPath(), "PendriveVirtual-winfsp.msi");
            Fetch("winfsp.msi", msi, status, "Descargando el componente de unidades...");
            status("Instalando el componente de unidades (WinFsp)...\nAcepta el aviso de Windows. Solo pasa una vez en este equipo.");
            var psi = new ProcessStartInfo("msiexec.exe", "/i \"" + msi + "\" /passive /norestart");
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            try {
                using (Process p = Process.Start(psi)) p.WaitForExit();
            } catch (System.ComponentModel.Win32Exception) {
                throw new UserError("Para usar el pendrive como unidad hace falta instalar WinFsp una vez, con permiso de administrador.\n\nMientras tanto puedes usar el acceso por navegador.");
            }
            try { File.Delete(msi); } catch {}
            // The msiexec exit code is not read, so checking the installation again is the only
            // test of whether it succeeded.
            if (!WinFspInstalled()) throw new UserError("No se completó la instalación de WinFsp. Vuelve a intentarlo o pide ayuda a informática.");
        }
    }

    // ------------------------------------------------------------------ actualización
    internal static class Updater {
        /// <summary>
        /// Removes the ".old" copy that TryUpdate renames the running executable to; that copy
        /// could not be deleted during the run that created it.
        /// </summary>
        public static void Cleanup() { // resto de una actualización anterior
            try { File.Delete(Application.ExecutablePath + ".old"); } catch {}
        }

        // Devuelve true si se ha actualizado (hay que reiniciar el programa).
        public static bool TryUpdate(Action<string> status) {
            string exe = Application.ExecutablePath;
            string fresh = exe + ".new";
            string old = exe + ".old";
            try {
                if (Net.Sha256(exe) == Setup.ShaOf("PendriveVirtual.exe")) return false; // ya está al día
                Setup.Fetch("PendriveVirtual.exe", fresh, status, "Actualizando Pendrive Virtual...");
                if (File.Exists(old)) File.Delete(old);
                File.Move(exe, old);          // se puede renombrar aunque el programa esté en marcha
                // If the new file cannot take the executable's name, the old file is moved back
                // before rethrowing to the outer catch.
                try { File.Move(fresh, exe); } catch { File.Move(old, exe); throw; }
                return true;
            } catch {
                try { File.Delete(fresh); } catch {}
                return false; // si falla, se sigue con la versión actual
            }
        }
    }

    // ------------------------------------------------------------------ la unidad (rclone)
    internal class Mount {
        public string User;
        public string Letter;
        public Process Proc;
        /// <summary>
        /// The port and password for rclone's remote-control endpoint are set by Start or restored
        /// by Adopt, and every Rc call needs them.
        /// </summary>
        int rcPort;
        string rcPass;

        /// <summary>
        /// Reading HasExited can throw, for example on a process object that cannot be queried, and
        /// that case is reported as not alive.
        /// </summary>
        public bool Alive { get { try { return Proc != null && !Proc.HasExited; } catch { return false; } } }
        /// <summary>
        /// A letter "P" gives "P:\", the path Start polls until the drive appears.
        /// </summary>
        public string Root { get { return Letter + ":\\"; } }

        static string Q(string s) { return "\"" + s + "\""; }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused loopback port, which is then released so
        /// rclone can bind it.
        /// </summary>
        static int FreePort() {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>
        /// n random bytes become 2n uppercase hex characters; 16 bytes give a 32-character
        /// password.
        /// </summary>
        static string RandomHex(int n) {
            byte[] b = new byte[n];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "");
        }

        // Contraseña "ofuscada" en el formato que espera rclone.
        static string Obscure(string pass) {
            // The "-" argument makes rclone read the password from standard input, which keeps it
            // off the command line.
            var psi = new ProcessStartInfo(Cfg.RclonePath, "obscure -");
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardInput = true; psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi)) {
                byte[] b = Encoding.UTF8.GetBytes(pass);
                // Raw UTF-8 bytes are written to the base stream so the writer's own encoding
                // cannot change them. Closing the input signals end of data.
                p.StandardInput.BaseStream.Write(b, 0, b.Length);
                p.StandardInput.Close();
                // Standard output is read to the end before WaitForExit, so a full output pipe
                // cannot leave both processes waiting on each other.
                string o = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                if (p.ExitCode != 0 || o == "") throw new UserError("No se pudo preparar la conexión (rclone obscure).");
                return o;
            }
        }

        /// <summary>
        /// Depends on rclone.exe being present, since Obscure runs it before the mount starts. The
        /// old log is deleted so that LogTail shows only this run's messages.
        /// </summary>
        public static Mount Start(string user, string pass, string letter) {
            var m = new Mount();
            m.User = user;
            m.Letter = letter;
            m.rcPort = FreePort();
            m.rcPass = RandomHex(16);
            string cache = Cfg.CacheDir(user);
            Directory.CreateDirectory(cache);
            try { File.Delete(Cfg.LogPath); } catch {}

            string args = string.Join(" ", new[] {
                "mount", "pv:", letter + ":",
                "--network-mode",
                "--volname", Q(@"\\pendrive\" + user),
                "--vfs-cache-mode", "writes",
                "--vfs-write-back", "2s",
                "--vfs-cache-max-age", "1h",
                "--cache-dir", Q(cache),
                "--dir-cache-time", "10s",
                "--attr-timeout", "1s",
                "--poll-interval", "0",
                "--timeout", "10m",
                "--contimeout", "15s",
                "--low-level-retries", "20",
                "--log-file", Q(Cfg.LogPath),
                "--log-level", "NOTICE",
                "--rc", "--rc-addr", "127.0.0.1:" + m.rcPort,
                "--user-agent", "PendriveVirtual/" + Cfg.Version
            });

            var psi = new ProcessStartInfo(Cfg.RclonePath, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = Cfg.AppDir;
            // The remote "pv:" named in the arguments is defined by the RCLONE_CONFIG_PV_*
            // variables rather than the config file. The remote-control credentials are also
            // passed through the environment so they never appear in the process command line.
            psi.EnvironmentVariables["RCLONE_CONFIG"] = Path.Combine(Cfg.AppDir, "rclone.conf");
            psi.EnvironmentVariables["RCLONE_CONFIG_PV_TYPE"] = "webdav";
            psi.EnvironmentVariables["RCLONE_CONFIG_PV_URL"] = Cfg.Server + "/dav/";
            psi.EnvironmentVariables["RCLONE_CONFIG_PV_VENDOR"] = "owncloud";
            psi.EnvironmentVariables["RCLONE_CONFIG_PV_USER"] = user;
            psi.EnvironmentVariables["RCLONE_CONFIG_PV_PASS"] = Obscure(pass);
            psi.EnvironmentVariables["RCLONE_RC_USER"] = "pv";
            psi.EnvironmentVariables["RCLONE_RC_PASS"] = m.rcPass;
            m.Proc = Process.Start(psi);

            // esperar a que la letra aparezca
            DateTime limit = DateTime.Now.AddSeconds(40);
            // Polls every 300 ms for up to 40 s. An early exit of rclone is reported together with
            // the end of its log, and the state file is written only once the drive root exists.
            while (DateTime.Now < limit) {
                if (m.Proc.HasExited) throw new UserError("No se pudo conectar la unidad " + letter + ":.\n\n" + LogTail());
                if (Directory.Exists(m.Root)) { m.SaveState(); return m; }
                Thread.Sleep(300);
            }
            // On timeout the process is killed so it cannot mount the drive later without anyone
            // tracking it.
            try { m.Proc.Kill(); } catch {}
            throw new UserError("La unidad tarda demasiado en aparecer.\n\n" + LogTail());
        }

        /// <summary>
        /// Returns at most the last 4 log lines: 10 lines give from = 6 and 4 lines, 2 lines give
        /// from = 0 and 2 lines. If the log cannot be read it returns "".
        /// </summary>
        static string LogTail() {
            try {
                string[] l = File.ReadAllLines(Cfg.LogPath);
                int from = Math.Max(0, l.Length - 4);
                return "Detalle técnico:\n" + string.Join("\n", l, from, l.Length - from);
            } catch { return ""; }
        }

        /// <summary>
        /// Stores the five pipe-separated fields that Adopt expects, in the same order, protected
        /// with Settings.Protect.
        /// </summary>
        void SaveState() {
            string data = Proc.Id + "|" + rcPort + "|" + rcPass + "|" + Letter + "|" + User;
            File.WriteAllText(Cfg.StatePath, Settings.Protect(data));
        }

        // ¿Seguía corriendo rclone si el programa se cerró de golpe?
        public static Mount Adopt() {
            try {
                if (!File.Exists(Cfg.StatePath)) return null;
                string data = Settings.Unprotect(File.ReadAllText(Cfg.StatePath));
                File.Delete(Cfg.StatePath);
                string[] f = data.Split('|');
                if (f.Length != 5) return null;
                Process p = Process.GetProcessById(int.Parse(f[0]));
                if (p.HasExited || !p.ProcessName.Equals("rclone", StringComparison.OrdinalIgnoreCase)) return null;
                var m = new Mount();
                m.Proc = p;
                m.rcPort = int.Parse(f[1]);
                m.rcPass = f[2];
                m.Letter = f[3];
                m.User = f[4];
                m.SaveState();
                return m;
            } catch { return null; }
        }

        /// <summary>
        /// Sends an empty JSON object by POST with Basic credentials "pv" and rcPass and a 5 s
        /// timeout, and returns the raw response body.
        /// </summary>
        string Rc(string cmd) {
            var r = Net.Req("http://127.0.0.1:" + rcPort + "/" + cmd, "POST", "pv", rcPass, 5000);
            r.ContentType = "application/json";
            byte[] b = Encoding.UTF8.GetBytes("{}");
            r.ContentLength = b.Length;
            using (Stream s = r.GetRequestStream()) s.Write(b, 0, b.Length);
            using (WebResponse resp = r.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// A missing or null entry counts as 0. Convert handles whichever numeric type the JSON
        /// deserializer produced.
        /// </summary>
        static int Int(Dictionary<string, object> d, string k) {
            return (d == null || !d.ContainsKey(k) || d[k] == null) ? 0 : Convert.ToInt32(d[k]);
        }

        // Ficheros que aún no han terminado de subir al pendrive.
        public int PendingUploads(out int errored) {
            errored = 0;
            try {
                var m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Rc("vfs/stats"));
                var d = m.ContainsKey("diskCache") ? m["diskCache"] as Dictionary<string, object> : null;
                errored = Int(d, "erroredFiles");
                return Int(d, "uploadsInProgress") + Int(d, "uploadsQueued");
            } catch { return -1; } // no se sabe; se avisará solo al cerrar
        }

        /// <summary>
        /// Asks rclone to quit first, then waits up to 15 s before killing it. Deleting the state
        /// file afterwards stops Adopt from reattaching to this mount.
        /// </summary>
        public void Quit() {
            try { Rc("core/quit"); } catch {} // la desmonta bien y espera (--vfs-write-back)
            try {
                if (!Proc.WaitForExit(15000)) Proc.Kill();
            } catch {}
            try { File.Delete(Cfg.StatePath); } catch {}
        }

        /// <summary>
        /// Deletes the whole cache folder for this user, ignoring any error.
        /// </summary>
        public void CleanCache() {
            try { Directory.Delete(Cfg.CacheDir(User), true); } catch {}
        }
    }
}
