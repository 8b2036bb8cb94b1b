using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Dradevel.Windows.Tests
{
/// <summary>
/// One server stand-in for the whole run, started in this process on a free port; every PC made
/// here pairs with its one account, each under its own --local-check GUID. A fake xdg-open first on
/// PATH records what the program opens instead of starting a browser.
/// </summary>
static class Harness
{
    internal static readonly string Port, Origin, Opened = Path.Combine(Path.GetTempPath(), "Dradevel-tests-" + Guid.NewGuid().ToString("N"));
    static Harness()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString(); probe.Stop();
        Origin = "http://127.0.0.1:" + Port;
        new Thread(() => Dradevel.Stubs.Server.Main(new[] { Port })) { IsBackground = true }.Start();
        Directory.CreateDirectory(Opened); string open = Path.Combine(Opened, "xdg-open");
        File.WriteAllText(open, "#!/bin/sh\necho \"$1\" >> '" + Opened + "/log'\n"); Process.Start("chmod", "+x '" + open + "'").WaitForExit();
        Environment.SetEnvironmentVariable("PATH", Opened + ":" + Environment.GetEnvironmentVariable("PATH"));
    }
    /// <summary>A fresh code from the account page, retried while the stand-in starts.</summary>
    internal static string Code(string page = null)
    {
        for (int i = 0; ; i++)
            try { using (var web = new WebClient()) return Regex.Match(web.DownloadString(page ?? Origin + Profile.AccountPath), "id=\"code\">([^<]+)").Groups[1].Value; }
            catch (WebException) when (i < 50) { Thread.Sleep(100); }
    }
    internal static async Task<string> LastOpened() { string log = Path.Combine(Opened, "log"); for (int i = 0; i < 100 && !File.Exists(log); i++) await Task.Delay(50); string line = File.ReadAllLines(log).Last(); File.Delete(log); return line; }
    internal static string[] Args(string run = null) => new[] { "--local-check", Port, run ?? Guid.NewGuid().ToString("N") };
    internal static Profile Paired() { var pc = new Profile(Args()); pc.Connect(Origin, Code()); return pc; }
    internal static Sync Run(Profile pc) { var sync = new Sync(pc, _ => { }); sync.Run(); return sync; }

    /// <summary>
    /// Mono's WinForms posts every await continuation to the first UI thread, so all windows run
    /// on one STA thread that lives for the whole run.
    /// </summary>
    internal static readonly Control Ui = StartUi();
    static Control StartUi()
    {
        var ready = new ManualResetEventSlim(); Control ui = null;
        var thread = new Thread(() => { ui = new Control(); ui.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.Wait(); return ui;
    }
    /// <summary>
    /// Shows the real window and drives it from its Shown handler, after the window's own first
    /// sync; then quits through the tray menu as a user would.
    /// </summary>
    internal static void Drive(Profile profile, Func<MainWindow, Task> steps)
    {
        Exception failure = null; var closed = new ManualResetEventSlim();
        Ui.Invoke(new Action(() =>
        {
            var window = new MainWindow(profile);
            window.Shown += async (_, __) =>
            {
                try { await Settle(window); await steps(window); } catch (Exception e) { failure = e; }
                if (!window.IsDisposed) Menu(window, "Exit Dradevel").PerformClick();
            };
            window.FormClosed += (_, __) => closed.Set();
            window.Show();
        }));
        Assert.True(closed.Wait(60000), "The window did not close.");
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
    internal static async Task Settle(MainWindow window) { for (int i = 0; i < 600 && (Status(window) == "Syncing…" || Status(window) == "Connecting to Dradevel…"); i++) await Task.Delay(50); }
    internal static async Task Click(MainWindow window, string text) { Find<Button>(window, text).PerformClick(); await Settle(window); }
    internal static T Find<T>(Control root, string name) where T : Control => root.Controls.Cast<Control>().Select(c => c is T && (c.Text == name || c.AccessibleName == name) ? (T)c : Find<T>(c, name)).FirstOrDefault(c => c != null);
    internal static string Status(MainWindow window) => Find<Label>(window, "Sync status").Text;
    internal static ToolStripItem Menu(MainWindow window, string text) => ((NotifyIcon)typeof(MainWindow).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window)).ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);
}
}
