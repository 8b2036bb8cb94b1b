/*
 * Keeps a local folder and a server file catalog in step for one paired device. Profile picks
 * where state lives, pairs with an allowed server, stores the session encrypted for the current
 * Windows user, and claims a marked sync folder for each account. A Sync pass first finishes any
 * replacement left in its journal. It then lists the catalog and walks the remote and local trees
 * together, deciding per name whether to create folders, upload or download. That choice compares
 * content hashes with the last remembered revision of each item. A download over an existing file
 * goes through a scratch file, a journal and a backup, and a later Recover finishes or resolves
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Net;
using System.Web.Script.Serialization;

namespace Dradevel.Windows
{
/// <summary>
/// until holds UTC ticks; Restore discards the session once that moment has passed.
/// </summary>
public sealed class Session { public string origin, account, token, workspaceName, accent; public long until; }
/// <summary>
/// folder is nonzero for a folder. version is compared with the ETag on download and sent as
/// If-Match when updating.
/// </summary>
public sealed class Item { public string id, parent, name, version; public int folder; public long size; }
public sealed class Location { public string root, marker; }
public sealed class Revision { public string version, hash; }
/// <summary>
/// previous is the hash remembered before the download, or null if the item had no record.
/// </summary>
public sealed class Install { public string relative, item, version, hash, previous; }
public sealed class Pairing { public string token, deviceId, accountId, workspaceName, accent; public int expiresIn; }

static class Json
{
    public static string Encode(object data) => new JavaScriptSerializer().Serialize(data);
    /// <summary>
    /// The length limit is raised only for decoding, so a large catalog listing still parses.
    /// </summary>
    public static T Decode<T>(string data) => new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<T>(data);
}

sealed class Api
{
    private readonly string origin, token;
    internal Api(string origin, string token) { this.origin = origin; this.token = token; }
    /// <summary>
    /// The bearer header is added only when a token is given; pairing passes null. Write buffering
    /// is off, so ContentLength must be set before the body is written, which Send does.
    /// </summary>
    private HttpWebRequest Request(string method, string route) { var r = (HttpWebRequest)WebRequest.Create(origin + route); r.Method = method; r.AllowAutoRedirect = false; r.Timeout = 30000; r.ReadWriteTimeout = 60000; r.AllowWriteStreamBuffering = false; if (token != null) r.Headers["Authorization"] = "Bearer " + token; return r; }
    /// <summary>
    /// Any status outside 200–299 that GetResponse returns is disposed and turned into an
    /// IOException.
    /// </summary>
    private static HttpWebResponse Response(HttpWebRequest r) { var response = (HttpWebResponse)r.GetResponse(); if ((int)response.StatusCode / 100 != 2) { response.Dispose(); throw new IOException("Unexpected response. Check the selected Dradevel server."); } return response; }
    /// <summary>
    /// The content type is checked before parsing, so a page from the wrong host gives a clear
    /// message instead of a parse error.
    /// </summary>
    private static T Read<T>(HttpWebRequest r) { using (var response = Response(r)) using (var reader = new StreamReader(response.GetResponseStream())) { if (!response.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) throw new IOException("This server did not return the Dradevel API. Check the server selection."); return Json.Decode<T>(reader.ReadToEnd()); } }
    /// <summary>
    /// ContentLength is the full stream length while CopyTo starts at the current position, so
    /// callers must pass a stream rewound to 0. A null or empty body sends zero length and opens no
    /// request stream.
    /// </summary>
    private static void Send(HttpWebRequest request, Stream data) { request.ContentLength = data == null ? 0 : data.Length; if (request.ContentLength > 0) using (var output = request.GetRequestStream()) data.CopyTo(output); }
    internal Pairing Pair(string code) { var r = Request("POST", "/api/account/device/redeem"); r.ContentType = "application/json"; using (var body = new MemoryStream(Encoding.UTF8.GetBytes(Json.Encode(new { code, deviceName = Environment.MachineName + " (Windows)" })))) Send(r, body); return Read<Pairing>(r); }
    internal Item[] List() => Read<Item[]>(Request("GET", "/api/files"));
    /// <summary>
    /// A new item is POSTed with parent, name and folder flag in the query. An existing one is PUT
    /// by id with If-Match set to the listed version, so a server change since listing is refused;
    /// Walk holds the 409 and 412 replies.
    /// </summary>
    internal Item Save(string parent, string name, bool directory, Item old, Stream input) { var r = old == null ? Request("POST", "/api/files?parent=" + Uri.EscapeDataString(parent) + "&name=" + Uri.EscapeDataString(name) + "&folder=" + (directory ? "1" : "0")) : Request("PUT", "/api/files/" + Uri.EscapeDataString(old.id)); if (old != null) r.Headers["If-Match"] = old.version; r.ContentType = "application/octet-stream"; Send(r, input); return Read<Item>(r); }
    /// <summary>
    /// The ETag must match the listed version and the byte count must match size. CreateNew fails
    /// on an existing file, which is why callers delete the scratch file first. Flush(true) pushes
    /// the data to disk before it replaces anything.
    /// </summary>
    internal void Download(Item item, string destination) { using (var response = Response(Request("GET", "/api/files/" + Uri.EscapeDataString(item.id)))) { if (response.Headers["ETag"] != item.version) throw new IOException("The file changed during download. Retrying on the next sync."); using (var input = response.GetResponseStream()) using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); if (output.Length != item.size) throw new IOException("Incomplete download. Retrying on the next sync."); output.Flush(true); } } }
}

sealed class Profile
{
    /// <summary>
    /// Hidden folder inside the sync root. Walk skips it, and Usable rejects it as an item name.
    /// </summary>
    internal const string InternalDir = ".dradevel-system";
    internal const string AppName = "Dradevel", FolderName = "Dradevel Files", AccountPath = "/account";
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool CreateDirectory(string name, IntPtr security);
    internal const string Product = "Dradevel", Primary = "https://dradevel.example", Pilot = "https://dradevel-storage.example";
    internal readonly string home;
    internal readonly string folderParent;
    /// <summary>
    /// Loopback origin in check mode, null otherwise. When it is set, it is the only allowed
    /// origin.
    /// </summary>
    internal readonly string fixture;
    internal Session session;
    internal Location location;
    internal string accountDir;
    /// <summary>
    /// Session blob encrypted with DPAPI for the current user.
    /// </summary>
    private string SecretPath => Path.Combine(home, "device.bin");
    internal Profile(string[] args)
    {
        if (args.Length == 0)
        {
            home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dradevel", "Windows");
            folderParent = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        else
        {
            int port;
            Guid run;
            // Check mode needs exactly three arguments: the flag, a port from 1024 to 65535 and a
            // 32-digit hex GUID. Profile and sync folder then both live under a temp tree unique
            // to that run.
            if (args.Length != 3 || args[0] != "--local-check" || !int.TryParse(args[1], out port) || port < 1024 || port > 65535 || !Guid.TryParseExact(args[2], "N", out run)) throw new ArgumentException("Invalid launch options.");
            fixture = "http://127.0.0.1:" + port;
            folderParent = Path.Combine(Path.GetTempPath(), "Dradevel-Windows-check", run.ToString("N"));
            home = Path.Combine(folderParent, "Profile");
        }
        Directory.CreateDirectory(home);
    }
    /// <summary>
    /// Lowercase hex SHA-256 of the stream from its current position, always 64 characters.
    /// </summary>
    internal static string Hash(Stream stream) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    internal static void Atomic(string path, byte[] data)
    {
        // The temp name sits beside the target, so the later replace or move stays on the same
        // volume. A random part keeps parallel writers apart.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(data, 0, data.Length);
                output.Flush(true);
            }
            // File.Replace swaps in the new file over an existing target. After success the temp
            // is already gone, and the finally only cleans up a failed write.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        finally { File.Delete(temp); }
    }
    internal static void Write(string path, object value) => Atomic(path, Encoding.UTF8.GetBytes(Json.Encode(value)));
    /// <summary>
    /// Exact string comparison against the two fixed origins, or against the fixture alone in check
    /// mode.
    /// </summary>
    internal bool Allowed(string origin) => fixture == null ? origin == Primary || origin == Pilot : origin == fixture;
    internal void Restore()
    {
        if (!File.Exists(SecretPath)) return;
        // A blob written by another Windows user fails to decrypt, and that exception leaves
        // Restore.
        var decoded = Json.Decode<Session>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(SecretPath), null, DataProtectionScope.CurrentUser)));
        // A disallowed origin or an expired session deletes the stored blob instead of binding it.
        if (!Allowed(decoded.origin) || decoded.until <= DateTime.UtcNow.Ticks) { Disconnect(); return; }
        Bind(decoded);
    }
    internal void Connect(string origin, string code)
    {
        if (!Allowed(origin)) throw new ArgumentException("Choose a Dradevel server.");
        var pairing = new Api(origin, null).Pair(code);
        // The token must be exactly 64 lowercase hex characters, the account id non-empty and the
        // lifetime positive.
        if (pairing == null || !Regex.IsMatch(pairing.token ?? "", "^[a-f0-9]{64}$") || string.IsNullOrEmpty(pairing.accountId) || pairing.expiresIn <= 0) throw new IOException("Incomplete pairing response. Request a fresh code.");
        // For example, expiresIn 3600 gives an expiry one hour after now, stored in ticks.
        var next = new Session { origin = origin, account = pairing.accountId, token = pairing.token, workspaceName = pairing.workspaceName, accent = pairing.accent, until = DateTime.UtcNow.AddSeconds(pairing.expiresIn).Ticks };
        // Bind runs first so the folder is set up. If saving the blob fails, only session is
        // cleared; location and accountDir stay set.
        Bind(next);
        try { Atomic(SecretPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Encode(next)), null, DataProtectionScope.CurrentUser)); }
        catch { session = null; throw; }
    }
    private void Bind(Session next)
    {
        string id;
        // The state folder is named by the hash of "origin|account", so the same account on two
        // servers keeps separate state.
        using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(next.origin + "|" + next.account))) id = Hash(stream);
        accountDir = Path.Combine(home, id);
        Directory.CreateDirectory(accountDir);
        string locationFile = Path.Combine(accountDir, "location.json");
        // A saved location is reused as is, so reconnecting an account returns to its earlier
        // folder.
        if (File.Exists(locationFile)) location = Json.Decode<Location>(File.ReadAllText(locationFile));
        else
        {
            string root = Path.Combine(folderParent, FolderName);
            // The native call fails on an existing folder, unlike Directory.CreateDirectory. The
            // loop therefore claims a fresh one: "Dradevel Files", then "Dradevel Files (2)",
            // "(3)" and so on.
            for (int suffix = 2; !CreateDirectory(root, IntPtr.Zero); suffix++)
            {
                int error = Marshal.GetLastWin32Error();
                // Only the two accepted error codes move on to the next suffix. Any other failure
                // is thrown as a Win32Exception.
                if (error != 183 && error != 80) throw new Win32Exception(error);
                root = Path.Combine(folderParent, FolderName + " (" + suffix + ")");
            }
            // The random marker is written both to the folder's identity file and to
            // location.json; CheckRoot compares the two.
            location = new Location { root = root, marker = Guid.NewGuid().ToString("N") };
            string internalDir = Path.Combine(root, InternalDir);
            Directory.CreateDirectory(internalDir);
            File.SetAttributes(internalDir, File.GetAttributes(internalDir) | FileAttributes.Hidden);
            File.WriteAllText(Path.Combine(internalDir, "identity"), location.marker);
            Write(locationFile, location);
        }
        session = next;
    }
    /// <summary>
    /// location.json is kept, so pairing the same account again reuses its folder.
    /// </summary>
    internal void Disconnect() { File.Delete(SecretPath); session = null; location = null; }
    /// <summary>
    /// A reparse point covers symbolic links and junctions.
    /// </summary>
    internal static bool Linked(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
    internal string CheckRoot()
    {
        string root = location.root, data = Path.Combine(root, InternalDir), identity = Path.Combine(data, "identity");
        // Sync stops if the internal folder or identity file is missing, if the root, internal
        // folder or identity file is a link, or if the marker differs, as when another folder took
        // the root's place.
        if (!Directory.Exists(data) || Linked(root) || Linked(data) || !File.Exists(identity) || Linked(identity) || File.ReadAllText(identity) != location.marker)
            throw new IOException("Sync paused. Restore the original Dradevel folder at " + root);
        // Returns the internal folder, where Sync keeps its journal, backup and scratch files.
        return data;
    }
}

sealed class Sync
{
    private readonly Profile profile;
    private readonly Api api;
    private readonly Action<string> note;
    /// <summary>
    /// journal, backup and incoming live in the sync folder's internal folder. revisions lives in
    /// the account state folder, outside the synced tree.
    /// </summary>
    private readonly string work, root, journal, backup, incoming, revisions;
    /// <summary>
    /// Parent ids already walked, so a catalog that loops fails instead of recursing forever.
    /// </summary>
    private readonly HashSet<string> visited = new HashSet<string>();
    /// <summary>
    /// Items grouped by parent id; top-level items have the parent "root".
    /// </summary>
    private ILookup<string, Item> children;
    internal int uploaded, downloaded, conflicts, held;
    internal Sync(Profile profile, Action<string> note)
    {
        // CheckRoot runs here, so a damaged folder stops the pass before any network work. A bound
        // session and location are required.
        this.profile = profile; this.note = note; api = new Api(profile.session.origin, profile.session.token); root = profile.location.root; work = profile.CheckRoot();
        journal = Path.Combine(work, "install.json"); backup = Path.Combine(work, "previous"); incoming = Path.Combine(work, "incoming"); revisions = Path.Combine(profile.accountDir, "revisions");
        Directory.CreateDirectory(revisions);
    }
    internal void Run()
    {
        // The interrupted install is finished before the scratch download is deleted.
        Recover(); File.Delete(incoming);
        var list = api.List(); children = list.ToLookup(item => item.parent); Walk("root", root);
    }
    /// <summary>
    /// Guid.Parse rejects any id that is not a GUID, so an id cannot shape the record path.
    /// </summary>
    private string Record(string id) => Path.Combine(revisions, Guid.Parse(id).ToString("N") + ".json");
    private void Remember(string id, string version, string hash) => Profile.Write(Record(id), new Revision { version = version, hash = hash });
    private static string FileHash(string file) { using (var stream = File.OpenRead(file)) return Profile.Hash(stream); }
    /// <summary>
    /// Only valid for paths under root; it drops the root and its separator.
    /// </summary>
    private string Relative(string path) { return path.Substring(root.Length + 1); }
    private void Hold(string reason) { held++; note(reason); }
    private static bool Usable(string name)
    {
        // Rejects empty or dot names, the internal folder, invalid characters, and names ending in
        // a space or dot.
        if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.Equals(Profile.InternalDir, StringComparison.OrdinalIgnoreCase) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.TrimEnd(' ', '.') != name) return false;
        // Reserved device names with or without an extension, including superscript digits;
        // "com1.txt" and "NUL" both match.
        return !Regex.IsMatch(name, @"^(CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|(?:COM|LPT)[1-9¹²³])\s*(\.|$)", RegexOptions.IgnoreCase);
    }
    private void Walk(string parent, string dir)
    {
        // Seeing a parent id twice means the catalog repeats or loops a folder.
        if (!visited.Add(parent)) throw new IOException("Repeated folder in the Dradevel catalog.");
        var comparer = StringComparer.OrdinalIgnoreCase;
        // Names are grouped case-insensitively, as Windows compares them. Two remote names
        // differing only in case therefore count as two and are held.
        var local = Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).Where(name => !comparer.Equals(name, Profile.InternalDir)).ToLookup(name => name, comparer);
        var remote = children[parent].ToLookup(item => item.name, comparer);
        foreach (var name in remote.Select(g => g.Key).Union(local.Select(g => g.Key), comparer))
        {
            if (!Usable(name) || remote[name].Count() > 1 || local[name].Count() > 1) { Hold("Skipped a name Windows cannot map uniquely: " + name); continue; }
            var item = remote[name].FirstOrDefault();
            var entry = local[name].FirstOrDefault();
            // The local spelling is preferred, so case differences do not produce a second path.
            string path = Path.Combine(dir, entry ?? name);
            try
            {
                bool folder = item != null && item.folder != 0;
                if (entry != null)
                {
                    var attr = File.GetAttributes(path);
                    if ((attr & FileAttributes.ReparsePoint) != 0) { Hold("Skipped link: " + Relative(path)); continue; }
                    folder = (attr & FileAttributes.Directory) != 0;
                    // A kind mismatch is held rather than overwriting either side.
                    if (item != null && folder != (item.folder != 0)) { Hold("File and folder share a name. Rename the local copy: " + Relative(path)); continue; }
                }
                // Every name exists on at least one side, so SyncFile gets either a local file, a
                // remote item or both.
                if (!folder) { SyncFile(parent, path, item, entry != null); continue; }
                // A folder only on disk is created online. A folder only online is created
                // locally. Either way the walk descends using the item's id.
                if (item == null) { item = api.Save(parent, name, true, null, null); note("Created online folder: " + Relative(path)); uploaded++; }
                else if (entry == null) { Directory.CreateDirectory(path); note("Created local folder: " + Relative(path)); downloaded++; }
                // Checked again because this path was not inspected when there was no local entry.
                if (Profile.Linked(path)) { Hold("Skipped link: " + Relative(path)); continue; }
                Walk(item.id, path);
            }
            catch (WebException failure)
            {
                var response = failure.Response as HttpWebResponse;
                // Only 409 and 412 are held for the next pass; every other web failure ends it.
                if (response == null || (response.StatusCode != HttpStatusCode.Conflict && response.StatusCode != HttpStatusCode.PreconditionFailed)) throw;
                response.Dispose(); Hold("Changed on Dradevel. Will compare again: " + Relative(path));
            }
            catch (IOException failure) { if (File.Exists(journal)) throw; Hold(Relative(path) + " — " + failure.Message); }
            catch (UnauthorizedAccessException failure) { if (File.Exists(journal)) throw; Hold(Relative(path) + " — " + failure.Message); }
        }
    }
    private void SyncFile(string parent, string path, Item item, bool exists)
    {
        string record = item == null ? null : Record(item.id);
        // The record holds the version and hash last agreed with the server. File.Exists is false
        // for a null path.
        Revision trusted = File.Exists(record) ? Json.Decode<Revision>(File.ReadAllText(record)) : null;
        string local = null;
        if (exists)
        {
            using (var stream = File.OpenRead(path))
            {
                local = Profile.Hash(stream);
                // Upload is considered only when there is no remote item or the remote version is
                // still the recorded one. For example, recorded v3/H, remote still v3, local hash
                // H2: the file is uploaded with If-Match v3. If the local hash is H, nothing
                // happens.
                if (item == null || (trusted != null && trusted.version == item.version))
                {
                    if (item == null || local != trusted.hash)
                    {
                        // Hashing read to the end, so the stream is rewound before sending.
                        stream.Position = 0; var saved = api.Save(parent, Path.GetFileName(path), false, item, stream);
                        Remember(saved.id, saved.version, local); uploaded++; note("Uploaded: " + Relative(path));
                    }
                    return;
                }
            }
        }
        // Otherwise the remote changed or there is no record, so the item is downloaded to the
        // scratch file.
        File.Delete(incoming); api.Download(item, incoming);
        string remote = FileHash(incoming);
        // Matching content only updates the record; nothing is replaced.
        if (exists && local == remote) { Remember(item.id, item.version, remote); File.Delete(incoming); return; }
        if (exists)
        {
            // The journal is written before File.Replace moves the local copy into backup, so a
            // crash in between is finished by Recover on the next run.
            var install = new Install { relative = Relative(path), item = item.id, version = item.version, hash = remote, previous = trusted == null ? null : trusted.hash };
            Profile.Write(journal, install);
            File.Replace(incoming, path, backup);
            Recover();
        }
        else { File.Move(incoming, path); Remember(item.id, item.version, remote); }
        downloaded++; note("Downloaded: " + Relative(path));
    }
    private void Recover()
    {
        // A backup without a journal cannot be resolved safely, so sync pauses.
        if (!File.Exists(journal)) { if (File.Exists(backup)) throw new IOException("Sync paused. A previous copy is awaiting recovery in " + work); return; }
        var install = Json.Decode<Install>(File.ReadAllText(journal));
        if (File.Exists(backup))
        {
            string path = Path.GetFullPath(Path.Combine(root, install.relative));
            // The journaled path must resolve inside the root.
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unrecognized recovery path.");
            string dir = Path.GetDirectoryName(path);
            // Every folder from the target up to the root must not be a link.
            for (var probe = new DirectoryInfo(dir); probe != null && probe.FullName.Length >= root.Length; probe = probe.Parent)
                if (Profile.Linked(probe.FullName)) throw new IOException("Restore the original folder to finish recovery.");
            string observed = FileHash(backup);
            // Recorded first, so the next pass treats the installed download as synced.
            Remember(install.item, install.version, install.hash);
            // A backup equal to the previously synced hash or to the download carries no unsynced
            // edit and is dropped. Anything else, including any backup when no earlier record
            // existed, is kept as a conflict copy beside the file.
            if (observed == install.previous || observed == install.hash) File.Delete(backup);
            else
            {
                string stem = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
                // Stem and extension are capped at 75 and 20 characters. For example, "report.txt"
                // becomes "report (Dradevel conflict 1a2b3c4d).txt".
                if (stem.Length > 75) stem = stem.Substring(0, 75);
                if (ext.Length > 20) ext = ext.Substring(0, 20);
                string conflict = Path.Combine(dir, stem + " (Dradevel conflict " + Guid.NewGuid().ToString("N").Substring(0, 8) + ")" + ext);
                File.Move(backup, conflict); conflicts++; note("Saved both versions. Local edit: " + Relative(conflict));
            }
        }
        // Deleted last, so an interruption before this point repeats recovery on the next run.
        File.Delete(journal);
    }
}
}
