/*
 * Exports the objects the user picked to a temporary 3dm file, uploads it with an optional
 * thumbnail and logo to a share service, and gets back a link and an expiry date. Pick stores
 * object GUIDs in Ids, and Generate later looks them up in the active document, exports them,
 * checks the size and runs Upload on a background task. Upload posts a JSON request to create the
 * share, then PUTs each file to the address the reply gives for it. The task leaves its Job in a
 * lock-guarded slot that the caller drains with TakeFinished. Panel settings and a pruned share
 * history are kept as JSON files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Acute.Cmd._AcuteIni;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.ShareModel
{
    public static class ShareOps
    {
        // 分享模型：把选中的物体导出成 3dm，上传到分享服务，拿回分享链接。

        public class Job
        {
            /// <summary>
            /// Result of one upload. Name is always set from the display name, and Url is set only
            /// when every step succeeds; otherwise Error is set, so a finished job carries one or
            /// the other.
            /// </summary>
            public string Name;
            public string Url;
            /// <summary>
            /// The server's expiresAt as a local yyyy-MM-dd date, or empty when the reply has no
            /// expiresAt or it does not parse.
            /// </summary>
            public string ExpiresText;
            public string Error;
        }

        // 默认的分享服务地址；可用环境变量 ACUTE_SHARE_API 或 share_api.txt 覆盖。
        const string DefaultApi = "http://203.0.113.16:39100/api";

        // 分享接口的应用验证密钥，非空时随请求发送。
        const string AppKey = "";

        /// <summary>
        /// 50 MiB, which is 52,428,800 bytes; Generate refuses a larger exported file before
        /// anything is uploaded.
        /// </summary>
        const long MaxModelBytes = 50L * 1024 * 1024;
        static readonly string ConfigPath = AcuteIni.PathOf("AcuteShareModel.json");

        public static string LastDocName;

        // 用户选中的物体(GUID)
        public static readonly List<Guid> Ids = new List<Guid>();

        /// <summary>
        /// Guards _finished and _running, which the background upload task writes and the calling
        /// thread reads.
        /// </summary>
        static readonly object _lock = new object();
        /// <summary>
        /// Holds at most one completed job until TakeFinished takes it; a newer job overwrites one
        /// that was never taken.
        /// </summary>
        static Job _finished;
        /// <summary>
        /// True from just before the upload task starts until its finally block runs; Generate
        /// returns without a message while it is set.
        /// </summary>
        static bool _running;

        /// <summary>
        /// Hands out the finished job once and clears the slot, so polling again returns null until
        /// the next upload ends.
        /// </summary>
        public static Job TakeFinished() { lock (_lock) { var j = _finished; _finished = null; return j; } }

        // ── 配置(Logo 开关、作者、小标题)：落盘，下一次不用重填 ─────────────
        public static ShareModelNative.ShareModelIO LoadConfig()
        {
            // Defaults used when the file is missing, unreadable or lacks a key; fileName is never
            // read from disk, so each share starts with an empty display name.
            var io = new ShareModelNative.ShareModelIO { fileName = "", author = "", contact = "", logoPath = "", viewerTitle = "Acute 3D 模型查看器", subtitle = "轻触打开模型，查看每一处细节。" };
            try
            {
                if (!File.Exists(ConfigPath)) return io;
                using (var doc = JsonDocument.Parse(File.ReadAllText(ConfigPath)))
                {
                    var r = doc.RootElement;
                    // Becomes 0 when the key is missing, not a number or outside the int range, so
                    // branding is off unless the file says otherwise.
                    io.useBrand = GetInt(r, "useBrand");
                    // A key that is present but not a JSON string keeps the default text.
                    io.author = GetStr(r, "author", io.author);
                    io.contact = GetStr(r, "contact", io.contact);
                    io.viewerTitle = GetStr(r, "viewerTitle", io.viewerTitle);
                    io.subtitle = GetStr(r, "subtitle", io.subtitle);
                    io.logoPath = GetStr(r, "logoPath", io.logoPath);
                }
            }
            catch { }
            return io;
        }

        /// <summary>
        /// Writes the same six keys that LoadConfig reads and stores null strings as empty;
        /// fileName is not saved. A failed write is ignored, so the previous values come back next
        /// time.
        /// </summary>
        public static void SaveConfig(ShareModelNative.ShareModelIO io)
        {
            try
            {
                var obj = new Dictionary<string, object>
                {
                    ["useBrand"] = io.useBrand,
                    ["author"] = io.author ?? "",
                    ["contact"] = io.contact ?? "",
                    ["viewerTitle"] = io.viewerTitle ?? "",
                    ["subtitle"] = io.subtitle ?? "",
                    ["logoPath"] = io.logoPath ?? ""
                };
                File.WriteAllText(ConfigPath, JsonSerializer.Serialize(obj));
            }
            catch { }
        }

        // ── 最近的分享记录：落盘，过期超过 7 天的自动清掉。
        public class ShareHist
        {
            /// <summary>
            /// The lowercase property names are used as written for the JSON keys in the history
            /// file.
            /// </summary>
            public string name { get; set; }
            public string url { get; set; }
            public string created { get; set; }      // yyyy-MM-dd HH:mm
            public string expires { get; set; }      // yyyy-MM-dd
        }

        static readonly string HistoryPath = AcuteIni.PathOf("AcuteShareHistory.json");

        /// <summary>
        /// Starts from an empty list when the file is missing or cannot be parsed, then prunes the
        /// entries; the pruned list is not written back here.
        /// </summary>
        static List<ShareHist> LoadHistory()
        {
            var list = new List<ShareHist>();
            try
            {
                if (File.Exists(HistoryPath))
                    list = JsonSerializer.Deserialize<List<ShareHist>>(File.ReadAllText(HistoryPath)) ?? list;
            }
            catch { }
            var cutoff = DateTime.Today.AddDays(-7);
            // Drops null entries, entries without a url, and entries whose expires date parses and
            // lies before today minus 7 days. With today as day D, an expiry on D-8 goes, D-7
            // stays, and an empty or unparsable expiry always stays.
            list.RemoveAll(h => h == null || string.IsNullOrEmpty(h.url) || (DateTime.TryParse(h.expires, out var e) && e < cutoff));
            // AddHistory inserts at index 0, so the newest entries are at the front and this trim
            // drops the oldest beyond 200.
            if (list.Count > 200) list.RemoveRange(200, list.Count - 200);
            return list;
        }

        static void SaveHistory(List<ShareHist> list)
        {
            // Replaces the whole file; write errors are ignored.
            try { File.WriteAllText(HistoryPath, JsonSerializer.Serialize(list)); }
            catch { }
        }

        /// <summary>
        /// Builds one line per kept entry, newest first: name, url, created and expires separated
        /// by tabs and ended by a newline. Expired entries are already removed because LoadHistory
        /// runs first.
        /// </summary>
        public static string HistoryTsv()
        {
            var sb = new StringBuilder();
            foreach (var h in LoadHistory())
                sb.Append(Clean(h.name)).Append('\t').Append(Clean(h.url)).Append('\t').Append(Clean(h.created)).Append('\t').Append(Clean(h.expires)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Turns tabs and line breaks into spaces so a field cannot split the TSV rows or columns;
        /// null becomes empty.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '); }
        /// <summary>
        /// Loads and prunes the history, puts the new entry first and rewrites the file. A blank
        /// name gets a placeholder and a null expiry is stored as empty; the returned entry carries
        /// the timestamp it was saved with.
        /// </summary>
        public static ShareHist AddHistory(string name, string url, string expiresText)
        {
            var h = new ShareHist { name = string.IsNullOrWhiteSpace(name) ? "未命名" : name.Trim(), url = url, created = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), expires = expiresText ?? "" };
            var list = LoadHistory();
            list.Insert(0, h);
            SaveHistory(list);
            return h;
        }
        /// <summary>
        /// After the file is deleted, LoadHistory starts from an empty list.
        /// </summary>
        public static void ClearHistory() { try { if (File.Exists(HistoryPath)) File.Delete(HistoryPath); } catch { } }

        /// <summary>
        /// Returns the value only when the property exists and is a JSON string; otherwise returns
        /// dflt, which callers sometimes pass as null.
        /// </summary>
        static string GetStr(JsonElement r, string k, string dflt)
        {
            return r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : dflt;
        }
        /// <summary>
        /// Returns 0 for a missing key, a non-number, or a number that does not fit Int32, such as
        /// 1.5 or 3000000000.
        /// </summary>
        static int GetInt(JsonElement r, string k)
        {
            return r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
        }

        /// <summary>
        /// Uses an environment variable first, then a text file, then DefaultApi. Each value is
        /// trimmed and loses trailing slashes so callers can append "/shares"; an error reading
        /// either source falls back to the default.
        /// </summary>
        static string ApiBase()
        {
            try
            {
                string env = Environment.GetEnvironmentVariable("ACUTE_SHARE_API");
                if (!string.IsNullOrWhiteSpace(env))
                    return env.Trim().TrimEnd('/');
                string f = "C:\\Acute\\Rhino\\share_api.txt";
                if (File.Exists(f))
                {
                    string fromFile = File.ReadAllText(f).Trim();
                    if (fromFile.Length > 0)
                        return fromFile.TrimEnd('/');
                }
            }
            catch { }
            return DefaultApi.TrimEnd('/');
        }

        // ── 选中物体：留下 GUID
        public static int Pick()
        {
            // Returns -1 on cancel or failure and leaves Ids untouched; otherwise it replaces Ids
            // with the picked object IDs and returns their count.
            var go = new GetObject();
            go.SetCommandPrompt("选择需要分享的模型(曲面/实体/网格/曲线都可以)，回车确认");
            go.GroupSelect = true;
            go.SubObjectSelect = false;
            // Objects already selected when the command starts are taken without prompting.
            go.EnablePreSelect(true, true);
            // Requires at least one object, with no upper limit.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return -1;

            Ids.Clear();
            for (int i = 0; i < go.ObjectCount; i++)
                Ids.Add(go.Object(i).ObjectId);
            return Ids.Count;
        }

        // ── 生成分享：导出选中物体，再在后台线程上传
        public static void Generate(ShareModelNative.ShareModelIO io)
        {
            // Allows one upload at a time. _running is set only after the export, just before the
            // task starts.
            lock (_lock)
            {
                if (_running) return;
            }
            var doc = RhinoDoc.ActiveDoc;

            string api = ApiBase();
            if (api.Length == 0) { Fail("分享服务地址还没有配置(见 share_api.txt)，请联系 Acute 客服。"); return; }

            // Looks the stored IDs up in the current document and skips objects deleted since
            // Pick.
            var objs = new List<RhinoObject>();
            if (doc != null)
            {
                foreach (var id in Ids)
                {
                    var o = doc.Objects.FindId(id);
                    if (o != null && !o.IsDeleted)
                        objs.Add(o);
                }
            }
            if (objs.Count == 0)
            {
                Fail("选中的物体已经不在了，请重新选择。");
                // With nothing left to share, the panel's selection count is also reset to 0.
                try { ShareModelNative.ShareModelPanelSetSelection(0); } catch { }
                return;
            }

            ShareModelNative.ShareModelPanelSetStatus(ShareModelNative.StateBusy, "正在导出模型…", null);

            // Each share gets a new GUID-named temp folder; the folder is deleted on every failure
            // path and after the upload ends.
            string dir = Path.Combine(Path.GetTempPath(), "AcuteShare_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string model = Path.Combine(dir, "model.3dm");
            string thumb = Path.Combine(dir, "thumbnail.jpg");

            if (!ExportSelection(doc, objs, model))
            {
                Fail("导出模型失败。");
                TryDelete(dir);
                return;
            }
            // For example, a 62,914,560-byte file is shown as 60MB in the message and refused
            // against the 50MB limit.
            long sz = new FileInfo(model).Length;
            if (sz > MaxModelBytes)
            {
                Fail($"模型有 {sz / 1048576.0:0.#}MB，超过 {MaxModelBytes / 1048576}MB 手机打不开。请少选一些物体再试。");
                TryDelete(dir);
                return;
            }
            // A missing thumbnail does not stop the share: the request then reports size 0, and
            // any thumbnail slot the server lists is skipped.
            bool hasThumb = CaptureThumb(doc, thumb);
            // The logo is sent only when branding is on and the file exists at this moment.
            string logo = io.useBrand != 0 && !string.IsNullOrEmpty(io.logoPath) && File.Exists(io.logoPath) ? io.logoPath : null;

            ShareModelNative.ShareModelPanelSetStatus(ShareModelNative.StateBusy,
                $"正在上传 {sz / 1048576.0:0.#}MB…(面板可以先放着，传完会自动出二维码)", null);

            lock (_lock) { _running = true; }
            // The task only uploads and fills in a Job and never touches the panel, so the caller
            // must poll TakeFinished to show the result.
            System.Threading.Tasks.Task.Run(() =>
            {
                var job = new Job { Name = (io.fileName ?? "").Trim() };
                // A WebException gets a network- or server-specific text from DescribeWeb; any
                // other error uses its own message.
                try { Upload(api, io, model, hasThumb ? thumb : null, logo, job); }
                catch (WebException wex) { job.Error = "上传失败：" + DescribeWeb(wex); }
                catch (Exception ex) { job.Error = "上传失败：" + ex.Message; }
                finally
                {
                    // The temp folder is removed first, then the job is published and _running
                    // cleared under one lock, so a caller that sees the job can start the next
                    // share.
                    TryDelete(dir);
                    lock (_lock) { _finished = job; _running = false; }
                }
            });
        }

        /// <summary>
        /// Deletes recursively; failures such as a locked file are ignored.
        /// </summary>
        static void TryDelete(string dir) { try { Directory.Delete(dir, true); } catch { } }

        /// <summary>
        /// Shows the message as an error status; if the native call itself fails, the failure is
        /// ignored.
        /// </summary>
        static void Fail(string msg)
        {
            try { ShareModelNative.ShareModelPanelSetStatus(ShareModelNative.StateError, msg, null); } catch { }
        }

        // ── 只把选中的物体写进 3dm，写完恢复原来的选择
        static bool ExportSelection(RhinoDoc doc, List<RhinoObject> objs, string path)
        {
            // Remembers the user's selection so it can be restored after the temporary selection
            // used for writing.
            var previouslySelected = new List<Guid>();
            foreach (var o in doc.Objects.GetSelectedObjects(false, false))
                previouslySelected.Add(o.Id);
            try
            {
                // Asks for render meshes and allows them to be created, so IncludeRenderMeshes has
                // something to write; an error here is ignored and the export goes ahead.
                try { RhinoObject.GetRenderMeshes(objs, true, false); } catch { }
                // WriteSelectedObjectsOnly writes whatever is selected, so the selection is set to
                // exactly the objects being shared.
                doc.Objects.UnselectAll();
                foreach (var o in objs)
                    doc.Objects.Select(o.Id, true, true, true);

                var opts = new FileWriteOptions
                {
                    WriteSelectedObjectsOnly = true,
                    IncludeRenderMeshes = true,
                    IncludePreviewImage = false,
                    IncludeBitmapTable = false,
                    IncludeHistory = false,
                    SuppressDialogBoxes = true,
                    SuppressAllInput = true,
                    UpdateDocumentPath = false,
                    FileVersion = 7
                };
                // Success requires both the write call and the file being present on disk.
                return doc.WriteFile(path, opts) && File.Exists(path);
            }
            finally
            {
                // Runs even when writing throws, so the user's selection and the view are always
                // restored.
                doc.Objects.UnselectAll();
                foreach (var id in previouslySelected)
                    doc.Objects.Select(id, true, true, true);
                doc.Views.Redraw();
            }
        }

        // ── 缩略图(抓不到也不影响分享)
        static bool CaptureThumb(RhinoDoc doc, string path)
        {
            // Saves the active view at 512×512 as a JPEG. Having no view, getting a null bitmap or
            // hitting any exception returns false instead of throwing.
            try
            {
                var view = doc.Views.ActiveView;
                if (view == null) return false;
                using (var bmp = view.CaptureToBitmap(new System.Drawing.Size(512, 512)))
                {
                    if (bmp == null) return false;
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                return File.Exists(path);
            }
            catch { return false; }
        }

        // ── 上传(后台线程)：创建分享 → 逐个上传文件 → 拿链接
        static void Upload(string api, ShareModelNative.ShareModelIO io, string model, string thumb, string logo, Job job)
        {
            // Adds TLS 1.2 to the process-wide protocol set and keeps any protocols already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            bool brand = io.useBrand != 0;

            // Branding fields are sent empty when useBrand is 0. Sizes are byte counts, and a file
            // that is not sent counts as 0.
            var req = new Dictionary<string, object>
            {
                ["product"] = "RHINO",
                ["displayName"] = (io.fileName ?? "").Trim(),
                ["author"] = brand ? (io.author ?? "") : "",
                ["contact"] = brand ? (io.contact ?? "") : "",
                ["viewerTitle"] = brand ? (io.viewerTitle ?? "") : "",
                ["shareSubtitle"] = brand ? (io.subtitle ?? "") : "",
                ["modelSize"] = new FileInfo(model).Length,
                ["thumbnailSize"] = thumb != null ? new FileInfo(thumb).Length : 0L,
                ["logoSize"] = logo != null ? new FileInfo(logo).Length : 0L
            };

            // Creates the share first. A non-success HTTP status makes GetResponse throw a
            // WebException, which Generate turns into a message through DescribeWeb.
            var resp = PostJson(api + "/shares", JsonSerializer.Serialize(req));
            using (var doc = JsonDocument.Parse(resp))
            {
                var r = doc.RootElement;
                // The link is required; without it the reply is reported, cut to 160 characters.
                string url = GetStr(r, "url", null);
                if (string.IsNullOrEmpty(url))
                    throw new Exception("分享服务返回的数据不对：" + Clip(resp));

                // Each listed upload is matched by name to the model, thumbnail or logo, and
                // unknown names or files not produced are skipped. Uploads run one after another,
                // and a failure stops the rest before job.Url is set.
                if (r.TryGetProperty("uploads", out var uploads) && uploads.ValueKind == JsonValueKind.Array)
                {
                    foreach (var u in uploads.EnumerateArray())
                    {
                        string name = GetStr(u, "name", "");
                        string file = name == "model" ? model : name == "thumbnail" ? thumb : name == "logo" ? logo : null;
                        if (file != null) PutFile(GetStr(u, "url", null), u, file);
                    }
                }

                // Set only after all uploads finish, so a failed upload never produces a link.
                job.Url = url;
                string exp = GetStr(r, "expiresAt", "");
                // Shows the expiry as a local date; for example, an expiry at 20:00 UTC shows as
                // the following day in a UTC+8 time zone.
                job.ExpiresText = DateTime.TryParse(exp, out var t) ? t.ToLocalTime().ToString("yyyy-MM-dd") : "";
            }
        }

        /// <summary>
        /// Posts UTF-8 JSON with a 30-second timeout and returns the whole response body as text;
        /// the key header is added only when a key is set.
        /// </summary>
        static string PostJson(string url, string json)
        {
            var hw = (HttpWebRequest)WebRequest.Create(url);
            hw.Method = "POST";
            hw.ContentType = "application/json; charset=utf-8";
            hw.Timeout = 30000;
            if (AppKey.Length > 0) hw.Headers["X-Acute-Key"] = AppKey;
            byte[] body = Encoding.UTF8.GetBytes(json);
            // ContentLength has to be set before GetRequestStream is opened.
            hw.ContentLength = body.Length;
            using (var s = hw.GetRequestStream()) s.Write(body, 0, body.Length);
            using (var resp = (HttpWebResponse)hw.GetResponse())
            using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return rd.ReadToEnd();
        }

        static void PutFile(string url, JsonElement spec, string file)
        {
            if (string.IsNullOrEmpty(url)) throw new Exception("分享服务没有给上传地址。");
            var hw = (HttpWebRequest)WebRequest.Create(url);
            hw.Method = "PUT";
            // Ten-minute limits (600,000 ms) apply to the whole request and to each read or write,
            // to allow for large models on slow links.
            hw.Timeout = 600000;
            hw.ReadWriteTimeout = 600000;
            // With buffering off, ContentLength must be known before the stream opens, which is
            // why it is set next.
            hw.AllowWriteStreamBuffering = false;
            hw.ContentLength = new FileInfo(file).Length;   // 不缓存整文件
            // 服务端给的头原样带上(Content-Length、Host 由请求自己处理)。
            if (spec.TryGetProperty("headers", out var hdrs) && hdrs.ValueKind == JsonValueKind.Object)
            {
                foreach (var h in hdrs.EnumerateObject())
                {
                    string hname = h.Name;
                    // A JSON null becomes an empty header value; other non-string kinds make
                    // GetString throw, which fails this upload.
                    string hval = h.Value.GetString() ?? "";
                    // Content-Type is a restricted header on HttpWebRequest, so it has to be set
                    // through the property and not through Headers.
                    if (hname.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) hw.ContentType = hval;
                    else if (hname.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue; // ContentLength 自己带了
                    else if (hname.Equals("Host", StringComparison.OrdinalIgnoreCase)) continue;
                    else hw.Headers[hname] = hval;
                }
            }
            using (var fs = File.OpenRead(file))
            using (var rs = hw.GetRequestStream())
                fs.CopyTo(rs, 81920);
            // The response only confirms success: a non-success status throws here, and disposing
            // the response releases the connection.
            using (var resp = (HttpWebResponse)hw.GetResponse()) { }
        }

        /// <summary>
        /// With no response the message reports a network failure with the status name. Otherwise
        /// it uses the service's JSON "error" text, or the status code plus up to 160 characters of
        /// the body; a 413 reply with an HTML body, for example, gives 413 and the clipped HTML.
        /// Any error while reading falls back to the exception message.
        /// </summary>
        static string DescribeWeb(WebException wex)
        {
            try
            {
                var resp = wex.Response as HttpWebResponse;
                if (resp == null) return "连不上分享服务，请检查网络。(" + wex.Status + ")";
                string body;
                using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    body = rd.ReadToEnd();
                try
                {
                    using (var doc = JsonDocument.Parse(body))
                    {
                        string e = GetStr(doc.RootElement, "error", null);
                        if (e != null) return e;
                    }
                }
                catch { }
                return "服务器返回 " + (int)resp.StatusCode + "：" + Clip(body);
            }
            catch { return wex.Message; }
        }

        /// <summary>
        /// Keeps at most 160 characters and adds an ellipsis when the text is cut; a 200-character
        /// string becomes its first 160 plus "…", and null becomes empty.
        /// </summary>
        static string Clip(string s)
        {
            return s != null && s.Length > 160 ? s.Substring(0, 160) + "…" : s ?? "";
        }
    }
}
