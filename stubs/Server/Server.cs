// Stand-in for the Dradevel server, for running and testing Dradevel for Windows here; not the real
// service. One account kept in memory while it runs: its pairing page, device redeem and files API,
// as Api in src/Model.cs calls them. Started as `mono Server.exe PORT`, it listens on 127.0.0.1:PORT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Dradevel.Stubs
{
sealed class Item { public string id, parent, name, version; public int folder; public long size; }

public static class Server
{
    private static readonly string account = Guid.NewGuid().ToString();
    private static readonly HashSet<string> codes = new HashSet<string>(), tokens = new HashSet<string>();
    private static readonly List<Item> items = new List<Item>();
    private static readonly Dictionary<string, byte[]> contents = new Dictionary<string, byte[]>();
    private static string Random(int bytes) { var data = new byte[bytes]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(data); return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant(); }
    public static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
        listener.Start();
        Console.WriteLine("Dradevel server stand-in on http://127.0.0.1:" + args[0] + "/account");
        // One request at a time, so the account needs no locking.
        while (true)
        {
            var context = listener.GetContext();
            try { Handle(context.Request, context.Response); }
            catch (Exception e) { context.Response.StatusCode = 500; Console.WriteLine(e); }
            finally { context.Response.Close(); }
        }
    }
    private static void Reply(HttpListenerResponse response, int status, string type, byte[] body) { response.StatusCode = status; response.ContentType = type; response.ContentLength64 = body.Length; response.OutputStream.Write(body, 0, body.Length); }
    private static void Json(HttpListenerResponse response, object value) => Reply(response, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value)));
    private static byte[] Body(HttpListenerRequest request) { using (var buffer = new MemoryStream()) { request.InputStream.CopyTo(buffer); return buffer.ToArray(); } }
    private static void Store(Item item, byte[] data) { contents[item.id] = data; item.size = data.Length; item.version = Guid.NewGuid().ToString("N"); }
    private static void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        string path = request.Url.AbsolutePath, method = request.HttpMethod;
        if (method == "GET" && path == "/account")
        {
            // A fresh single-use code on every visit.
            string code = Random(4).ToUpperInvariant(); codes.Add(code);
            Reply(response, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><title>Dradevel account</title></head><body><h1>Pair a PC</h1><p>Enter this pairing code in Dradevel for Windows:</p><p><code id=\"code\">" + code + "</code></p></body></html>"));
            return;
        }
        if (method == "POST" && path == "/api/account/device/redeem")
        {
            var input = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Body(request)));
            object code;
            if (!input.TryGetValue("code", out code) || !codes.Remove(code as string ?? "")) { response.StatusCode = 400; return; }
            string token = Random(32); tokens.Add(token);
            Console.WriteLine("Paired " + input["deviceName"]);
            Json(response, new { token, deviceId = Guid.NewGuid().ToString(), accountId = account, workspaceName = "Dradevel", accent = "#c5fa73", expiresIn = 30 * 24 * 3600 });
            return;
        }
        if (path != "/api/files" && !path.StartsWith("/api/files/")) { response.StatusCode = 404; return; }
        string auth = request.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ") || !tokens.Contains(auth.Substring(7))) { response.StatusCode = 401; return; }
        if (path == "/api/files")
        {
            if (method == "GET") { Json(response, items); return; }
            if (method != "POST") { response.StatusCode = 405; return; }
            string parent = request.QueryString["parent"], name = request.QueryString["name"];
            if (string.IsNullOrEmpty(name) || (parent != "root" && !items.Any(i => i.id == parent && i.folder == 1))) { response.StatusCode = 400; return; }
            if (items.Any(i => i.parent == parent && string.Equals(i.name, name, StringComparison.OrdinalIgnoreCase))) { response.StatusCode = 409; return; }
            var created = new Item { id = Guid.NewGuid().ToString(), parent = parent, name = name, folder = request.QueryString["folder"] == "1" ? 1 : 0 };
            Store(created, created.folder == 1 ? new byte[0] : Body(request)); items.Add(created);
            Json(response, created);
            return;
        }
        var item = items.FirstOrDefault(i => i.id == Uri.UnescapeDataString(path.Substring("/api/files/".Length)));
        if (item == null) { response.StatusCode = 404; return; }
        if (method == "GET") { response.Headers["ETag"] = item.version; Reply(response, 200, "application/octet-stream", contents[item.id]); return; }
        if (method != "PUT" || item.folder == 1) { response.StatusCode = 405; return; }
        if (request.Headers["If-Match"] != item.version) { response.StatusCode = 412; return; }
        Store(item, Body(request));
        Json(response, item);
    }
}
}
