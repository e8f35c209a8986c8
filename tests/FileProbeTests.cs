/*
 * Runs the file probes for real on temp files while the network jobs are stubbed and recorded. The
 * first test checks what the log, profile and geoip.dat probes extract and which URLs then reach
 * the network jobs. It also checks that the serialized report carries neither the file name nor
 * raw log text. The second feeds broken inputs and shows that only the end of a long log is
 * scanned.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace NetworkDiagnostics.Tests
{
    public class FileProbeTests
    {
        private const string GeoIp = "https://cdn.jsdelivr.net/gh/own/rules@2/geoip.dat";
        private const string GeoSite = "https://cdn.jsdelivr.net/gh/own/rules@2/geosite.dat";

        /// <summary>
        /// Writes the text as UTF-8 bytes through RulesTests.TempFile and returns the path of the
        /// file.
        /// </summary>
        private static string Text(string name, string text) { return RulesTests.TempFile(name, Encoding.UTF8.GetBytes(text)); }

        [Fact]
        public void GeoRunReadsTheChosenFilesAndProbesTheirUrls()
        {
            string log = Text("happ.log", "12:00 [Error] x509: certificate signed by unknown authority\r\n12:01 fetch " + GeoSite + ".\r\n");
            // The profile holds one allowed URL and one outside the allowed hosts, so the
            // filtering is visible in allowed_geo_urls.
            string profile = Text("profile.json", "{\"routing\":{\"geo\":[\"" + GeoIp + "\",\"https://example.com/geoip.dat\"]}}");
            string geoip = RulesTests.TempFile("geoip.dat", RulesTests.GeoIpDat);
            List<ProbeJob> network = new List<ProbeJob>();
            DiagnosticReport report = new Engine().Run(Engine.GeoIssue, log, null, CancellationToken.None, (job, token, timeout) =>
            {
                // Only the three file probes run for real; every other job is recorded and
                // answered with a plain "ok".
                if (job.Id == "happ_log" || job.Id == "happ_profile" || job.Id == "local_geo") return Worker.Run(job, token, timeout);
                network.Add(job);
                return EngineTests.Check(job.Id, "ok");
            }, 180000, new SelectedFiles { ProfilePath = profile, GeoIpPath = geoip });

            CheckResult read = report.Checks.Find(check => check.Id == "happ_log");
            Assert.Equal("warning", read.Status);
            Assert.Equal(new Dictionary<string, int> { { "certificate_issuer", 1 } }, read.Data["known_signals"]);
            Assert.Equal(new List<string> { GeoSite }, read.Data["allowed_geo_urls"]);
            Assert.Contains(report.Conclusions, c => c.StartsWith("В выбранном журнале Happ есть признаки"));
            CheckResult chosen = report.Checks.Find(check => check.Id == "happ_profile");
            Assert.Equal("ok", chosen.Status);
            Assert.Equal(new List<string> { GeoIp }, chosen.Data["allowed_geo_urls"]);
            using (SHA256 sha = SHA256.Create())
                Assert.Equal(System.BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(profile))).ToLowerInvariant(), chosen.Data["sha256_groups"]);
            // The write-permission result depends on the machine running the test, so any of the
            // three values passes.
            Assert.Contains(chosen.Data["acl_current_user_write"], new[] { "allowed", "denied", "not_checked" });
            CheckResult dat = report.Checks.Find(check => check.Id == "local_geo");
            Assert.Equal("ok", dat.Status);
            Assert.Equal("confirmed_known_schema", dat.Data["protobuf_structure"]);
            Assert.Equal((long)RulesTests.GeoIpDat.Length, dat.Data["size_bytes"]);

            // The profile's URL is downloaded, while the URL seen only in the log gets just an
            // https probe.
            Assert.Contains(network, job => job.Id == "geo_download" && job.Target == GeoIp);
            Assert.Contains(network, job => job.Id == "https" && job.Target == GeoSite);
            string json = Product.Json().Serialize(report);
            Assert.DoesNotContain("happ.log", json);
            // The serialized report must keep neither the chosen log's file name nor the matched
            // error text.
            Assert.DoesNotContain("unknown authority", json);
        }

        [Fact]
        public void BrokenFilesGiveWarningsAndOnlyTheLogsEndIsRead()
        {
            // geoip content under a geosite name cannot be confirmed against that schema, which
            // gives "not_confirmed" and a warning.
            CheckResult dat = Worker.Run(new ProbeJob { Id = "local_geo", Target = "geosite", FilePath = RulesTests.TempFile("geosite.dat", RulesTests.GeoIpDat) }, CancellationToken.None, 1000);
            Assert.Equal("warning", dat.Status);
            Assert.Equal("not_confirmed", dat.Data["protobuf_structure"]);
            // A profile that is not JSON gives a warning and yields no URLs, even though it
            // contains an allowed one.
            CheckResult profile = Worker.Run(new ProbeJob { Id = "happ_profile", FilePath = Text("profile.json", "geoip: " + GeoIp) }, CancellationToken.None, 1000);
            Assert.Equal("warning", profile.Status);
            Assert.Empty((List<string>)profile.Data["allowed_geo_urls"]);
            // The TLS line sits more than 1 MiB before the end, and only the last line's geo
            // signal is counted, so the start of the log is never read.
            CheckResult log = Worker.Run(new ProbeJob { Id = "happ_log", LogPath = Text("happ.log", "TLS handshake failed\n" + new string('.', 1024 * 1024) + "\ngeoip.dat not found\n") }, CancellationToken.None, 1000);
            Assert.Equal(new Dictionary<string, int> { { "geo_files_missing", 1 } }, log.Data["known_signals"]);
        }
    }
}
