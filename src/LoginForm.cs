/*
 * Shows a fixed-size login window that collects a user name, password and drive letter, then runs
 * a connect sequence with the slow steps on background tasks. The constructor lays out the
 * controls top to bottom, lists the free drive letters, and restores the saved user and password
 * from Settings. When the window is shown it may start connecting on its own. DoConnect checks the
 * login, may stop early to raise NeedsRestart after an update, runs the Setup steps, starts the
 * Mount, saves settings and raises Connected.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PendriveVirtual
{
    internal class LoginForm : Form
    {
        private readonly TextBox txtUser, txtPass;
        private readonly ComboBox cmbLetter;
        private readonly CheckBox chkRemember;
        private readonly Button btn;
        private readonly Label lblStatus;
        private readonly ProgressBar bar;
        private readonly LinkLabel lnkWeb;
        /// <summary>
        /// Set only by the constructor; the Shown handler uses it to connect without a click, and
        /// only when a saved password was restored.
        /// </summary>
        private readonly bool autoConnect;

        private static readonly Color Ink = Color.FromArgb(15, 23, 42);
        private static readonly Color Accent = Color.FromArgb(15, 118, 110);
        private static readonly Color Muted = Color.FromArgb(100, 116, 139);

        public LoginForm(bool auto)
        {
            autoConnect = auto;
            Text = "Pendrive Virtual";
            Font = new Font("Segoe UI", 10F);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            // The coordinates below are written for 96 DPI, and WinForms scales them on displays
            // with a higher DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(380, 540);
            Icon = Cfg.AppIcon(32);

            var banner = new Panel { BackColor = Ink };
            banner.SetBounds(0, 0, 380, 104);
            Controls.Add(banner);

            var pic = new PictureBox();
            pic.SetBounds(24, 24, 56, 56);
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            // If the logo resource is absent, the stream is null and FromStream throws; the empty
            // catch leaves the picture blank instead of failing the form.
            try { pic.Image = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png")); }
            catch { }
            banner.Controls.Add(pic);

            var title = new Label { Text = "Pendrive Virtual", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 17F) };
            title.SetBounds(92, 26, 270, 34);
            banner.Controls.Add(title);
            var sub = new Label { Text = "Colectivo Alameda", ForeColor = Color.FromArgb(148, 163, 184) };
            sub.SetBounds(94, 60, 270, 22);
            banner.Controls.Add(sub);

            // y is the running top edge: a label takes 24 pixels and an input plus its gap takes
            // 40 to 42, so the Usuario label sits at 124, its box at 148 and the next label at
            // 190.
            int y = 124;
            AddLabel("Usuario", y); y += 24;
            txtUser = new TextBox();
            txtUser.SetBounds(24, y, 332, 28);
            Controls.Add(txtUser); y += 42;

            AddLabel("Contraseña", y); y += 24;
            txtPass = new TextBox();
            txtPass.UseSystemPasswordChar = true;
            txtPass.SetBounds(24, y, 332, 28);
            Controls.Add(txtPass); y += 42;

            AddLabel("Letra de la unidad", y); y += 24;
            cmbLetter = new ComboBox();
            cmbLetter.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbLetter.SetBounds(24, y, 90, 28);
            Controls.Add(cmbLetter); y += 40;

            chkRemember = new CheckBox();
            chkRemember.Text = "Recordar mis datos en este equipo";
            chkRemember.SetBounds(24, y, 332, 26);
            Controls.Add(chkRemember); y += 40;

            btn = new Button();
            btn.Text = "Conectar pendrive";
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.BackColor = Accent;
            btn.ForeColor = Color.White;
            btn.Font = new Font("Segoe UI Semibold", 11F);
            btn.Cursor = Cursors.Hand;
            btn.SetBounds(24, y, 332, 44);
            btn.Click += (s, e) => DoConnect();
            Controls.Add(btn);
            AcceptButton = btn;
            y += 56;

            bar = new ProgressBar();
            bar.Style = ProgressBarStyle.Marquee;
            bar.SetBounds(24, y, 332, 6);
            bar.Visible = false;
            Controls.Add(bar);
            y += 12;

            lblStatus = new Label();
            lblStatus.ForeColor = Muted;
            lblStatus.SetBounds(24, y, 332, 60);
            Controls.Add(lblStatus);

            lnkWeb = new LinkLabel();
            lnkWeb.Text = "Abrir mi pendrive en el navegador";
            lnkWeb.LinkColor = Accent;
            // The link is pinned near the bottom of the 540-pixel client area instead of following
            // y.
            lnkWeb.SetBounds(24, 506, 332, 22);
            lnkWeb.LinkClicked += (s, e) => System.Diagnostics.Process.Start(Cfg.Server + "/web/");
            Controls.Add(lnkWeb);

            FillLetters();
            txtUser.Text = Settings.Get("User");
            // saved is captured by the Shown handler, so auto-connect depends on a password
            // restored here, not one typed later.
            var saved = Settings.Unprotect(Settings.Get("Pass"));
            if (saved != "") { txtPass.Text = saved; chkRemember.Checked = true; }

            Shown += (s, e) =>
            {
                // Focus goes to the first empty field, or to the button when both are filled.
                if (txtUser.Text == "") txtUser.Focus();
                else if (txtPass.Text == "") txtPass.Focus();
                else btn.Focus();
                if (autoConnect && saved != "") DoConnect();
            };
        }

        private void AddLabel(string text, int y)
        {
            var l = new Label();
            l.Text = text;
            l.Font = new Font("Segoe UI Semibold", 9.5F);
            l.ForeColor = Color.FromArgb(51, 65, 85);
            l.SetBounds(24, y, 332, 22);
            Controls.Add(l);
        }

        private void FillLetters()
        {
            var taken = new System.Collections.Generic.HashSet<char>();
            // Drive names look like "C:\", so the first character is the letter; one-letter
            // subkeys under the current user's Network key are also counted as taken.
            foreach (var d in DriveInfo.GetDrives()) taken.Add(char.ToUpperInvariant(d.Name[0]));
            using (var net = Registry.CurrentUser.OpenSubKey("Network"))
                if (net != null)
                    foreach (var name in net.GetSubKeyNames())
                        if (name.Length == 1) taken.Add(char.ToUpperInvariant(name[0]));
            // Se saltan las del sistema (A, B, C) y se empieza por la P
            foreach (char c in "PQRSTUVWXYZDEFGHIJKLMNO")
                if (!taken.Contains(c)) cmbLetter.Items.Add(c + ":");
            var last = Settings.Get("Letter");
            // The last used letter is reselected only if it is still free. For example, if the
            // last letter was R and R is now taken, IndexOf("R:") gives -1, so the first free item
            // is chosen. The selection is -1 when no letter is free.
            int idx = last == "" ? -1 : cmbLetter.Items.IndexOf(last + ":");
            cmbLetter.SelectedIndex = idx >= 0 ? idx : (cmbLetter.Items.Count > 0 ? 0 : -1);
        }

        public event Action<Mount> Connected;
        public event Action NeedsRestart;

        private void SetStatus(string s, bool error)
        {
            // The status delegate passed to background tasks calls this from worker threads, so
            // the call is reposted to the UI thread before any label is touched.
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => SetStatus(s, error)));
                return;
            }
            lblStatus.ForeColor = error ? Color.FromArgb(185, 28, 28) : Muted;
            lblStatus.Text = s;
        }

        private void SetBusy(bool busy)
        {
            // The chained assignment locks or unlocks every input together, so the fields cannot
            // change while a connect is running.
            btn.Enabled = txtUser.Enabled = txtPass.Enabled = cmbLetter.Enabled = chkRemember.Enabled = !busy;
            btn.Text = busy ? "Conectando..." : "Conectar pendrive";
            btn.BackColor = busy ? Muted : Accent;
            bar.Visible = busy;
        }

        /// <summary>
        /// The method is async void because it is driven by the click and Shown events. Every
        /// exception is caught inside, and the finally block re-enables the form on every path.
        /// </summary>
        private async void DoConnect()
        {
            // The user name is trimmed and lowercased, and it is saved in that form after a
            // successful mount.
            var user = txtUser.Text.Trim().ToLowerInvariant();
            var pass = txtPass.Text;
            if (user == "" || pass == "") { SetStatus("Escribe tu usuario y contraseña.", true); return; }
            if (cmbLetter.SelectedItem == null) { SetStatus("No hay ninguna letra de unidad libre.", true); return; }
            // An item such as "R:" becomes "R".
            var letter = cmbLetter.SelectedItem.ToString().Substring(0, 1);
            bool remember = chkRemember.Checked;
            Action<string> status = (s) => SetStatus(s, false);
            SetBusy(true);
            try
            {
                SetStatus("Comprobando usuario...", false);
                // The login check runs before any update or setup step, so a rejected login stops
                // the sequence before those steps run.
                await Task.Run(() => Net.CheckLogin(user, pass));

                // When an update is applied, NeedsRestart is raised and no mount is attempted;
                // finally still re-enables the controls.
                if (await Task.Run(() => Updater.TryUpdate(status))) { SetStatus("Pendrive Virtual se ha actualizado. Reiniciando...", false); if (NeedsRestart != null) NeedsRestart(); return; }
                await Task.Run(() => Setup.EnsureRclone(status));
                await Task.Run(() => Setup.EnsureWinFsp(status));

                // The letter is checked again because it may have been taken since the list was
                // filled.
                if (Directory.Exists(letter + ":\\"))
                    throw new UserError("La letra " + letter + ": ya está en uso. Elige otra.");

                SetStatus("Conectando la unidad " + letter + ":...", false);
                var mount = await Task.Run(() => Mount.Start(user, pass, letter));

                Settings.Set("User", user);
                Settings.Set("Letter", letter);
                // When Remember is off, null is stored instead of a protected password.
                Settings.Set("Pass", remember ? Settings.Protect(pass) : null);
                // This keeps the password box consistent with what was stored.
                txtPass.Text = remember ? pass : "";
                SetStatus("", false);
                if (Connected != null) Connected(mount);
            }
            catch (UserError x) { SetStatus(x.Message, true); }
            catch (Exception x) { SetStatus("Error inesperado: " + x.Message, true); }
            finally { SetBusy(false); }
        }
    }
}
