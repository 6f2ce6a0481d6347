/*
 * Runs the tray application as a single instance per user session. A named mutex decides whether
 * this process may start: with `--updated` it waits up to 15 s for the previous instance to
 * release the mutex, and otherwise a second copy shows a message and quits. Before running
 * `TrayApp`'s message loop it sets the TLS protocols, calls `Updater.Cleanup`, and hooks both
 * crash handlers. The mutex is held until `Application.Run` returns.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Threading;

namespace PendriveVirtual
{
    static class Program
    {
        /// <summary>
        /// Writes a timestamp and the full exception text to `error.log` in `Cfg.AppDir`, then
        /// shows only the message. A failed write is swallowed so the dialog still appears. A null
        /// exception is logged as placeholder text with an empty message.
        /// </summary>
        static void ShowCrash(Exception ex)
        {
            string d = ex == null ? "desconocido" : ex.ToString();
            try { File.WriteAllText(Path.Combine(Cfg.AppDir, "error.log"), DateTime.Now + "\r\n" + d); }
            catch { }
            MessageBox.Show("Ha ocurrido un error inesperado en Pendrive Virtual.\n\n" +
                (ex == null ? "" : ex.Message) +
                "\n\nDetalle guardado en %LOCALAPPDATA%\\PendriveVirtual\\error.log",
                Cfg.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        [STAThread]
        static void Main(string[] args)
        {
            bool auto = Array.IndexOf(args, "--auto") >= 0;
            bool updated = Array.IndexOf(args, "--updated") >= 0; // tras un auto-update limpio
            bool created;
            // The mutex is requested with initial ownership, so `created` is false when another
            // process in this session already owns the name.
            using (Mutex mtx = new Mutex(true, "Local\\PendriveVirtual", out created))
            {
                // The old instance starts this process with `--updated` just before exiting.
                // `WaitOne(15000)` returns true once the old instance releases the mutex. An
                // `AbandonedMutexException` also grants ownership, because the owner ended without
                // releasing it.
                if (!created && updated)
                {
                    // La instancia antigua está cerrándose: esperarla (máx. 15 s)
                    try { created = mtx.WaitOne(15000); }
                    catch (AbandonedMutexException) { created = true; }
                }
                if (!created)
                {
                    MessageBox.Show("Pendrive Virtual ya está abierto.\nBúscalo en los iconos junto al reloj.",
                        Cfg.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Setting `Tls13` can throw `NotSupportedException` on runtimes that lack it, so
                // the fallback enables TLS 1.2 alone.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
                catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
                Updater.Cleanup();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // `ThreadException` catches failures inside the UI message loop.
                // `UnhandledException` covers other threads, where `ExceptionObject` may not be an
                // `Exception` and arrives here as null.
                Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { ShowCrash(e.Exception); };
                AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { ShowCrash(e.ExceptionObject as Exception); };
                Application.Run(new TrayApp(auto));
            }
        }
    }
}
