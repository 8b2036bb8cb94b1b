using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static Dradevel.Windows.Tests.Harness;

namespace Dradevel.Windows.Tests
{
public class WindowTests
{
    [Fact]
    public void StartShowsThePairingPanelAndRefusesBadOptions()
    {
        // The constructor refuses these options before any window exists.
        Assert.Equal("Invalid launch options.", Assert.Throws<ArgumentException>(() => new Profile(new[] { "--local-check", "80", "x" })).Message);
        Drive(new Profile(Args()), async w =>
        {
            Assert.True(Find<Label>(w, "Connect your Dradevel account").Visible);
            Assert.Equal("Ready to pair.", Status(w));
            Assert.Equal(new object[] { Origin }, Find<ComboBox>(w, "Dradevel server").Items.Cast<object>());
            // Task.Yield only gives the async lambda an await; every check above is synchronous.
            await Task.Yield();
        });
    }

    [Fact]
    public void ASecondCopyIsTurnedAway()
    {
        string[] args = Args();
        // Holding running.lock open with FileShare.None makes the profile look already running.
        // App.Main is private, so it is reached by reflection, and it is posted to the UI thread
        // without waiting because it blocks while its message is shown.
        using (new FileStream(Path.Combine(new Profile(args).home, "running.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
        {
            var done = new ManualResetEventSlim();
            Ui.BeginInvoke(new Action(() => { typeof(App).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); done.Set(); }));
            Form box = null;
            // Polls for up to 200 × 50 ms, about 10 seconds, until the message box is the first
            // open form.
            for (int i = 0; i < 200 && box == null; i++) { Thread.Sleep(50); box = Application.OpenForms.Cast<Form>().FirstOrDefault(); }
            Assert.Equal("Dradevel", box.Text);
            // The message text is not exposed, so the box's private string fields are read and one
            // must hold it.
            Assert.Contains("Dradevel is already open. Use its notification-area icon to show the window.", box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Select(f => f.GetValue(box) as string));
            // Closing the box lets Main return and set done.
            box.Invoke(new Action(box.Close));
            Assert.True(done.Wait(10000));
        }
    }

    [Fact]
    public void ANormalStartOffersOnlyAllowedServers()
    {
        // Profile's normal state lives in LocalApplicationData, which Mono takes from XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "Dradevel-tests-" + Guid.NewGuid().ToString("N")));
        // No --local-check here, so the profile uses the fresh XDG_DATA_HOME folder and the normal
        // server list.
        var pc = new Profile(new string[0]);
        Drive(pc, async w =>
        {
            // Every server offered must pass the profile's own Allowed check.
            Assert.All(Find<ComboBox>(w, "Dradevel server").Items.Cast<string>(), host => Assert.True(pc.Allowed(host)));
            // The value of the code does not matter; the assertion is only that pairing reports
            // the server could not be reached.
            Find<TextBox>(w, "Pairing code").Text = "12345678";
            await Click(w, "Connect PC");
            Assert.Equal("Could not reach Dradevel. Try pairing again.", Status(w));
        });
    }

    [Fact]
    public void PairThroughTheWindow()
    {
        var pc = new Profile(Args());
        Drive(pc, async w =>
        {
            var code = Find<TextBox>(w, "Pairing code");
            // An empty code is refused with a prompt.
            await Click(w, "Connect PC");
            Assert.Equal("Enter your pairing code.", Status(w));
            code.Text = "WRONG"; await Click(w, "Connect PC");
            Assert.Equal("Invalid or expired pairing code. Get a fresh code from your account.", Status(w));
            // The page goes to the fake xdg-open, and Code(page) then reads a fresh code from
            // exactly the page that was opened.
            Find<Button>(w, "Get pairing code ↗").PerformClick();
            string page = await LastOpened();
            Assert.Equal(Origin + "/account", page);
            code.Text = Code(page); await Click(w, "Connect PC");
            Assert.True(Find<Button>(w, "Sync now").Visible);
            Assert.Equal(pc.location.root, Find<Label>(w, pc.location.root).Text);
            Assert.StartsWith("Up to date · ", Status(w));
        });
    }

    [Fact]
    public void SyncNowUploadsANewFile()
    {
        var pc = Paired(); string name = "new-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt";
        Drive(pc, async w =>
        {
            // The file is written after Drive's first sync has settled, so only Sync now can
            // upload it.
            File.WriteAllText(Path.Combine(pc.location.root, name), "hello");
            await Click(w, "Sync now");
            // Items[0] is the newest activity entry.
            Assert.EndsWith("Uploaded: " + name, (string)Find<ListBox>(w, "Recent activity").Items[0]);
            Assert.StartsWith("Up to date · ", Status(w));
        });
    }

    [Fact]
    public void PauseHoldsAndResumeSyncsAtOnce()
    {
        Drive(Paired(), async w =>
        {
            await Click(w, "Pause");
            Assert.Equal("Paused. Your files are available in Explorer.", Status(w));
            // This click is not awaited, so the status read straight after it shows that Resume
            // starts a sync at once.
            Find<Button>(w, "Resume").PerformClick();
            Assert.Equal("Syncing…", Status(w));
            await Settle(w);
            Assert.NotNull(Find<Button>(w, "Pause"));
            Assert.StartsWith("Up to date · ", Status(w));
        });
    }

    [Fact]
    public void DisconnectKeepsTheFiles()
    {
        var pc = Paired(); string root = pc.location.root, kept = Path.Combine(root, "kept-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(kept, "kept");
        Drive(pc, async w =>
        {
            // device.bin is removed, while kept is checked again after the window has closed.
            await Click(w, "Disconnect");
            Assert.Equal("Disconnected. Your downloaded files stay in their folder.", Status(w));
            Assert.True(Find<Button>(w, "Connect PC").Visible);
            Assert.False(File.Exists(Path.Combine(pc.home, "device.bin")));
        });
        Assert.True(File.Exists(kept));
    }

    [Fact]
    public void ServerAnswersReachTheStatusLine()
    {
        // session is kept in a local because the token step clears pc.session.
        var pc = Paired(); var session = pc.session;
        Drive(pc, async w =>
        {
            // Nothing listens on port 1, so the refused connection is reported as offline.
            session.origin = "http://127.0.0.1:1"; await Click(w, "Sync now");
            Assert.Equal("Offline · Local edits will sync when Dradevel is reachable.", Status(w));
            session.origin = Origin + "/elsewhere"; await Click(w, "Sync now");
            Assert.Equal("Server returned HTTP 404. Local files are safe. Sync will retry.", Status(w));
            session.origin = Origin; session.token = new string('0', 64); await Click(w, "Sync now");
            Assert.Equal("Pairing expired or revoked. Get a fresh code to reconnect.", Status(w));
            Assert.Null(pc.session);
        });
        // until 0 makes the pairing expired before the window opens, so the status is set without
        // any click.
        var late = Paired(); late.session.until = 0;
        Drive(late, async w => { Assert.Equal("Pairing expired. Get a fresh code to reconnect.", Status(w)); await Task.Yield(); });
        Assert.Null(late.session);
    }

    [Fact]
    public void OpenFolderOpensOnlyTheOriginalFolder()
    {
        var pc = Paired();
        Drive(pc, async w =>
        {
            await Click(w, "Open folder");
            Assert.Equal(pc.location.root, await LastOpened());
            // With the identity marker replaced, the folder no longer matches the profile, and
            // Open folder pauses instead of opening it.
            File.WriteAllText(Path.Combine(pc.location.root, ".dradevel-system", "identity"), "another");
            await Click(w, "Open folder");
            Assert.Equal("Sync paused. Restore the original Dradevel folder at " + pc.location.root, Status(w));
        });
    }

    [Fact]
    public void ClosingHidesToTheTrayAndExitWaitsForTheSync()
    {
        Drive(Paired(), async w =>
        {
            // Closing only hides the window to the tray; it stays undisposed.
            w.Close();
            Assert.False(w.Visible); Assert.False(w.IsDisposed);
            Menu(w, "Show Dradevel").PerformClick();
            Assert.True(w.Visible);
            Find<Button>(w, "Sync now").PerformClick();
            // Exit during a running sync hides the window at once but disposes it only after the
            // sync settles. Drive then skips its own Exit because the window is already disposed.
            Menu(w, "Exit Dradevel").PerformClick();
            Assert.False(w.Visible); Assert.False(w.IsDisposed);
            await Settle(w);
            Assert.True(w.IsDisposed);
        });
    }
}
}
