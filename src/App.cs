namespace Dradevel.Windows {
    using System;
    using System.IO;
    using System.Windows.Forms;
    using System.Net;

    static class App {
        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try {
                var profile = new Profile(args);
                // exclusive lock: a second instance points the user at us instead.
                FileStream single;
                try {
                    // FileShare.None makes a second open throw IOException. Only the open handle
                    // locks, so a file left behind by a crash doesn't block startup.
                    single = new FileStream(Path.Combine(profile.home, "running.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                    // Mono checks FileShare only inside one process, so a record lock holds off a
                    // second process too.
                    single.Lock(0, 1);
                } catch (IOException) {
                    MessageBox.Show("Dradevel is already open. Use its notification-area icon to show the window.", "Dradevel");
                    return;
                }
                using (single) {
                    // Restored only after the lock is held, so a second copy never touches this
                    // state.
                    profile.Restore();
                    Application.Run(new MainWindow(profile));
                }
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "Dradevel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
