/*
 * Runs real system probes against controlled input. The hosts test points the SystemRoot
 * environment variable at a temporary tree holding its own hosts file and restores the old value
 * in finally, since the variable is process-wide. The apps test runs the engine with a runner
 * delegate that executes only the apps probe for real and stubs every other job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace NetworkDiagnostics.Tests
{
    public class SystemProbeTests
    {
        [Fact]
        public void HostsPinningACheckedHostIsAWarning()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Builds System32\drivers\etc under the temporary root, so the probe reads this hosts
            // file and not the machine's own.
            string hosts = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "System32", "drivers", "etc")).FullName, "hosts");
            string previous = Environment.GetEnvironmentVariable("SystemRoot");
            Environment.SetEnvironmentVariable("SystemRoot", root);
            try
            {
                // The commented-out line is ignored, so only the localhost line counts as an
                // active entry.
                File.WriteAllText(hosts, "# 10.0.0.9 www.youtube.com\n127.0.0.1 localhost\n");
                CheckResult clean = Worker.Run(new ProbeJob { Id = "hosts" }, CancellationToken.None, 1000);
                Assert.Equal("ok", clean.Status);
                Assert.Equal(1, clean.Data["active_entries"]);
                // A tab separator, mixed case, two host names and a trailing comment on one line
                // give one pinned entry per host. The case is kept and the address and host are
                // joined by one space.
                File.AppendAllText(hosts, "10.0.0.9\tWWW.YouTube.com  i.ytimg.com # pinned\n");
                CheckResult pinned = Worker.Run(new ProbeJob { Id = "hosts" }, CancellationToken.None, 1000);
                Assert.Equal("warning", pinned.Status);
                Assert.Equal(new List<string> { "10.0.0.9 WWW.YouTube.com", "10.0.0.9 i.ytimg.com" }, pinned.Data["pinned"]);
            }
            finally { Environment.SetEnvironmentVariable("SystemRoot", previous); }
        }

        [Fact]
        public void HappNotRunningBecomesAConclusion()
        {
            // Only the apps job reaches Worker; the other jobs return not_checked, so the report's
            // conclusions come from the apps result alone.
            DiagnosticReport report = new Engine().Run(Engine.GeoIssue, null, null, CancellationToken.None,
                (job, token, timeout) => job.Id == "apps" ? Worker.Run(job, token, timeout) : EngineTests.Check(job.Id, "not_checked"));
            CheckResult apps = report.Checks.Find(check => check.Id == "apps");
            Assert.Equal("warning", apps.Status);
            Assert.Contains(apps.Summary, report.Conclusions);
        }
    }
}
