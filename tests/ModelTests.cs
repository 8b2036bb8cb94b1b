using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;
using static Dradevel.Windows.Tests.Harness;

namespace Dradevel.Windows.Tests
{
public class ModelTests
{
    [Fact]
    public void PairingClaimsTheNextFreeFolderAndUsesTheCodeOnce()
    {
        var pc = new Profile(Args());
        // Making "Dradevel Files" beside the profile home first makes pairing pick the next free
        // name, asserted below as "Dradevel Files (2)".
        string parent = Path.GetDirectoryName(pc.home), code = Code();
        Directory.CreateDirectory(Path.Combine(parent, "Dradevel Files"));
        Assert.Equal("Choose a Dradevel server.", Assert.Throws<ArgumentException>(() => pc.Connect("http://127.0.0.1:1", code)).Message);
        pc.Connect(Origin, code);
        Assert.Equal(Origin, pc.session.origin);
        Assert.True(File.Exists(Path.Combine(pc.home, "device.bin")));
        Assert.Equal(Path.Combine(parent, "Dradevel Files (2)"), pc.location.root);
        Assert.Equal(pc.location.marker, File.ReadAllText(Path.Combine(pc.location.root, ".dradevel-system", "identity")));
        var reused = Assert.Throws<WebException>(() => new Profile(Args()).Connect(Origin, code));
        Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)reused.Response).StatusCode);
    }

    [Fact]
    public void RestoreKeepsThePairingOnlyForTheSameServer()
    {
        // run is the name of the folder holding pc.home, and passing it again through Args(run)
        // gives a second Profile over the same saved state, as the equal token and root assert.
        var pc = Paired(); string run = Path.GetFileName(Path.GetDirectoryName(pc.home));
        var again = new Profile(Args(run)); again.Restore();
        Assert.Equal(pc.session.token, again.session.token);
        Assert.Equal(pc.location.root, again.location.root);
        // Same run but port 1025: the saved pairing does not match this origin, so Restore leaves
        // no session and removes device.bin from the shared home.
        var elsewhere = new Profile(new[] { "--local-check", "1025", run }); elsewhere.Restore();
        Assert.Null(elsewhere.session);
        Assert.False(File.Exists(Path.Combine(pc.home, "device.bin")));
    }

    [Fact]
    public void TwoPcsKeepTheirFoldersInStep()
    {
        Profile one = Paired(), two = Paired();
        // top is a fresh folder for this run, so the listing of b below sees only this test's
        // entries in the shared account.
        string top = "step-" + Guid.NewGuid().ToString("N").Substring(0, 8), a = Path.Combine(one.location.root, top), b = Path.Combine(two.location.root, top);
        Directory.CreateDirectory(Path.Combine(a, "Photos"));
        File.WriteAllText(Path.Combine(a, "report.txt"), "first");
        foreach (var odd in new[] { "CON.txt", "a.txt", "A.txt" }) File.WriteAllText(Path.Combine(a, odd), odd);
        Assert.Equal(2, Run(one).held);
        Run(two);
        Assert.True(Directory.Exists(Path.Combine(b, "Photos")));
        Assert.Equal("first", File.ReadAllText(Path.Combine(b, "report.txt")));
        Assert.Equal(new[] { "Photos", "report.txt" }, Directory.GetFileSystemEntries(b).Select(Path.GetFileName).OrderBy(n => n));

        // two uploads with its If-Match version, then one downloads the new content.
        File.WriteAllText(Path.Combine(b, "report.txt"), "second"); Run(two); Run(one);
        Assert.Equal("second", File.ReadAllText(Path.Combine(a, "report.txt")));

        File.WriteAllText(Path.Combine(a, "report.txt"), "from one"); File.WriteAllText(Path.Combine(b, "report.txt"), "from two");
        Run(one);
        Assert.Equal(1, Run(two).conflicts);
        Assert.Equal("from one", File.ReadAllText(Path.Combine(b, "report.txt")));
        // report.txt on two takes one's content, while two's own edit is kept in a copy whose name
        // adds 8 hex digits. No install.json is left afterwards.
        var copy = Directory.GetFiles(b, "report (Dradevel conflict *).txt").Single();
        Assert.Matches(@"^report \(Dradevel conflict [0-9a-f]{8}\)\.txt$", Path.GetFileName(copy));
        Assert.Equal("from two", File.ReadAllText(copy));
        Assert.False(File.Exists(Path.Combine(two.location.root, ".dradevel-system", "install.json")));
    }

    [Fact]
    public void AnInterruptedInstallIsFinishedAndAnUnattributedBackupPausesSync()
    {
        var pc = Paired(); string name = "install-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt", path = Path.Combine(pc.location.root, name);
        File.WriteAllText(path, "synced"); Run(pc);
        // previous in the system folder holds the backup of the file being replaced, and
        // install.json is the journal that accounts for it.
        string work = Path.Combine(pc.location.root, ".dradevel-system"), backup = Path.Combine(work, "previous");
        // As left by a crash between the journal and the end of Recover: the local edit is in the backup.
        File.WriteAllText(backup, "local edit");
        var item = new Api(Origin, pc.session.token).List().Single(i => i.name == name);
        Profile.Write(Path.Combine(work, "install.json"), new Install { relative = name, item = item.id, version = item.version, hash = "new", previous = "old" });
        // Finishing the install keeps the backed-up local edit as a conflict copy. The install-
        // prefix lets the search match only this test's copy.
        Assert.Equal(1, Run(pc).conflicts);
        Assert.Equal("local edit", File.ReadAllText(Directory.GetFiles(pc.location.root, "install-*(Dradevel conflict *).txt").Single()));
        // A backup with no journal cannot be attributed, so the next Run stops with an IOException
        // instead of syncing.
        File.WriteAllText(backup, "orphan");
        Assert.StartsWith("Sync paused. A previous copy is awaiting recovery in ", Assert.Throws<IOException>(() => Run(pc)).Message);
    }
}
}
