/*
 * Tests of ShareModel (issue 14) through its Entry.Run() behind the licence check, against the
 * share service stand-in (stubs/ShareServer) started on a free 127.0.0.1 port. The panel is driven
 * by ACUTE_ENGINE_ACTIONS: 2 = generate, 0 = a poll with nothing pressed; a used-up list closes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Acute.Cmd._AcuteIni;
using Acute.Cmd.ShareModel;
using Xunit;

namespace Acute.Tests
{
    public class ShareModelTests
    {
        /// <summary>A 127.0.0.1 port nothing listens on.</summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Starts the service storing under folder, points the plug-in at it; disposing stops it.</summary>
        sealed class Service : IDisposable
        {
            readonly Process _p;
            public readonly string Base;
            public Service(string folder, params string[] options)
            {
                int port = FreePort();
                string exe = Path.Combine(Host.Root, "build", "ShareServer", "bin", "Debug", "net48", "ShareServer.exe");
                _p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port} \"{folder}\" {string.Join(" ", options)}")
                { UseShellExecute = false, RedirectStandardOutput = true });
                Assert.StartsWith("share service on", _p.StandardOutput.ReadLine());
                Base = "http://127.0.0.1:" + port;
                Environment.SetEnvironmentVariable("ACUTE_SHARE_API", Base + "/api");
            }
            public void Dispose() { Environment.SetEnvironmentVariable("ACUTE_SHARE_API", null); _p.Kill(); _p.WaitForExit(); _p.Dispose(); }
        }

        static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "AcuteShareTest_" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Draws two rectangles, selects the first and runs ShareModel with the panel's codes.
        /// </summary>
        static string Share(string codes)
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 10,10");
            Host.Type("_Rectangle 20,0 30,10");
            doc.Objects.First().Select(true);
            Host.Behind("ShareModel", Acute.Cmd.ShareModel.Entry.Run);
            Host.Actions(codes);
            return Host.TypeAll("ShareModel");
        }

        /// <summary>The job the upload left once the panel closed right after Generate; its text is what the panel's status line gets.</summary>
        static ShareOps.Job Finished()
        {
            for (int i = 0; i < 200; i++) { var j = ShareOps.TakeFinished(); if (j != null) return j; Thread.Sleep(50); }
            throw new TimeoutException("the upload did not finish");
        }

        [Fact]
        public void ShareModel_UploadsTheModelAndLogoAndKeepsTheLinkWithItsExpiry()
        {
            string folder = NewFolder(), store = Path.Combine(folder, "store"), logo = Path.Combine(folder, "logo.png");
            string config = AcuteIni.PathOf("AcuteShareModel.json"), history = AcuteIni.PathOf("AcuteShareHistory.json");
            File.WriteAllBytes(logo, Enumerable.Range(0, 300).Select(i => (byte)i).ToArray());
            File.WriteAllText(config, JsonSerializer.Serialize(new { useBrand = 1, author = "Li", contact = "123", viewerTitle = "Parts", subtitle = "Sub", logoPath = logo }));
            ShareOps.ShareHist h = null;
            string shown;
            using (var svc = new Service(store))
            {
                try
                {
                    shown = Share("2," + string.Join(",", Enumerable.Repeat("0", 4000)));
                    for (int i = 0; i < 100; i++)
                    {
                        h = File.Exists(history) ? JsonSerializer.Deserialize<List<ShareOps.ShareHist>>(File.ReadAllText(history)).FirstOrDefault() : null;
                        if (h != null && h.url.StartsWith(svc.Base)) break;
                        Thread.Sleep(100);
                        shown += Host.TypeAll("");
                    }
                }
                finally { Host.Actions(""); Host.Type(""); File.Delete(config); }
                Assert.StartsWith(svc.Base + "/s/", h?.url);
            }
            // The panel's status line shows the link.
            Assert.Contains(h.url, shown);
            string dir = Path.Combine(store, h.url.Substring(h.url.LastIndexOf('/') + 1));
            using (var share = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "share.json"))))
            {
                var s = share.RootElement; var rq = s.GetProperty("request");
                Assert.Equal(h.url, s.GetProperty("url").GetString());
                Assert.Equal(DateTime.Parse(s.GetProperty("expiresAt").GetString()).ToLocalTime().ToString("yyyy-MM-dd"), h.expires);
                Assert.Equal(("Li", "Parts", "Sub"), (rq.GetProperty("author").GetString(), rq.GetProperty("viewerTitle").GetString(), rq.GetProperty("shareSubtitle").GetString()));
                // Only the picked rectangle is in the model; the host's view gives no thumbnail.
                Assert.Equal(2, File.ReadAllLines(Path.Combine(dir, "model")).Length);
                Assert.Equal(new FileInfo(Path.Combine(dir, "model")).Length, rq.GetProperty("modelSize").GetInt64());
                Assert.Equal(300, rq.GetProperty("logoSize").GetInt64());
                Assert.Equal(File.ReadAllBytes(logo), File.ReadAllBytes(Path.Combine(dir, "logo")));
                Assert.Equal(0, rq.GetProperty("thumbnailSize").GetInt64());
                Assert.False(File.Exists(Path.Combine(dir, "thumbnail")));
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ShareModel_ShowsTheServiceErrorAndStoresNothing()
        {
            // The job's error is the panel's status line (no service at all: EnginePanelTests).
            string store = NewFolder();
            using (new Service(store, "--max-bytes", "10"))
            {
                Share("2");
                var j = Finished();
                Assert.Null(j.Url);
                Assert.Matches(@"^上传失败：模型有 \d+ 字节，超过本服务的上限 10 字节。$", j.Error);
            }
            Assert.Empty(Directory.GetDirectories(store));
            Directory.Delete(store, true);
        }
    }
}
