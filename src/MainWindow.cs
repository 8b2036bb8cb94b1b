/*
 * Builds a fixed-size window that shows either a pairing panel or a files panel, depending on
 * whether the profile holds a session, and keeps running in the notification area when closed.
 * Pairing runs profile.Connect on a worker thread and then starts a sync. Syncs run when the
 * window is shown, on each timer tick unless paused, on resume and from "Sync now". One busy flag,
 * checked and set on the UI thread, keeps connect and sync from overlapping and disables the
 * buttons while either runs. Exiting during an operation is deferred: Quit sets exiting, and the
 * running task closes the window when it ends.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Dradevel.Windows {
    internal sealed class MainWindow : Form {
        private static readonly Color Ink = Color.FromArgb(17, 17, 17), Green = Color.FromArgb(197, 250, 115);
        private readonly Profile profile;
        private readonly Panel pairing = new Panel(), files = new Panel();
        private readonly ComboBox hosts = new ComboBox();
        private readonly TextBox code = new TextBox();
        private readonly Label info = new Label(), folder = new Label();
        private readonly ListBox activity = new ListBox();
        private readonly Button connect, sync, pause, disconnect;
        private readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Ticks every 15 s; a tick that lands while an operation is running does nothing, because
        /// RunSync returns when busy is set.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 15000 };
        /// <summary>
        /// All three flags are read and written only on the UI thread; exiting tells a real exit
        /// apart from hiding to the tray.
        /// </summary>
        private bool busy, paused, exiting;
        private static Label LabelAt(Control parent, string text, int x, int y, int w, int h) { var e = new Label { Text = text }; e.SetBounds(x, y, w, h); parent.Controls.Add(e); return e; }
        private static Button ButtonAt(Control p, string text, int x, int y, int w, EventHandler click) { var e = new Button { Text = text, AccessibleName = text, FlatStyle = FlatStyle.Flat, BackColor = Color.White }; e.SetBounds(x, y, w, 35); e.Click += click; p.Controls.Add(e); return e; }
        internal MainWindow(Profile profile) {
            this.profile = profile;
            Text = "Dradevel for Windows"; ClientSize = new Size(572, 433); AutoScaleMode = AutoScaleMode.Dpi; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10F); BackColor = Color.White; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            var bar = new Panel { BackColor = Ink }; bar.SetBounds(0, 0, 572, 77); Controls.Add(bar);
            var logo = new PictureBox { SizeMode = PictureBoxSizeMode.CenterImage, AccessibleName = "Dradevel" };
            // The image is copied into a fresh Bitmap so the stream and the stream-backed bitmap
            // can both be disposed, since GDI+ needs a bitmap's source stream for that bitmap's
            // whole life.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("wordmark.png")) using (var bitmap = new Bitmap(stream)) logo.Image = new Bitmap(bitmap);
            logo.SetBounds(12, 7, 151, 63); bar.Controls.Add(logo);
            var tagline = LabelAt(bar, "Files for Windows", 355, 27, 193, 25); tagline.ForeColor = Color.White; tagline.TextAlign = ContentAlignment.MiddleRight;
            // Both panels share one rectangle, and UpdateView makes exactly one of them visible.
            pairing.SetBounds(0, 77, 572, 280); files.Bounds = pairing.Bounds; Controls.Add(pairing); Controls.Add(files);
            var title = LabelAt(pairing, "Connect your Dradevel account", 24, 17, 520, 35); title.Font = new Font(Font.FontFamily, 16F, FontStyle.Bold);
            LabelAt(pairing, "Account", 24, 62, 530, 24);
            hosts.DropDownStyle = ComboBoxStyle.DropDownList; hosts.AccessibleName = "Dradevel server"; hosts.SetBounds(24, 96, 300, 32);
            // A fixture origin replaces Primary as the only choice; Pilot is added only when there
            // is no fixture and it is not already listed.
            hosts.Items.Add(profile.fixture ?? Profile.Primary);
            if (profile.fixture == null && !hosts.Items.Contains(Profile.Pilot)) hosts.Items.Add(Profile.Pilot);
            hosts.SelectedIndex = 0; pairing.Controls.Add(hosts);
            ButtonAt(pairing, "Get pairing code ↗", 340, 92, 184, (_, __) => Open((string)hosts.SelectedItem + Profile.AccountPath));
            LabelAt(pairing, "Pairing code", 24, 155, 480, 24);
            code.UseSystemPasswordChar = true; code.AccessibleName = "Pairing code"; code.SetBounds(24, 184, 300, 35); code.MaxLength = 64; pairing.Controls.Add(code);
            connect = ButtonAt(pairing, "Connect PC", 340, 180, 184, async (_, __) => await Connect()); connect.BackColor = Green;
            folder.SetBounds(24, 14, 524, 42); folder.AutoEllipsis = true; files.Controls.Add(folder);
            // Any exception from CheckRoot or from launching the folder ends up in the status line
            // instead of escaping the handler.
            ButtonAt(files, "Open folder", 24, 60, 118, (_, __) => { try { profile.CheckRoot(); Open(profile.location.root); } catch (Exception e) { Status(e.Message); } });
            sync = ButtonAt(files, "Sync now", 151, 60, 111, async (_, __) => await RunSync()); sync.BackColor = Green;
            // Pausing only stops timer syncs, and "Sync now" still runs; resuming syncs at once
            // instead of waiting for the next tick.
            pause = ButtonAt(files, "Pause", 271, 60, 105, async (_, __) => { paused = !paused; UpdateView(); if (paused) Status("Paused. Your files are available in Explorer."); else await RunSync(); });
            disconnect = ButtonAt(files, "Disconnect", 385, 60, 139, (_, __) => { profile.Disconnect(); paused = false; activity.Items.Clear(); UpdateView(); Status("Disconnected. Your downloaded files stay in their folder."); });
            LabelAt(files, "Recent activity", 24, 111, 450, 24); activity.AccessibleName = "Recent activity"; activity.HorizontalScrollbar = true; activity.SetBounds(24, 139, 524, 133); files.Controls.Add(activity);
            info.AccessibleName = "Sync status"; info.SetBounds(24, 363, 524, 63); Controls.Add(info);
            var menu = new ContextMenuStrip(); menu.Items.Add("Show Dradevel", null, (_, __) => Reveal()); menu.Items.Add("Exit Dradevel", null, (_, __) => Quit());
            tray.Icon = Icon; tray.Text = "Dradevel for Windows"; tray.ContextMenuStrip = menu; tray.Visible = true; tray.DoubleClick += (_, __) => Reveal();
            // The timer starts only after the first sync awaits, so the first tick comes 15 s
            // after that sync finishes.
            timer.Tick += async (_, __) => { if (!paused) await RunSync(); }; Shown += async (_, __) => { UpdateView(); if (profile.session != null) await RunSync(); else Status("Ready to pair."); timer.Start(); };
            // Only a user close is turned into hiding; other close reasons, and any close after
            // Quit has set exiting, let the window close.
            FormClosing += (_, e) => { if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); tray.ShowBalloonTip(2500, "Dradevel", "Dradevel is running in the notification area.", ToolTipIcon.Info); } };
            // The tray icon is hidden and disposed here so it does not stay in the notification
            // area after the window is gone.
            FormClosed += (_, __) => { timer.Stop(); tray.Visible = false; tray.Dispose(); };
        }
        /// <summary>
        /// While busy the window is only hidden and the timer stopped; the running Connect or
        /// RunSync sees exiting and calls Close when it finishes.
        /// </summary>
        private void Quit() { if (busy) { exiting = true; Hide(); timer.Stop(); } else { exiting = true; Close(); } }
        // Mono's shell execute gives up before trying xdg-open, so off Windows xdg-open is started
        // directly.
        private void Open(string target) { try { Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", "\"" + target + "\"") : new ProcessStartInfo(target) { UseShellExecute = true }); } catch (Exception e) { Status(e.Message); } }
        private void Reveal() { Show(); WindowState = FormWindowState.Normal; Activate(); }
        /// <summary>
        /// The tray text is cut to 63 characters, the length NotifyIcon.Text accepts on .NET
        /// Framework; the prefix takes 11, so status text past 52 characters is truncated in the
        /// tooltip only.
        /// </summary>
        private void Status(string value) { info.Text = value; var tip = "Dradevel · " + value; tray.Text = tip.Substring(0, Math.Min(63, tip.Length)); }
        /// <summary>
        /// Sync receives Note as a callback and may call it from the worker thread, so the call is
        /// re-posted to the UI thread; entries are newest first and trimmed from the end to 100.
        /// </summary>
        private void Note(string value) {
            if (InvokeRequired) { BeginInvoke(new Action<string>(Note), value); return; }
            activity.Items.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "   " + value); while (activity.Items.Count > 100) activity.Items.RemoveAt(activity.Items.Count - 1);
        }
        private void UpdateView() {
            bool paired = profile.session != null; pairing.Visible = !paired; files.Visible = paired;
            connect.Enabled = hosts.Enabled = code.Enabled = !busy; sync.Enabled = pause.Enabled = disconnect.Enabled = !busy;
            // Enter triggers Connect PC only while the pairing panel is showing.
            pause.Text = paused ? "Resume" : "Pause"; AcceptButton = paired ? null : (IButtonControl)connect; if (paired) folder.Text = profile.location.root;
        }
        /// <summary>
        /// busy is set before the first await, so a second click or a timer tick in the meantime
        /// returns early; the code box is cleared at once, so a failed attempt needs the code typed
        /// again.
        /// </summary>
        private async Task Connect() {
            if (busy) return;
            string origin = (string)hosts.SelectedItem, value = code.Text.Trim();
            if (value.Length == 0) { Status("Enter your pairing code."); code.Focus(); return; }
            busy = true; code.Clear(); UpdateView(); Status("Connecting to Dradevel…");
            try { await Task.Run(() => profile.Connect(origin, value)); } catch (Exception e) { Failure(e, true); } finally { busy = false; UpdateView(); }
            // If Quit ran while connecting, the close it deferred happens here and no sync starts.
            if (exiting) { Close(); return; }
            if (profile.session != null) await RunSync();
        }
        /// <summary>
        /// Maps an error to a status line: for example, a 401 during sync drops the session, a 400
        /// while connecting means a bad code, and a 403 means no access in either case. A
        /// WebException without a response reads as unreachable or offline, and any other exception
        /// shows its own message.
        /// </summary>
        private void Failure(Exception error, bool connecting) {
            var web = error as WebException; var response = web == null ? null : web.Response as HttpWebResponse;
            if (response != null) {
                // The response is disposed as soon as its status code has been read.
                int status = (int)response.StatusCode; response.Dispose();
                if (!connecting && status == 401) { profile.Disconnect(); activity.Items.Clear(); Status("Pairing expired or revoked. Get a fresh code to reconnect."); }
                else if (connecting && status == 400) Status("Invalid or expired pairing code. Get a fresh code from your account.");
                else if (status == 403) Status("Access to Dradevel Files is unavailable for this account.");
                else Status("Server returned HTTP " + status + ". " + (connecting ? "Try pairing again." : "Local files are safe. Sync will retry."));
                return;
            }
            if (web != null) Status(connecting ? "Could not reach Dradevel. Try pairing again." : "Offline · Local edits will sync when Dradevel is reachable."); else Status(error.Message);
        }
        private async Task RunSync() {
            if (busy || profile.session == null || exiting) return;
            // until is compared with UtcNow in ticks, so an expired session is dropped locally
            // without a request to the server.
            if (profile.session.until <= DateTime.UtcNow.Ticks) { profile.Disconnect(); activity.Items.Clear(); UpdateView(); Status("Pairing expired. Get a fresh code to reconnect."); return; }
            busy = true; UpdateView(); Status("Syncing…");
            try {
                var result = await Task.Run(() => {
                    // Each run builds a new Sync and returns it so its held and conflicts counts
                    // can be read back on the UI thread.
                    var sync = new Sync(profile, Note); sync.Run(); return sync;
                });
                // Pending items take precedence: held 3 with conflicts 2 gives "3 pending · See
                // recent activity".
                string text = result.held > 0 ? result.held + " pending · See recent activity" : result.conflicts > 0 ? "Both versions saved · Conflict copies will sync next" : "Up to date";
                Status((paused ? "Paused · " : "") + text + " · " + DateTime.Now.ToShortTimeString());
            } catch (Exception e) { Failure(e, false); } finally {
                // Runs after success or failure; it clears busy before Close, so Quit's deferred
                // exit goes through.
                busy = false; UpdateView(); if (exiting) Close();
            }
        }
    }
}
