/*
 * Builds an ordered list of probe jobs for the chosen issue, runs them one after another under a
 * shared time budget, and turns the results into a report with conclusions and stated limits.
 * `Plan` decides which jobs run and in what order. `Run` executes them through a replaceable
 * runner, tags each result with its mode and URL, may retarget the full-download jobs and append
 * extra HTTPS pairs from URLs found by the profile or log checks, and fills any unrun slots with
 * "not checked" entries. `Findings.Fill` then reads every check, compares the two HTTPS modes per
 * URL, and writes conclusions and limitations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace NetworkDiagnostics
{
    /// <summary>
    /// Holds no instance state, so one engine can serve several runs; each run owns its own plan
    /// list and report.
    /// </summary>
    internal sealed class Engine
    {
        /// <summary>
        /// Issues are matched by exact string equality against these three constants. Any other
        /// string, including `GeneralIssue`, behaves as the general case and enables both the geo
        /// and YouTube probe groups.
        /// </summary>
        internal const string GeoIssue = "Геофайлы / ошибка сертификата";
        internal const string YouTubeIssue = "YouTube";
        internal const string GeneralIssue = "Соединение в целом";

        /// <summary>
        /// True for every issue except `YouTubeIssue`, and `IncludesYouTube` is true for every
        /// issue except `GeoIssue`. So only the general or an unrecognised issue turns on both
        /// groups.
        /// </summary>
        internal static bool IncludesGeo(string issue) { return issue != YouTubeIssue; }
        internal static bool IncludesYouTube(string issue) { return issue != GeoIssue; }

        /// <summary>
        /// Gives a one-line description of what the chosen issue covers; anything that is neither
        /// the geo nor the YouTube issue gets the combined text.
        /// </summary>
        internal static string Scope(string issue)
        {
            if (issue == GeoIssue) return "Геофайлы jsDelivr: фрагмент, полная загрузка/формат; контроль Google.";
            if (issue == YouTubeIssue) return "YouTube: страница/API, JPEG, фрагмент MP4. Браузер — отдельный шаг.";
            return "Геофайлы и YouTube: страница/API, JPEG, MP4; браузер — отдельно.";
        }

        /// <summary>
        /// Job order is fixed: selected files, then the log, then ten system probes, DNS, TCP,
        /// HTTPS pairs, full downloads, and video. For example, `GeneralIssue` with no files or log
        /// gives 10 + 4 DNS + 2 TCP + 16 HTTPS + 2 download + 2 video = 36 jobs. `GeoIssue` gives
        /// 21 jobs and `YouTubeIssue` gives 28.
        /// </summary>
        internal static List<ProbeJob> Plan(string issue, string logPath, SelectedFiles files = null)
        {
            List<ProbeJob> jobs = new List<ProbeJob>();
            // Local files are planned only when files were passed and the issue includes geo, so a
            // YouTube-only run never reads them even if they were selected. Both DAT jobs share
            // the id "local_geo" and are told apart by `Target`.
            if (files != null && IncludesGeo(issue))
            {
                if (!string.IsNullOrEmpty(files.ProfilePath)) jobs.Add(new ProbeJob { Id = "happ_profile", FilePath = files.ProfilePath });
                if (!string.IsNullOrEmpty(files.GeoIpPath)) jobs.Add(new ProbeJob { Id = "local_geo", FilePath = files.GeoIpPath, Target = "geoip" });
                if (!string.IsNullOrEmpty(files.GeoSitePath)) jobs.Add(new ProbeJob { Id = "local_geo", FilePath = files.GeoSitePath, Target = "geosite" });
            }
            // The log job is planned for every issue. Only the follow-up use of its URLs in `Run`
            // is limited to geo issues.
            if (!string.IsNullOrEmpty(logPath)) jobs.Add(new ProbeJob { Id = "happ_log", LogPath = logPath });
            foreach (string id in new[] { "system", "adapters", "proxy", "routes", "services", "apps", "security", "certificates", "events", "hosts" })
                jobs.Add(new ProbeJob { Id = id });

            // The Google control target is in every plan, so every run has at least one DNS lookup
            // and one HTTPS pair to compare against.
            List<string> dns = new List<string> { "www.google.com" };
            List<string> tcp = new List<string>();
            List<string> https = new List<string> { "https://www.google.com/generate_204" };
            if (IncludesGeo(issue))
            {
                dns.Add("cdn.jsdelivr.net");
                tcp.Add("cdn.jsdelivr.net");
                https.Add("https://cdn.jsdelivr.net/gh/geo-maintainer/roscomvpn-geoip@202610071011/release/geoip.dat");
                https.Add("https://cdn.jsdelivr.net/gh/geo-maintainer/roscomvpn-geosite@202610060735/release/geosite.dat");
            }
            if (IncludesYouTube(issue))
            {
                dns.Add("www.youtube.com");
                dns.Add("i.ytimg.com");
                tcp.Add("www.youtube.com");
                https.Add("https://www.youtube.com/generate_204");
                https.Add("https://i.ytimg.com/");
                https.Add("https://www.youtube.com/watch?v=jNQXAC9IVRw");
                https.Add("https://www.youtube.com/oembed?url=https%3A%2F%2Fwww.youtube.com%2Fwatch%3Fv%3DjNQXAC9IVRw&format=json");
                https.Add("https://i.ytimg.com/vi/jNQXAC9IVRw/default.jpg");
            }
            // Each list becomes one job per entry in list order. HTTPS URLs become two jobs each,
            // through `AddHttpsPair`.
            foreach (string target in dns) jobs.Add(new ProbeJob { Id = "dns", Target = target });
            foreach (string target in tcp) jobs.Add(new ProbeJob { Id = "tcp", Target = target });
            foreach (string target in https) AddHttpsPair(jobs, target);
            if (IncludesGeo(issue))
            {
                // These targets start as the fixed control URLs. `Run` may overwrite them with
                // URLs read by the profile check, which works because the profile job is planned
                // first and finishes before these jobs start.
                jobs.Add(new ProbeJob { Id = "geo_download", Target = "https://cdn.jsdelivr.net/gh/geo-maintainer/roscomvpn-geoip@202610071011/release/geoip.dat", SystemProxy = true });
                jobs.Add(new ProbeJob { Id = "geo_download", Target = "https://cdn.jsdelivr.net/gh/geo-maintainer/roscomvpn-geosite@202610060735/release/geosite.dat", SystemProxy = true });
            }
            if (IncludesYouTube(issue))
            {
                // One video job is planned per mode; `Identify` records the mode later as the
                // result's "channel".
                jobs.Add(new ProbeJob { Id = "youtube_media", SystemProxy = false });
                jobs.Add(new ProbeJob { Id = "youtube_media", SystemProxy = true });
            }
            return jobs;
        }

        /// <summary>
        /// Adds the same URL twice, first without an HTTP proxy and then through the system proxy,
        /// so `Findings.Fill` can pair the two results by URL and channel.
        /// </summary>
        private static void AddHttpsPair(List<ProbeJob> jobs, string url)
        {
            jobs.Add(new ProbeJob { Id = "https", Target = url, SystemProxy = false });
            jobs.Add(new ProbeJob { Id = "https", Target = url, SystemProxy = true });
        }

        /// <summary>
        /// Runs after the runner, so the title and the URL, channel and marker keys set here
        /// replace any values the runner put under the same keys. Full-download results are always
        /// labelled "system_proxy", matching the `SystemProxy = true` those jobs are planned with.
        /// </summary>
        private static void Identify(CheckResult result, ProbeJob job)
        {
            result.Title = Title(job);
            if (job.Id == "https")
            {
                result.Data["url"] = job.Target;
                result.Data["channel"] = job.SystemProxy ? "system_proxy" : "socket_no_http_proxy";
                result.Data["tun_caveat"] = "Настройки сети не переключались. Если TUN активен, он может перехватывать оба режима; наличие активного TUN этой проверкой не установлено.";
            }
            if (job.Id == "youtube_media")
            {
                result.Data["channel"] = job.SystemProxy ? "system_proxy" : "socket_no_http_proxy";
                result.Data["test_video"] = YouTubeMedia.VideoId;
                result.Data["playback"] = "not_checked";
            }
            if (job.Id == "geo_download")
            {
                result.Data["url"] = job.Target;
                result.Data["channel"] = "system_proxy";
            }
        }

        /// <summary>
        /// Moves the synchronous `Run` onto the thread pool with the default runner and a 180000 ms
        /// budget, which is the three-minute limit that `Findings` reports.
        /// </summary>
        public async Task<DiagnosticReport> RunAsync(string issue, string logPath, IProgress<ProgressUpdate> progress, CancellationToken token, SelectedFiles files = null)
        {
            return await Task.Run(() => Run(issue, logPath, progress, token, null, 180000, files));
        }

        /// <summary>
        /// `runner` receives the job, the token and a timeout in milliseconds, and can be replaced
        /// to run the loop without real probes. `budgetMs` is the total wall-clock budget for the
        /// whole plan.
        /// </summary>
        internal DiagnosticReport Run(
            string issue, string logPath, IProgress<ProgressUpdate> progress, CancellationToken token,
            Func<ProbeJob, CancellationToken, int, CheckResult> runner = null, int budgetMs = 180000, SelectedFiles files = null)
        {
            // With no runner supplied, each job goes to `Worker.Run`.
            if (runner == null) runner = Worker.Run;
            DiagnosticReport report = new DiagnosticReport
            {
                StartedUtc = DateTime.UtcNow.ToString("o"),
                Issue = issue,
                Consent = "Пользователь подтвердил локальный сбор версии системы, сетевых адресов, DNS, настроек прокси и безопасных признаков выбранного журнала. Автоотправка отсутствует." + (files != null && files.HasFiles && IncludesGeo(issue) ? " Отдельно разрешено чтение выбранного профиля и/или DAT: разрешённые URL, размер, дата, хеш, структура DAT и безымянный результат ACL; исходные файлы не включаются." : "")
            };
            // Every HTTPS URL already in the plan is recorded, so URLs found later in the profile
            // or log are not probed twice.
            List<ProbeJob> plan = Plan(issue, logPath, files);
            HashSet<string> plannedUrls = new HashSet<string>();
            foreach (ProbeJob job in plan) if (job.Id == "https") plannedUrls.Add(job.Target);
            int extraUrlCount = 0;
            // One stopwatch covers all jobs, so time spent by early jobs reduces what later jobs
            // may use.
            Stopwatch budget = Stopwatch.StartNew();
            // `plan.Count` is read again on every pass because the loop can append HTTPS pairs to
            // `plan`; those pairs run in the same loop after everything planned up front.
            for (int i = 0; i < plan.Count; i++)
            {
                if (token.IsCancellationRequested) { report.Cancelled = true; break; }
                // Example: with a 180000 ms budget and 179000 ms elapsed, 1000 ms remain and the
                // job still starts. At 180000 ms or more the loop stops and flags the deadline.
                int remainingMs = budgetMs - (int)budget.ElapsedMilliseconds;
                if (remainingMs <= 0) { report.DeadlineReached = true; break; }
                ProbeJob job = plan[i];
                // Two progress reports are sent per job: one before it runs, with `Completed = i`,
                // and one after, with `Completed = i + 1` and the result. `Total` can grow between
                // reports as pairs are appended.
                if (progress != null) progress.Report(new ProgressUpdate { Completed = i, Total = plan.Count, Text = Title(job) });
                CheckResult result;
                try
                {
                    // Each job gets at most 14 s and never more than the remaining budget. With
                    // 5000 ms left, the timeout is 5000.
                    result = runner(job, token, Math.Min(14000, remainingMs));
                    if (result == null || result.Data == null) throw new InvalidOperationException();
                }
                catch (Exception exception)
                {
                    // Any exception, including one raised by cancellation inside the runner,
                    // becomes a "not_checked" entry naming only the exception type. The loop then
                    // goes on to the next job.
                    result = CheckResult.Make(job.Id, Title(job), "not_checked",
                        "Проверка не завершена: " + exception.GetType().Name + ". Остальные результаты сохранены.");
                }
                // Exactly one result is added per executed job, in plan order. The filling loop
                // after the main loop depends on this so that report index matches plan index.
                Identify(result, job);
                report.Checks.Add(result);
                // URL harvesting is done only for the profile and log jobs, only for issues that
                // include geo, and only when the result holds an enumerable under
                // "allowed_geo_urls". Items that are not strings are skipped.
                if ((job.Id == "happ_log" || job.Id == "happ_profile") && IncludesGeo(issue) && result.Data.TryGetValue("allowed_geo_urls", out object urlObject) && urlObject is IEnumerable)
                {
                    foreach (object item in (IEnumerable)urlObject)
                    {
                        string url = item as string;
                        // Only profile URLs retarget the full downloads. A URL ending in
                        // "/geoip.dat" replaces the target of the geoip download job; other
                        // accepted URLs replace the geosite one. A later matching URL overwrites
                        // an earlier one.
                        if (job.Id == "happ_profile" && url != null && Safety.IsGeoUrl(url))
                        {
                            foreach (ProbeJob geoJob in plan)
                                if (geoJob.Id == "geo_download" && geoJob.Target.EndsWith(url.EndsWith("/geoip.dat", StringComparison.Ordinal) ? "/geoip.dat" : "/geosite.dat", StringComparison.Ordinal)) geoJob.Target = url;
                        }
                        // URLs from the profile and the log share one cap. Once four new URLs have
                        // been added, the remaining ones are ignored, and each added URL costs two
                        // HTTPS jobs.
                        if (url != null && Safety.IsGeoUrl(url) && !plannedUrls.Contains(url) && extraUrlCount < 4)
                        {
                            plannedUrls.Add(url);
                            extraUrlCount++;
                            AddHttpsPair(plan, url);
                        }
                    }
                }
                if (progress != null) progress.Report(new ProgressUpdate { Completed = i + 1, Total = plan.Count, Text = result.Title, Result = result });
            }
            // Cancellation is checked again here because the token may fire during the last job,
            // after the loop's own check had passed.
            if (token.IsCancellationRequested) report.Cancelled = true;
            // The deadline is flagged only when the budget is used up and some planned jobs have
            // no result. A budget that runs out exactly as the last job finishes is not reported.
            if (budget.ElapsedMilliseconds >= budgetMs && report.Checks.Count < plan.Count) report.DeadlineReached = true;
            // Starts at `report.Checks.Count` because results were added one per job in plan
            // order. Every plan entry without a result gets a "not_checked" entry whose reason
            // names cancellation or the time limit.
            for (int i = report.Checks.Count; i < plan.Count; i++)
            {
                CheckResult skipped = CheckResult.Make(plan[i].Id, Title(plan[i]), "not_checked",
                    report.Cancelled ? "Не запускалась после отмены." : "Не запускалась: общий лимит времени.");
                Identify(skipped, plan[i]);
                report.Checks.Add(skipped);
            }
            report.FinishedUtc = DateTime.UtcNow.ToString("o");
            // Conclusions are built only after the skipped entries exist, so they count as missing
            // checks too.
            Findings.Fill(report);
            return report;
        }

        /// <summary>
        /// Builds the display title from the id plus target and mode. The same job always gets the
        /// same title, which is used in both progress reports and the final entry.
        /// </summary>
        private static string Title(ProbeJob job)
        {
            if (job.Id == "https") return "HTTPS · " + NetworkProbes.TargetLabel(job.Target) + (job.SystemProxy ? " · системный прокси/PAC" : " · без HTTP-прокси");
            if (job.Id == "local_geo") return "Выбранный " + job.Target + ".dat";
            if (job.Id == "geo_download") return "Полный DAT · " + NetworkProbes.TargetLabel(job.Target);
            if (job.Id == "youtube_media") return "Видео YouTube · фрагмент MP4" + (job.SystemProxy ? " · системный прокси/PAC" : " · без HTTP-прокси");
            if (job.Id == "dns" || job.Id == "tcp") return job.Id.ToUpperInvariant() + " · " + job.Target;
            Dictionary<string, string> titles = new Dictionary<string, string>
            {
                {"system", "Windows и время"}, {"adapters", "Сетевые адаптеры"}, {"proxy", "Настройки прокси"},
                {"routes", "Маршруты IPv4"}, {"services", "Службы"}, {"apps", "Версии Happ и браузеров"},
                {"security", "Защитное ПО"}, {"certificates", "Корневые сертификаты"}, {"events", "События TLS"},
                {"hosts", "Записи hosts"}, {"happ_log", "Выбранный журнал Happ"}, {"happ_profile", "Выбранный профиль Happ"}
            };
            // Ids not in the table get a generic title instead of throwing.
            return titles.ContainsKey(job.Id) ? titles[job.Id] : "Проверка";
        }
    }

    /// <summary>
    /// Derives human-readable conclusions and fixed limitation notes from the checks already in a
    /// report. It reads only what `Run` and `Identify` stored.
    /// </summary>
    internal static class Findings
    {
        /// <summary>
        /// A missing key and a null value both give an empty string, so comparisons against it
        /// never need a null check.
        /// </summary>
        private static string Value(CheckResult check, string key)
        {
            object value;
            return check.Data.TryGetValue(key, out value) ? Convert.ToString(value) : "";
        }
        /// <summary>
        /// A TLS problem is either a non-empty policy-error value other than "None", or one of two
        /// network error names. A check can have status "ok" and still count as a TLS failure.
        /// </summary>
        private static bool TlsFailed(CheckResult check)
        {
            string errors = Value(check, "tls_policy_errors");
            string network = Value(check, "network_error");
            return (!string.IsNullOrEmpty(errors) && errors != "None") || network == "TrustFailure" || network == "SecureChannelFailure";
        }
        /// <summary>
        /// A check in "not_checked" or "cancelled" is neither passed nor failed, so it drives
        /// neither the path-difference nor the both-modes-failed conclusion.
        /// </summary>
        private static bool Passed(CheckResult check) { return check.Status == "ok" && !TlsFailed(check); }
        private static bool AttemptFailed(CheckResult check) { return check.Status == "error" || check.Status == "warning" || TlsFailed(check); }

        /// <summary>
        /// Order matters: a TLS failure is reported before status, so an "ok" response with a
        /// certificate error still reads as a TLS error. The empty-body case applies only to geo
        /// URLs whose "sample_bytes" value is "0".
        /// </summary>
        private static string Outcome(CheckResult check)
        {
            if (TlsFailed(check)) return "ошибка TLS/сертификата";
            if (Passed(check)) return "контрольный запрос выполнен";
            if (check.Status == "warning" && Safety.IsGeoUrl(Value(check, "url")) && Value(check, "sample_bytes") == "0") return "TLS/HTTP отвечает, но тело геофайла пустое";
            string error = Value(check, "network_error");
            if (!string.IsNullOrEmpty(error)) return "запрос не выполнен (" + error + ")";
            if (check.Status == "warning") return "получен неожиданный HTTP-ответ";
            if (check.Status == "error") return "запрос не выполнен";
            return "не проверено";
        }

        /// <summary>
        /// Clears conclusions, limitations and each check's assessment and context first, so
        /// calling it again rebuilds the text instead of appending duplicates.
        /// </summary>
        public static void Fill(DiagnosticReport report)
        {
            report.Conclusions.Clear();
            report.Limitations.Clear();
            if (report.Cancelled) report.Conclusions.Add("Проверка отменена. Отчёт частичный; незавершённые этапы отмечены.");
            if (report.DeadlineReached) report.Conclusions.Add("Достигнут общий лимит 3 минуты. Непроверенные пункты не считаются исправными.");
            // The browser observation is an index from 0 to 4 stored as text. Non-numeric or
            // out-of-range values, or any value in a geo-only run, add nothing.
            if (Engine.IncludesYouTube(report.Issue) && !string.IsNullOrEmpty(report.BrowserObservation))
            {
                string[] options = { "не проверял", "страница не открывается", "страница открывается, видео не начинается", "видео начинается, но прерывается/тормозит", "видео воспроизводится" };
                int observed;
                if (int.TryParse(report.BrowserObservation, out observed) && observed >= 0 && observed < options.Length)
                    report.Conclusions.Add("Наблюдение пользователя в браузере: " + options[observed] + ". Это ручное наблюдение, не автоматический диагноз; cookies/история/экран не собирались.");
            }

            // These flags gather evidence across all checks; their conclusions are added only
            // after the loop, in a fixed order.
            bool observedTlsFailure = false, dnsFailure = false, happErrors = false, clockDivergence = false, fullGeoWorksWhileHappErrors = false;
            Dictionary<string, Dictionary<string, CheckResult>> httpsByTarget = new Dictionary<string, Dictionary<string, CheckResult>>();
            int missingCount = 0;
            foreach (CheckResult check in report.Checks)
            {
                check.Assessment = null;
                check.Context = null;
                // Counts entries the loop filled in after cancellation or the deadline, as well as
                // probes that ended in a caught exception.
                if (check.Status == "not_checked" || check.Status == "cancelled") missingCount++;
                if (check.Id == "dns" && check.Status == "error") dnsFailure = true;
                if (check.Id == "apps" && check.Status == "warning") report.Conclusions.Add(check.Summary);
                if (check.Id == "system" && check.Status == "warning") report.Conclusions.Add(check.Summary);
                if (check.Id == "happ_profile" || check.Id == "local_geo") report.Conclusions.Add(check.Summary);
                if (check.Id == "geo_download")
                {
                    report.Conclusions.Add(check.Summary);
                    if (TlsFailed(check)) observedTlsFailure = true;
                    if (check.Status == "ok" && Value(check, "full_download") == "True") fullGeoWorksWhileHappErrors = true;
                }
                if (check.Id == "youtube_media")
                {
                    report.Conclusions.Add((Value(check, "channel") == "system_proxy" ? "Видео с системным прокси: " : "Видео без HTTP-прокси: ") + check.Summary);
                    if (TlsFailed(check)) observedTlsFailure = true;
                }
                // The log's signals are serialised to JSON and searched as text. `happErrors` is
                // assigned rather than combined, so if there were several log checks the last one
                // would decide.
                if (check.Id == "happ_log" && check.Data.TryGetValue("known_signals", out object signals)) { string signalText = Product.Json().Serialize(signals); happErrors = signalText.Contains("certificate_issuer") || signalText.Contains("tls_handshake") || signalText.Contains("geo_files_missing"); }
                if (check.Id == "https")
                {
                    if (TlsFailed(check)) observedTlsFailure = true;
                    // Example: a delta of -700 seconds has an absolute value above 600, that is
                    // ten minutes, and sets the flag; -500 does not.
                    if (check.Data.TryGetValue("http_date_delta_seconds", out object deltaValue) && Math.Abs(Convert.ToDouble(deltaValue)) > 600) clockDivergence = true;
                    if (check.Data.TryGetValue("url", out object urlValue) && check.Data.TryGetValue("channel", out object channelValue))
                    {
                        string url = Convert.ToString(urlValue);
                        if (Safety.IsHttpTarget(url))
                        {
                            // Results are grouped by URL and then by channel. If the same URL and
                            // channel occur twice, the later check replaces the earlier one.
                            if (!httpsByTarget.ContainsKey(url)) httpsByTarget[url] = new Dictionary<string, CheckResult>();
                            httpsByTarget[url][Convert.ToString(channelValue)] = check;
                        }
                    }
                }
            }
            if (dnsFailure) report.Conclusions.Add("Есть ошибка системного DNS. Сравните DNS адаптеров и точечные записи hosts; ничего не меняйте до анализа.");
            if (observedTlsFailure) report.Conclusions.Add("Есть ошибка TLS/доверия сертификату. Проверьте дату, обновления корневых сертификатов и возможную HTTPS-проверку защитным ПО. Не отключайте проверку сертификатов.");
            if (clockDivergence) report.Conclusions.Add("Время отличается от HTTP Date более чем на 10 минут. Заголовок может быть устаревшим в кэше: сверяйте часы отдельно, это не окончательный диагноз.");
            int comparedTargets = 0; bool comparedPathDifference = false;
            foreach (KeyValuePair<string, Dictionary<string, CheckResult>> pair in httpsByTarget)
            {
                CheckResult proxy, direct; pair.Value.TryGetValue("system_proxy", out proxy); pair.Value.TryGetValue("socket_no_http_proxy", out direct);
                // A target counts as reachable when at least one mode passed. This is the
                // numerator of the summary added after the comparison loop.
                bool proxyPassed = proxy != null && Passed(proxy), directPassed = direct != null && Passed(direct); if (proxyPassed || directPassed) comparedTargets++;
                string target = NetworkProbes.TargetLabel(pair.Key);
                // Nothing is said about targets where both modes passed; only incomplete or
                // differing pairs produce a line.
                if (proxy == null || direct == null) report.Conclusions.Add(target + ": результат второго режима отсутствует; сравнение неполное.");
                else if (!proxyPassed || !directPassed)
                {
                    report.Conclusions.Add(target + ": с настройками системного прокси — " + Outcome(proxy) + "; без HTTP-прокси — " + Outcome(direct) + ".");
                    // A path difference needs one mode to pass and the other to actually fail. A
                    // pass paired with a "not_checked" entry only gets the outcome line above.
                    if ((proxyPassed && AttemptFailed(direct)) || (directPassed && AttemptFailed(proxy)))
                    {
                        comparedPathDifference = true;
                        CheckResult failed = proxyPassed ? direct : proxy;
                        string networkProblem = Value(failed, "network_error");
                        // The path-difference mark is placed only on a non-TLS "error" whose
                        // network error is "Timeout" or "ConnectFailure"; the original status and
                        // error stay in the check.
                        if (!TlsFailed(failed) && failed.Status == "error" && (networkProblem == "Timeout" || networkProblem == "ConnectFailure"))
                        {
                            failed.Assessment = "path_difference";
                            failed.Context = "Тот же адрес ответил в другом режиме. Это не доказательство неисправности приложения; исходная ошибка этой пробы сохранена.";
                        }
                    }
                    else if (AttemptFailed(proxy) && AttemptFailed(direct)) report.Conclusions.Add(target + ": ожидаемый ответ не получен в обоих режимах. Нужна проверка доступности этого адреса; причина пока не установлена.");
                }
            }
            // Added once after all targets, however many of them showed a difference between
            // modes.
            if (comparedPathDifference) report.Conclusions.Add("Режимы дали разные результаты. Если приложение использует работающий путь, сбой другой пробы сам по себе не означает поломку приложения. Проверки последовательные: возможны различия маршрута, PAC/обхода прокси или временный сбой. Фактический путь приложения не установлен.");
            if (happErrors) report.Conclusions.Add("В выбранном журнале Happ есть признаки сбоя геофайлов/TLS. Журнал может быть старым. Успех проверки Windows не доказывает исправность хранилища сертификатов или загрузчика Happ.");
            if (happErrors && fullGeoWorksWhileHappErrors) report.Conclusions.Add("Windows полностью получила контрольный DAT, а выбранный журнал Happ содержит ошибки. Перед выводом о расхождении сопоставьте URL, профиль и время: журнал может относиться к другому источнику/запуску. Версии установленных Qt/OpenSSL доступны в данных приложений; используемый backend/CA-стор не установлен.");
            // Example: if three URLs were grouped and two had at least one passing mode, the text
            // reads "2 из 3".
            if (httpsByTarget.Count > 0) report.Conclusions.Add("Контрольный HTTPS-запрос успешен хотя бы в одном режиме для " + comparedTargets + " из " + httpsByTarget.Count + " запланированных адресов. Это не общий диагноз Windows и не подтверждение исправности всех функций приложения.");
            if (missingCount > 0) report.Conclusions.Add("Не завершено или недоступно проверок: " + missingCount + ". Причины указаны рядом с каждым пунктом.");
            // Makes sure the report never ends up without any conclusion.
            if (report.Conclusions.Count == 0) report.Conclusions.Add("Данных для уверенного вывода недостаточно. Передайте отчёт поддержке вместе с точным временем и текстом ошибки.");

            // Limitations depend only on the issue. The general issue gets both the YouTube and
            // the geo notes, while each single-topic issue gets a note on what it skipped.
            if (Engine.IncludesYouTube(report.Issue))
                report.Limitations.Add(
                    "YouTube: страница, API/oEmbed, JPEG и отдельная проба до 64 КиБ MP4 (ftyp и mdat) фиксированного ролика. "
                    + "Успех страницы/API/изображения не подтверждает получение видео. При недоступном анонимном формате — не проверено. "
                    + "Декодирование/воспроизведение браузером, QUIC/UDP, расширения и DoH не проверены.");
            else
                report.Limitations.Add("В сценарии геофайлов сетевые пробы YouTube не запускались.");
            if (Engine.IncludesGeo(report.Issue))
                report.Limitations.Add("Геофайлы: два фиксированных контрольных URL октября 2026 года, плюс суммарно до четырёх разрешённых URL из выбранных профиля и журнала. Активность выбранного профиля и использование выбранных DAT приложением не установлены. Если файлы не выбраны — локальные геофайлы не проверены.");
            else
                report.Limitations.Add("В сценарии YouTube геофайлы не скачивались, в том числе по URL из выбранного журнала. Анализ самого выбранного журнала остаётся доступен.");
            // These notes are added for every issue, after the issue-specific ones.
            report.Limitations.Add("Обычные HTTPS-пробы читают до 4096 байт. Видео: до 512 КиБ ответа player API и до 64 КиБ MP4 на режим. Структура DAT и ACL проверяются только для выбранных файлов. Фактическая запись/обновление и собственный TLS-стек Happ не проверены.");
            report.Limitations.Add("Не собраны полный список обновлений/драйверов, конфигурация ядра Happ, таблица IPv6 и настройки браузера. WinHTTP: только статическая конфигурация, не путь приложения. TCP: не более одного адреса на семейство IPv4/IPv6; HTTPS не закрепляется за семейством. Нет гарантии обнаружить все причины сбоя.");
            report.Limitations.Add("Настройки сети не переключались. Если TUN активен, он может перехватывать оба режима; наличие активного TUN этой проверкой не установлено. Системные настройки прокси могут означать обход прокси для конкретного адреса; два режима не обязательно соответствуют двум разным маршрутам.");
            report.Limitations.Add("Отчёт содержит IP/DNS/шлюзы и версии ПО. Делитесь ZIP только с доверенной поддержкой. Автоматической отправки нет.");
        }
    }
}
