/*
 * Feeds hand-built check results to Findings.Fill and asserts the conclusions it writes. The https
 * helper tags each result with the same URL and one of the two channel names, so the proxy and
 * direct modes pair up. The cases cover paths that differ between modes, TLS, DNS, clock and log
 * signals, the fallback when there is too little data, and the browser observation, which applies
 * only to the YouTube scenario.
 */
using System.Collections.Generic;
using Xunit;

namespace NetworkDiagnostics.Tests
{
    public class FindingsTests
    {
        private const string Url = "https://www.google.com/generate_204";

        /// <summary>
        /// Every result uses one URL, so a proxy result and a direct result form a pair that
        /// Findings compares.
        /// </summary>
        private static CheckResult Https(bool proxy, string status, params object[] data)
        {
            CheckResult check = EngineTests.Check("https", status, data);
            check.Data["url"] = Url;
            check.Data["channel"] = proxy ? "system_proxy" : "socket_no_http_proxy";
            return check;
        }

        private static DiagnosticReport Fill(string issue, params CheckResult[] checks)
        {
            DiagnosticReport report = new DiagnosticReport { Issue = issue, Checks = new List<CheckResult>(checks) };
            Findings.Fill(report);
            return report;
        }

        [Fact]
        public void PathDifferenceMarksOnlyTheFailedMode()
        {
            // The proxy path succeeds and the direct path fails, so only the failed direct check
            // is marked path_difference, and "1 из 1" reports one of one URLs reached.
            CheckResult direct = Https(false, "error", "network_error", "ConnectFailure");
            DiagnosticReport report = Fill(Engine.GeoIssue, Https(true, "ok"), direct);
            Assert.Equal("path_difference", direct.Assessment);
            Assert.Contains(report.Conclusions, c => c.StartsWith("Режимы дали разные результаты"));
            Assert.Contains(report.Conclusions, c => c.Contains("для 1 из 1"));

            // A 403 through the proxy and a timeout direct mean no success in either mode, giving
            // "0 из 1".
            report = Fill(Engine.GeoIssue, Https(true, "warning", "http_status", 403), Https(false, "error", "network_error", "Timeout"));
            Assert.Contains(report.Conclusions, c => c.Contains("не получен в обоих режимах"));
            Assert.Contains(report.Conclusions, c => c.Contains("для 0 из 1"));
        }

        [Fact]
        public void TlsDnsClockAndLogSignalsEachGiveTheirConclusion()
        {
            DiagnosticReport report = Fill(Engine.GeoIssue,
                Https(true, "ok", "tls_policy_errors", "RemoteCertificateChainErrors", "http_date_delta_seconds", -900.0),
                Https(false, "ok", "tls_policy_errors", "None"),
                EngineTests.Check("dns", "error", "network_error", "NameResolutionFailure"),
                EngineTests.Check("happ_log", "warning", "known_signals", new Dictionary<string, int> { { "certificate_issuer", 2 } }));
            Assert.Contains(report.Conclusions, c => c.StartsWith("Есть ошибка TLS/доверия"));
            Assert.Contains(report.Conclusions, c => c.StartsWith("Есть ошибка системного DNS"));
            Assert.Contains(report.Conclusions, c => c.StartsWith("Время отличается"));
            Assert.Contains(report.Conclusions, c => c.StartsWith("В выбранном журнале Happ есть признаки"));

            // A clean log with no signals is the only input, so the single "not enough data"
            // conclusion must replace everything else.
            report = Fill(Engine.GeoIssue, EngineTests.Check("happ_log", "ok", "known_signals", new Dictionary<string, int>()));
            Assert.Equal(new[] { "Данных для уверенного вывода недостаточно. Передайте отчёт поддержке вместе с точным временем и текстом ошибки." }, report.Conclusions);
        }

        [Fact]
        public void BrowserObservationCountsOnlyWhenYouTubeIsInScope()
        {
            DiagnosticReport report = new DiagnosticReport { Issue = Engine.YouTubeIssue, BrowserObservation = "2" };
            Findings.Fill(report);
            Assert.StartsWith("Наблюдение пользователя в браузере: страница открывается, видео не начинается.", report.Conclusions[0]);
            // Filling the same report again for the geo scenario removes the observation line, so
            // Fill rebuilds Conclusions rather than appending to them.
            report.Issue = Engine.GeoIssue;
            Findings.Fill(report);
            Assert.DoesNotContain(report.Conclusions, c => c.StartsWith("Наблюдение"));
        }
    }
}
