/*
 * Tests the rule helpers one input at a time: the URL filters for geo downloads and HTTP targets,
 * local file limits, the geo data parser, the YouTube media probe run through a fake transport,
 * and the zip report writer. Each test builds its own input, such as temp files from TempFile, the
 * GeoIpDat buffer or a hand-made player answer and MP4, and asserts only on returned values or the
 * files written. The tests share no mutable state; GeoIpDat is only read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Xunit;

namespace NetworkDiagnostics.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Puts every file in a fresh GUID-named folder, so two calls with the same name never
        /// collide, and returns the full path. Tests that need an absolute local path rely on this.
        /// </summary>
        internal static string TempFile(string name, byte[] content)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>One geoip entry "RU" with the CIDR 10.1.2.0/24.</summary>
        internal static readonly byte[] GeoIpDat = { 10, 14, 10, 2, (byte)'R', (byte)'U', 18, 8, 10, 4, 10, 1, 2, 0, 16, 24 };

        /// <summary>
        /// Each row gives the expected answer of both filters. A geo URL needs https, the default
        /// port, no user info, no query, no backslash, the exact host and a name ending in the data
        /// file name. The target filter also accepts the watch page but rejects a fragment, other
        /// hosts and text that is not a URL.
        /// </summary>
        [Theory]
        [InlineData("https://cdn.jsdelivr.net/gh/a/b@1/release/geoip.dat", true, true)]
        [InlineData("https://cdn.jsdelivr.net/gh/a/b@1/release/geosite.dat", true, true)]
        [InlineData("https://cdn.jsdelivr.net/gh/a/b@1/release/geoip.dat?x=1", false, false)]
        [InlineData("https://cdn.jsdelivr.net:8443/gh/a/geoip.dat", false, false)]
        [InlineData("https://user@cdn.jsdelivr.net/gh/a/geoip.dat", false, false)]
        [InlineData("https://cdn.jsdelivr.net/gh/a\\geoip.dat", false, false)]
        [InlineData("http://cdn.jsdelivr.net/gh/a/geoip.dat", false, false)]
        [InlineData("https://cdn.jsdelivr.net.evil.example/geoip.dat", false, false)]
        [InlineData("https://cdn.jsdelivr.net/gh/a/geoip.dat.exe", false, false)]
        [InlineData("https://www.youtube.com/watch?v=jNQXAC9IVRw", false, true)]
        [InlineData("https://www.youtube.com/generate_204#top", false, false)]
        [InlineData("https://example.com/", false, false)]
        [InlineData("not a url", false, false)]
        public void UrlRules(string url, bool geo, bool target)
        {
            Assert.Equal(geo, Safety.IsGeoUrl(url));
            Assert.Equal(target, Safety.IsHttpTarget(url));
        }

        [Fact]
        public void LocalFileRules()
        {
            // The upper-case extension is expected to pass, so the extension check ignores case.
            string log = TempFile("happ.TXT", Encoding.UTF8.GetBytes("log"));
            Assert.True(Safety.IsLocalLog(log));
            // A relative path and a UNC share path are both rejected, even though the name
            // matches.
            Assert.False(Safety.IsLocalLog("happ.txt"));
            Assert.False(Safety.IsLocalLog(@"\\server\share\happ.txt"));
            // Grows the log to 536,870,913 bytes, one byte past 512 MiB; the same file must now be
            // rejected.
            using (FileStream big = new FileStream(log, FileMode.Open)) big.SetLength(512L * 1024 * 1024 + 1);
            Assert.False(Safety.IsLocalLog(log));

            // An all-zero file of exactly 1,048,576 bytes passes only when the flag is true. After
            // one appended byte (1,048,577) it fails, so 1 MiB is an inclusive limit.
            string profile = TempFile("profile.json", new byte[1024 * 1024]);
            Assert.True(FileProbes.IsSelectedFile(profile, true));
            Assert.False(FileProbes.IsSelectedFile(profile, false));
            Assert.False(Safety.IsLocalLog(profile));
            File.AppendAllText(profile, "x");
            Assert.False(FileProbes.IsSelectedFile(profile, true));
            // A geoip.dat file with valid content passes with the flag false.
            Assert.True(FileProbes.IsSelectedFile(TempFile("geoip.dat", GeoIpDat), false));
        }

        [Fact]
        public void GeoFormatConfirmsOnlyTheKnownStructure()
        {
            // The same bytes pass only when read as the kind they were written for, and dropping
            // the last byte makes them invalid, so a truncated record is rejected and not partly
            // counted.
            GeoFormat.Result result = GeoFormat.Validate(new MemoryStream(GeoIpDat), "geoip");
            Assert.True(result.Valid);
            Assert.Equal(1, result.Entries);
            Assert.Equal(1, result.Records);
            Assert.False(GeoFormat.Validate(new MemoryStream(GeoIpDat), "geosite").Valid);
            Assert.False(GeoFormat.Validate(new MemoryStream(GeoIpDat, 0, GeoIpDat.Length - 1), "geoip").Valid);
        }

        [Fact]
        public void YouTubeMediaFollowsPlayerAndMediaAnswers()
        {
            string media = "https://rr1---sn-abc123.googlevideo.com/videoplayback?id=1";
            string player = "{\"videoDetails\":{\"videoId\":\"jNQXAC9IVRw\"},\"playabilityStatus\":{\"status\":\"OK\"},\"streamingData\":{\"formats\":[{\"itag\":18,\"mimeType\":\"video/mp4; codecs=x\",\"url\":\"" + media + "\"}]}}";
            // A minimal MP4: a 16-byte ftyp box at offset 0 (size 16 in byte 3), then at offset 16
            // an mdat box whose big-endian size bytes 4 and 8 give 0x0408 = 1032 = 8 header + 1024
            // payload, for 1048 bytes in total.
            byte[] mp4 = new byte[16 + 8 + 1024];
            mp4[3] = 16; Encoding.ASCII.GetBytes("ftyp").CopyTo(mp4, 4);
            mp4[16 + 2] = 4; mp4[16 + 3] = 8; Encoding.ASCII.GetBytes("mdat").CopyTo(mp4, 20);
            List<string> asked = new List<string>();
            // The fake transport records each request as "stage url". It answers the player stage
            // with 200 and the JSON, and every other stage with 206 and the MP4.
            CheckResult ok = YouTubeMedia.Run(true, (url, body, max, stage) =>
            {
                asked.Add(stage + " " + url);
                return stage == "player" ? new MediaResponse { Status = 200, Body = Encoding.UTF8.GetBytes(player) } : new MediaResponse { Status = 206, Body = mp4 };
            });
            Assert.Equal("ok", ok.Status);
            // The player request comes first, and the media request uses the URL taken from the
            // player answer's format list.
            Assert.Equal(new[] { "player " + YouTubeMedia.PlayerUrl, "media " + media }, asked);
            Assert.Equal("rr1---sn-abc123.googlevideo.com", ok.Data["media_host"]);

            // A LOGIN_REQUIRED status is reported as not_checked, not as an error, with the player
            // state recorded.
            CheckResult restricted = YouTubeMedia.Run(false, (url, body, max, stage) => new MediaResponse { Status = 200, Body = Encoding.UTF8.GetBytes(player.Replace("\"OK\"", "\"LOGIN_REQUIRED\"")) });
            Assert.Equal("not_checked", restricted.Status);
            Assert.Equal("anonymous_session_restricted", restricted.Data["player_state"]);

            // A transport exception becomes an error result whose network_error holds the
            // WebExceptionStatus name.
            CheckResult failed = YouTubeMedia.Run(false, (url, body, max, stage) => { throw new WebException("x", WebExceptionStatus.ConnectFailure); });
            Assert.Equal("error", failed.Status);
            Assert.Equal("ConnectFailure", failed.Data["network_error"]);
        }

        [Fact]
        public void ZipHoldsTheThreeReportsAndReplacesNothing()
        {
            DiagnosticReport report = new DiagnosticReport { Issue = Engine.GeoIssue };
            CheckResult check = EngineTests.Check("dns", "error", "network_error", "<Timeout>", "ipv4", new List<string> { "10.0.0.1" });
            report.Checks.Add(check);
            Findings.Fill(report);
            // TempFile creates the folder, and deleting the empty file leaves a path that does not
            // exist yet.
            string path = TempFile("report.zip", new byte[0]);
            File.Delete(path);
            Reports.WriteZip(report, path);
            using (ZipArchive zip = new ZipArchive(File.OpenRead(path)))
            {
                // The entries must appear in this order, and the summary must match Brief exactly.
                Assert.Equal(new[] { "summary.txt", "report.html", "report.json" }, new List<ZipArchiveEntry>(zip.Entries).ConvertAll(entry => entry.Name));
                Func<string, string> read = name => new StreamReader(zip.GetEntry(name).Open(), Encoding.UTF8).ReadToEnd();
                Assert.Equal(Reports.Brief(report), read("summary.txt"));
                // The HTML report must escape the angle brackets of check values.
                Assert.Contains("network_error: &lt;Timeout&gt;", read("report.html"));
                Assert.Contains("\"ipv4\":[\"10.0.0.1\"]", read("report.json"));
                // The JSON report is compact and round-trips its conclusions through the product
                // serializer.
                Assert.Equal(report.Conclusions, Product.Json().Deserialize<DiagnosticReport>(read("report.json")).Conclusions);
            }
            // Writing to an existing path throws, so an earlier report is never overwritten.
            Assert.Throws<IOException>(() => Reports.WriteZip(report, path));
        }
    }
}
