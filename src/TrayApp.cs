/*
 * Keeps the app alive as a notification-area icon with no main window, tracking one mounted drive
 * in `mount` (null means disconnected). The drive comes from `Mount.Adopt` at start or from the
 * login form's `Connected` event. While the drive is mounted, a 2 s timer checks that it is alive
 * and reports its pending upload count; losing the connection clears `mount` and reopens the login
 * form. `Eject` sets `busy`, waits for uploads, quits the mount and then either shows the login
 * form or exits. Handlers run on the UI thread; only `PendingUploads` and `Quit` are sent to the
 * thread pool.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace PendriveVirtual
{
    internal class TrayApp : ApplicationContext
    {
        NotifyIcon tray;
        ToolStripMenuItem miOpen, miStatus, miEject, miStartup, miWeb, miExit;
        System.Windows.Forms.Timer timer;
        LoginForm login;
        Mount mount;                 // pendrive montado (si lo hay)
        /// <summary>
        /// True while `Eject` runs. It blocks `Tick`, a second eject, and the Exit item.
        /// </summary>
        bool busy;
        bool exiting;
        /// <summary>
        /// Limits the upload-failure balloon to once per mounted drive; `OnMounted` resets it.
        /// </summary>
        bool warnedPending;
        int lastPending = 0;

        public TrayApp(bool auto)
        {
            // Menú contextual
            miOpen = new ToolStripMenuItem("Abrir pendrive", null, delegate { OpenDrive(); });
            miOpen.Font = new Font(miOpen.Font, FontStyle.Bold);
            miStatus = new ToolStripMenuItem("Desconectado");
            miStatus.Enabled = false;
            miEject = new ToolStripMenuItem("Expulsar pendrive", null, delegate { Eject(false); });
            miWeb = new ToolStripMenuItem("Abrir en el navegador", null, delegate { Process.Start(Cfg.Server + "/web/"); });
            // Toggles the setting, then reads it back so the check mark shows the stored value.
            miStartup = new ToolStripMenuItem("Iniciar con Windows", null, delegate
            {
                Settings.StartWithWindows = !Settings.StartWithWindows;
                miStartup.Checked = Settings.StartWithWindows;
            });
            miStartup.Checked = Settings.StartWithWindows;
            // Exit goes through `Eject(true)`, so a mounted drive gets the confirmation and the
            // upload wait before the app quits.
            miExit = new ToolStripMenuItem("Salir", null, delegate { Eject(true); });

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.AddRange(new ToolStripItem[] {
                miOpen, miStatus, new ToolStripSeparator(),
                miEject, miWeb, miStartup, new ToolStripSeparator(), miExit });

            tray = new NotifyIcon();
            tray.Icon = Cfg.AppIcon(SystemInformation.SmallIconSize.Width);
            tray.Text = "Pendrive Virtual";
            tray.ContextMenuStrip = menu;
            tray.Visible = true;
            tray.MouseClick += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    if (mount != null) OpenDrive(); else ShowLogin(false);
                }
            };

            timer = new System.Windows.Forms.Timer();
            timer.Interval = 2000;
            timer.Tick += delegate { Tick(); };

            // On logoff or shutdown the mount is quit at once, without waiting for pending
            // uploads.
            SystemEvents.SessionEnding += delegate
            {
                if (mount != null) mount.Quit();
            };

            // ¿El pendrive ya estaba conectado? (la app se reinició)
            mount = Mount.Adopt();
            // A non-null `Adopt` result means a drive is already mounted, so Explorer is not
            // opened again. Otherwise the login form gets the `--auto` flag.
            if (mount != null) OnMounted(false); else ShowLogin(auto);
            UpdateMenu();
        }

        void ShowLogin(bool auto)
        {
            // The form is reused while it is still open, so its event handlers are attached only
            // once per form instance.
            if (login == null || login.IsDisposed)
            {
                login = new LoginForm(auto);
                login.Connected += delegate(Mount m)
                {
                    mount = m;
                    login.Hide();
                    OnMounted(true);
                };
                // The new process is given `--updated` so that it waits on the mutex this instance
                // still holds. The app exits even if the start fails.
                login.NeedsRestart += delegate
                {
                    try { Process.Start(Application.ExecutablePath, "--updated --auto"); }
                    catch { }
                    ExitApp();
                };
                login.FormClosing += delegate(object s, FormClosingEventArgs e)
                {
                    // Closing the login window by hand while disconnected ends the whole app.
                    // `exiting` prevents `ExitApp` from being called twice.
                    if (mount == null && e.CloseReason == CloseReason.UserClosing && !exiting)
                    {
                        exiting = true;
                        ExitApp();
                    }
                };
            }
            login.Show();
            login.WindowState = FormWindowState.Normal;
            login.Activate();
        }

        void OnMounted(bool openExplorer)
        {
            warnedPending = false;
            lastPending = 0;
            timer.Start();
            UpdateMenu();
            tray.ShowBalloonTip(4000, "Pendrive conectado",
                "Tu pendrive está en la unidad " + mount.Letter + ":. " +
                "Para quitarlo usa «Expulsar» en este icono.", ToolTipIcon.Info);
            if (openExplorer) OpenDrive();
        }

        void OpenDrive()
        {
            if (mount == null) return;
            try { Process.Start("explorer.exe", mount.Root); }
            catch { }
        }

        void UpdateMenu()
        {
            bool c = mount != null;
            miOpen.Text = c ? ("Abrir pendrive (" + mount.Letter + ":)") : "Conectar pendrive...";
            miEject.Enabled = c && !busy;
            miExit.Enabled = !busy;
            if (!c) miStatus.Text = "Desconectado";
            string tip = c ? ("Pendrive Virtual · " + mount.User + " (" + mount.Letter + ":)")
                           : "Pendrive Virtual · desconectado";
            // `NotifyIcon.Text` rejects strings longer than 63 characters, so a long user name is
            // cut off.
            tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        }

        // Estado: cuántos archivos aún se están subiendo + comprobación de conexión
        async void Tick()
        {
            // Kept in a local so that, after the await, the code can tell whether `mount` was
            // replaced or cleared meanwhile.
            Mount m = mount;
            if (m == null || busy) return;
            if (!m.Alive)
            {
                timer.Stop();
                mount = null;
                UpdateMenu();
                tray.ShowBalloonTip(6000, "Pendrive desconectado", "Se ha perdido la conexión con la unidad. Vuelve a conectarla.", ToolTipIcon.Warning);
                ShowLogin(false);
                return;
            }
            int errored = 0;
            // `errored` is set through the out parameter on the worker thread before the await
            // resumes. A negative result leaves the status text unchanged.
            int pending = await Task.Run(delegate { return m.PendingUploads(out errored); });

            // ¿Sigue montado este mismo pendrive y sin expulsión en curso?
            if (!ReferenceEquals(mount, m) || busy) return;

            if (pending > 0) miStatus.Text = "⟳ Guardando " + pending + " archivo(s) en el servidor...";
            else if (pending == 0) miStatus.Text = errored > 0 ? ("⚠ " + errored + " archivo(s) no se pudieron guardar") : "✓ Todo guardado en el servidor";

            // Avisar si quedan archivos que no se han podido subir (p. ej. pendrive lleno)
            if (errored > 0 && lastPending >= 0 && !warnedPending)
            {
                warnedPending = true;
                tray.ShowBalloonTip(8000, "Hay archivos sin guardar", "Algunos archivos no se han podido subir "
                    + "(¿pendrive lleno o sin conexión?). Se reintentará automáticamente.", ToolTipIcon.Warning);
            }
            lastPending = pending;
        }

        async void Eject(bool thenExit)
        {
            if (busy) return;
            if (mount == null)
            {
                if (thenExit) ExitApp();
                return;
            }
            if (MessageBox.Show("¿Expulsar el pendrive " + mount.Letter + ":?\n\n" +
                "Antes, guarda y cierra los documentos que tengas abiertos desde el pendrive.",
                Cfg.Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;

            busy = true;
            UpdateMenu();
            Mount m = mount;
            bool warned = false;
            int errored = 0;
            DateTime started = DateTime.Now;
            int left = 0;
            // Polls once a second while the mount is alive, until no uploads are pending. After
            // two minutes the user is asked whether to keep waiting. For example, answering Yes at
            // 2:01 resets `started`, so the question returns around 4:01, and No leaves the loop.
            while (m.Alive)
            {
                left = await Task.Run(delegate { return m.PendingUploads(out errored); });
                if (left <= 0) break;
                miStatus.Text = "⟳ Terminando de guardar " + left + " archivo(s)...";
                if (!warned)
                {
                    warned = true;
                    tray.ShowBalloonTip(5000, "Guardando en el servidor",
                        "Terminando de subir " + left + " archivo(s). No apagues el equipo.", ToolTipIcon.Info);
                }
                if ((DateTime.Now - started).TotalMinutes > 2)
                {
                    if (MessageBox.Show("Aún quedan " + left + " archivo(s) por subir (conexión lenta).\n\n" +
                        "¿Seguir esperando? Si eliges No, se subirán la próxima vez que conectes el pendrive en este equipo.",
                        Cfg.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.No) break;
                    if ((DateTime.Now - started).TotalMinutes > 2) started = DateTime.Now; // preguntar de nuevo en 2 min
                }
                await Task.Delay(1000);
            }
            // Counted again after the loop, which may have ended through `!Alive` or the user's No
            // with uploads still pending. The result decides the cache cleanup and the final
            // balloon text.
            left = await Task.Run(delegate { return m.PendingUploads(out errored); });
            await Task.Run(delegate { m.Quit(); });
            if (left == 0 && errored == 0) m.CleanCache();   // sesión limpia

            // Runs only after `Quit` finishes. Clearing `busy` here re-enables the Eject and Exit
            // items.
            timer.Stop();
            mount = null;
            busy = false;
            UpdateMenu();

            if (thenExit)
            {
                ExitApp();
                return;
            }
            tray.ShowBalloonTip(4000, "Pendrive expulsado",
                (left > 0 || errored > 0)
                    ? "Quedaron archivos pendientes: se subirán la próxima vez que conectes el pendrive en este equipo."
                    : "Todo está guardado en el servidor. Ya puedes apagar el equipo.",
                ToolTipIcon.Info);
            ShowLogin(false);
        }

        /// <summary>
        /// The icon is hidden and disposed so it does not linger in the tray. `ExitThread` then
        /// ends the message loop, letting `Application.Run` in `Main` return and the mutex be
        /// released.
        /// </summary>
        void ExitApp()
        {
            exiting = true;
            timer.Stop();
            tray.Visible = false;
            tray.Dispose();
            ExitThread();
        }
    }
}
