/*
 * Tests Engine planning and running with stub runners in place of real probes. They check the job
 * counts per scenario and the pairing of each https target across the two proxy modes. They check
 * how URLs from the log and profile extend the plan and that a throwing probe becomes
 * "not_checked". They also check that cancellation or the overall time limit still yields a report
 * listing every planned check.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace NetworkDiagnostics.Tests
{
    public class EngineTests
    {
        private const string GeoIp = "https://cdn.jsdelivr.net/gh/own/rules@1/geoip.dat";
        private const string GeoSite = "https://cdn.jsdelivr.net/gh/own/rules@1/geosite.dat";

        /// <summary>
        /// Data arrives as key/value pairs: Check("dns", "ok", "a", 1) sets Data["a"] = 1 and the
        /// summary "dns ok".
        /// </summary>
        internal static CheckResult Check(string id, string status, params object[] data)
        {
            CheckResult check = CheckResult.Make(id, id, status, id + " " + status);
            for (int i = 0; i < data.Length; i += 2) check.Data[(string)data[i]] = data[i + 1];
            return check;
        }

        /// <summary>
        /// Each row is a scenario and its exact planned job count for a log path plus a profile.
        /// </summary>
        [Theory]
        [InlineData(Engine.GeoIssue, 23)]
        [InlineData(Engine.YouTubeIssue, 29)]
        [InlineData(Engine.GeneralIssue, 38)]
        public void PlanPairsEveryAllowedUrlPerScenario(string issue, int count)
        {
            List<ProbeJob> jobs = Engine.Plan(issue, "happ.log", new SelectedFiles { ProfilePath = "profile.json" });
            Assert.Equal(count, jobs.Count);
            // The geo download and profile jobs exist together exactly when the scenario includes
            // geo.
            Assert.Equal(Engine.IncludesGeo(issue), jobs.Exists(job => job.Id == "geo_download") && jobs.Exists(job => job.Id == "happ_profile"));
            Assert.Equal(Engine.IncludesYouTube(issue), jobs.Exists(job => job.Id == "youtube_media"));
            List<ProbeJob> https = jobs.FindAll(job => job.Id == "https");
            Assert.All(https, job => Assert.True(Safety.IsHttpTarget(job.Target), job.Target));
            // Half of the https jobs use the system proxy, so each https target is planned once
            // per mode.
            Assert.Equal(https.Count / 2, https.FindAll(job => job.SystemProxy).Count);
        }

        [Fact]
        public void RunAddsAtMostFourGeoUrlsAndProfileRetargetsDownloads()
        {
            List<ProbeJob> ran = new List<ProbeJob>();
            // The runner copies only Id and Target, because the assertions look only at what was
            // run.
            Func<ProbeJob, CancellationToken, int, CheckResult> runner = (job, token, timeout) =>
            {
                ran.Add(new ProbeJob { Id = job.Id, Target = job.Target });
                if (job.Id == "happ_profile") return Check(job.Id, "ok", "allowed_geo_urls", new List<string> { GeoIp, GeoSite });
                // Five log URLs, with GeoIp repeated from the profile and one outside the allowed
                // hosts, test both de-duplication and the limit.
                if (job.Id == "happ_log") return Check(job.Id, "ok", "allowed_geo_urls", new List<string> { GeoIp, "https://cdn.jsdelivr.net/gh/a/1/geoip.dat", "https://cdn.jsdelivr.net/gh/a/2/geoip.dat", "https://cdn.jsdelivr.net/gh/a/3/geoip.dat", "https://example.com/geoip.dat" });
                // A probe that throws must still leave its check in the report, with status
                // "not_checked".
                if (job.Id == "system") throw new InvalidOperationException();
                return Check(job.Id, "ok");
            };
            DiagnosticReport report = new Engine().Run(Engine.GeoIssue, "happ.log", null, CancellationToken.None, runner, 180000, new SelectedFiles { ProfilePath = "profile.json" });

            Assert.Equal(ran.Count, report.Checks.Count);
            // Only the profile's URLs become geo_download jobs; URLs found only in the log are
            // probed over https but not downloaded.
            Assert.Equal(new[] { GeoIp, GeoSite }, ran.FindAll(job => job.Id == "geo_download").ConvertAll(job => job.Target));
            List<string> https = ran.FindAll(job => job.Id == "https").ConvertAll(job => job.Target);
            // GeoIp, offered by both profile and log, is probed once per proxy mode and no more.
            Assert.Equal(2, https.FindAll(url => url == GeoIp).Count);
            Assert.Contains("https://cdn.jsdelivr.net/gh/a/2/geoip.dat", https);
            Assert.DoesNotContain("https://cdn.jsdelivr.net/gh/a/3/geoip.dat", https);
            // The 8 is four added geo URLs in both modes, on top of the 6 https jobs asserted here
            // as planned; a/3 falls outside the four.
            Assert.Equal(6 + 8, https.Count);
            Assert.Equal("not_checked", report.Checks.Find(check => check.Id == "system").Status);

            ran.Clear();
            // Without a geo scenario no jsdelivr URL is probed, even though the runner still
            // offers them from the log.
            new Engine().Run(Engine.YouTubeIssue, "happ.log", null, CancellationToken.None, runner);
            Assert.DoesNotContain(ran, job => job.Target != null && job.Target.Contains("jsdelivr"));
        }

        [Fact]
        public void CancelAndDeadlineLeaveAPartialReport()
        {
            CancellationTokenSource cancellation = new CancellationTokenSource();
            // The runner cancels during the first job, so every later planned job must appear as
            // skipped rather than missing.
            DiagnosticReport cancelled = new Engine().Run(Engine.GeoIssue, null, null, cancellation.Token, (job, token, timeout) => { cancellation.Cancel(); return Check(job.Id, "ok"); });
            Assert.True(cancelled.Cancelled);
            Assert.Equal(Engine.Plan(Engine.GeoIssue, null).Count, cancelled.Checks.Count);
            Assert.Equal("Не запускалась после отмены.", cancelled.Checks[1].Summary);
            Assert.StartsWith("Проверка отменена", cancelled.Conclusions[0]);

            // The 20 ms overall limit is shorter than one job's 30 ms sleep, so the limit has
            // passed after the first job and the remaining jobs are reported as not run.
            DiagnosticReport late = new Engine().Run(Engine.GeoIssue, null, null, CancellationToken.None, (job, token, timeout) => { Thread.Sleep(30); return Check(job.Id, "ok"); }, 20);
            Assert.True(late.DeadlineReached && !late.Cancelled);
            Assert.Equal("Не запускалась: общий лимит времени.", late.Checks[late.Checks.Count - 1].Summary);
        }
    }
}
