/*
 * Stand-in for the model-sharing service that ShareModel (src/ShareModel/ShareOps.cs) uploads to.
 * It listens on 127.0.0.1 only:
 *
 *     mono ShareServer.exe PORT [FOLDER] [--max-bytes N] [--owner PID]
 *
 * FOLDER (default: "shares" in the working folder) keeps one folder per share: share.json (the
 * request as received, the page's address, the expiry and the upload token) and the files
 * uploaded to it, named model, thumbnail and logo. Point the plug-in at it with
 * ACUTE_SHARE_API=http://127.0.0.1:PORT/api.
 *  - POST {api}/shares with {"product","displayName",...,"modelSize","thumbnailSize","logoSize"}:
 *    answers 201 {"url","expiresAt","uploads":[{"name","url","headers"}]}, one upload for each
 *    non-zero size; 400 {"error"} for a body that is not a JSON object, no model or a size that
 *    is not a whole number of bytes; 413 {"error"} for a model larger than --max-bytes.
 *  - PUT {api}/shares/ID/NAME with the upload's headers (its X-Upload-Token) and the raw file:
 *    stored when its length is the size announced, 200; otherwise 400/403/404 {"error"}.
 *  - GET /s/ID: the share's page (HTML) with what was stored; GET /s/ID/NAME: a stored file.
 *    A share expires 7 days after it is made (410 then).
 * --owner PID: the service ends when that process ends (the start passes the host's). One line
 * per request is printed on standard output, after a first line saying where it listens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace ShareServer
{
    static class Program
    {
        static readonly string[] Names = { "model", "thumbnail", "logo" };
        static string s_root, s_base;
        static long s_max = long.MaxValue;
        /// <summary>Writes the texts as they are, not as \u escapes.</summary>
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: ShareServer.exe PORT [FOLDER] [--max-bytes N] [--owner PID]");
                return 2;
            }
            s_root = Path.GetFullPath("shares");
            int owner = 0;
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--max-bytes" && i + 1 < args.Length) s_max = long.Parse(args[++i]);
                else if (args[i] == "--owner" && i + 1 < args.Length) owner = int.Parse(args[++i]);
                else s_root = Path.GetFullPath(args[i]);
            }
            Directory.CreateDirectory(s_root);
            s_base = "http://127.0.0.1:" + port;
            var listener = new HttpListener();
            listener.Prefixes.Add(s_base + "/");
            listener.Start();
            if (owner > 0)
                new Thread(() => { while (Alive(owner)) Thread.Sleep(1000); Environment.Exit(0); }) { IsBackground = true }.Start();
            Console.WriteLine("share service on " + s_base + ", uploads in " + s_root);
            while (true) Serve(listener.GetContext());
        }

        static bool Alive(int pid)
        {
            try { return !Process.GetProcessById(pid).HasExited; } catch { return false; }
        }

        static void Serve(HttpListenerContext c)
        {
            var rq = c.Request;
            string path = rq.Url.AbsolutePath;
            var parts = path.Trim('/').Split('/');
            int n = parts.Length;
            try
            {
                if (rq.HttpMethod == "POST" && parts[n - 1] == "shares") Create(c, path);
                else if (rq.HttpMethod == "PUT" && n >= 3 && parts[n - 3] == "shares") Store(c, parts[n - 2], parts[n - 1]);
                else if (rq.HttpMethod == "GET" && n >= 2 && n <= 3 && parts[0] == "s") Show(c, parts[1], n == 3 ? parts[2] : null);
                else Answer(c, 404, Err("没有这个地址：" + rq.HttpMethod + " " + path));
            }
            catch (Exception ex) { try { Answer(c, 500, Err("分享服务出错：" + ex.Message)); } catch { } }
            Console.WriteLine(rq.HttpMethod + " " + path + " " + c.Response.StatusCode);
            try { c.Response.Close(); } catch { }
        }

        /// <summary>0 for a missing size, -1 for one that is not a whole number of bytes.</summary>
        static long Size(JsonElement r, string key)
        {
            if (!r.TryGetProperty(key, out var v)) return 0;
            return v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long s) && s >= 0 ? s : -1;
        }

        static void Create(HttpListenerContext c, string path)
        {
            JsonElement r;
            try
            {
                using (var rd = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                using (var d = JsonDocument.Parse(rd.ReadToEnd())) r = d.RootElement.Clone();
            }
            catch (JsonException) { Answer(c, 400, Err("请求不是 JSON。")); return; }
            if (r.ValueKind != JsonValueKind.Object) { Answer(c, 400, Err("请求不是 JSON 对象。")); return; }
            foreach (var name in Names)
                if (Size(r, name + "Size") < 0) { Answer(c, 400, Err(name + "Size 不是字节数。")); return; }
            long model = Size(r, "modelSize");
            if (model == 0) { Answer(c, 400, Err("没有模型：modelSize 是 0。")); return; }
            if (model > s_max) { Answer(c, 413, Err($"模型有 {model} 字节，超过本服务的上限 {s_max} 字节。")); return; }

            string id = Guid.NewGuid().ToString("N").Substring(0, 12), token = Guid.NewGuid().ToString("N");
            string page = s_base + "/s/" + id, expires = DateTime.UtcNow.AddDays(7).ToString("yyyy-MM-ddTHH:mm:ssZ");
            var uploads = new List<object>();
            foreach (var name in Names)
                if (Size(r, name + "Size") > 0)
                    uploads.Add(new Dictionary<string, object>
                    {
                        ["name"] = name,
                        ["url"] = s_base + path + "/" + id + "/" + name,
                        ["headers"] = new Dictionary<string, string> { ["Content-Type"] = "application/octet-stream", ["X-Upload-Token"] = token }
                    });
            string dir = Path.Combine(s_root, id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "share.json"), JsonSerializer.Serialize(new Dictionary<string, object>
            { ["request"] = r, ["url"] = page, ["expiresAt"] = expires, ["token"] = token }, Json));
            Answer(c, 201, JsonSerializer.Serialize(new Dictionary<string, object> { ["url"] = page, ["expiresAt"] = expires, ["uploads"] = uploads }, Json));
        }

        /// <summary>The share's record, or null (and the answer given) when there is none or it expired.</summary>
        static JsonElement? Share(HttpListenerContext c, string id)
        {
            string meta = Path.Combine(s_root, id, "share.json");
            if (!Regex.IsMatch(id, "^[0-9a-f]{12}$") || !File.Exists(meta)) { Answer(c, 404, Err("没有这个分享。")); return null; }
            using (var d = JsonDocument.Parse(File.ReadAllText(meta)))
            {
                var s = d.RootElement.Clone();
                if (DateTime.Parse(s.GetProperty("expiresAt").GetString()).ToUniversalTime() < DateTime.UtcNow) { Answer(c, 410, Err("分享已过期。")); return null; }
                return s;
            }
        }

        static void Store(HttpListenerContext c, string id, string name)
        {
            var s = Share(c, id);
            if (s == null) return;
            long want = Array.IndexOf(Names, name) < 0 ? 0 : Size(s.Value.GetProperty("request"), name + "Size");
            if (want <= 0) { Answer(c, 404, Err("这个分享没有登记 " + name + "。")); return; }
            if (c.Request.Headers["X-Upload-Token"] != s.Value.GetProperty("token").GetString()) { Answer(c, 403, Err("上传凭证不对。")); return; }
            string file = Path.Combine(s_root, id, name), part = file + ".part";
            using (var fs = File.Create(part)) c.Request.InputStream.CopyTo(fs);
            long got = new FileInfo(part).Length;
            if (got != want) { File.Delete(part); Answer(c, 400, Err($"{name} 有 {got} 字节，登记的是 {want} 字节。")); return; }
            if (File.Exists(file)) File.Delete(file);
            File.Move(part, file);
            Answer(c, 200, "{}");
        }

        static void Show(HttpListenerContext c, string id, string name)
        {
            var s = Share(c, id);
            if (s == null) return;
            string dir = Path.Combine(s_root, id);
            if (name != null)
            {
                string file = Path.Combine(dir, name);
                if (Array.IndexOf(Names, name) < 0 || !File.Exists(file)) { Answer(c, 404, Err("这个分享没有 " + name + "。")); return; }
                Answer(c, 200, File.ReadAllBytes(file), "application/octet-stream");
                return;
            }
            var r = s.Value.GetProperty("request");
            string Text(string k) => WebUtility.HtmlEncode(r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "");
            string link = "/s/" + id + "/";
            var h = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(Text("viewerTitle")).Append("</title></head><body>");
            if (File.Exists(Path.Combine(dir, "logo"))) h.Append("<img src=\"").Append(link).Append("logo\" alt=\"logo\">");
            h.Append("<h1>").Append(Text("viewerTitle")).Append("</h1><p>").Append(Text("shareSubtitle")).Append("</p>");
            h.Append("<h2>").Append(Text("displayName")).Append("</h2><p>").Append(Text("author")).Append(' ').Append(Text("contact")).Append("</p>");
            if (File.Exists(Path.Combine(dir, "thumbnail"))) h.Append("<img src=\"").Append(link).Append("thumbnail\" alt=\"thumbnail\">");
            if (File.Exists(Path.Combine(dir, "model")))
                h.Append("<p><a href=\"").Append(link).Append("model\">model (").Append(new FileInfo(Path.Combine(dir, "model")).Length).Append(" bytes)</a></p>");
            else h.Append("<p>The model has not been uploaded.</p>");
            h.Append("<p>Expires ").Append(s.Value.GetProperty("expiresAt").GetString()).Append("</p></body></html>");
            Answer(c, 200, Encoding.UTF8.GetBytes(h.ToString()), "text/html; charset=utf-8");
        }

        static string Err(string text) => JsonSerializer.Serialize(new Dictionary<string, string> { ["error"] = text }, Json);

        static void Answer(HttpListenerContext c, int status, string json) => Answer(c, status, Encoding.UTF8.GetBytes(json), "application/json; charset=utf-8");

        static void Answer(HttpListenerContext c, int status, byte[] body, string type)
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = type;
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
