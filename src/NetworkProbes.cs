using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace NetworkDiagnostics
{
    /// <summary>
    /// The network probes and the rules they share with the other HTTPS code. Each probe waits at
    /// most timeoutMs in all and ends as "cancelled" once the token is cancelled; failures are
    /// named by WebExceptionStatus, as Findings reads them.
    /// </summary>
    internal static class NetworkProbes
    {
        internal static CheckResult Dns(string host, CancellationToken token, int timeoutMs)
        {
            CheckResult check = CheckResult.Make("dns", "DNS · " + host, "error", "");
            try
            {
                IPAddress[] addresses = Resolve(host, token, timeoutMs);
                check.Data["ipv4"] = Addresses(addresses, AddressFamily.InterNetwork);
                check.Data["ipv6"] = Addresses(addresses, AddressFamily.InterNetworkV6);
                check.Status = "ok";
                check.Summary = "Системный DNS вернул адресов: " + addresses.Length + ".";
            }
            catch (WebException exception) { Fail(check, exception.Status, "Имя не разрешено системным DNS"); }
            catch (OperationCanceledException) { Cancel(check); }
            return check;
        }

        /// <summary>
        /// Connects to port 443 of at most one address per family (IPv4, then IPv6); ok when one
        /// of them connects.
        /// </summary>
        internal static CheckResult Tcp(string host, CancellationToken token, int timeoutMs)
        {
            CheckResult check = CheckResult.Make("tcp", "TCP · " + host, "error", "");
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                IPAddress[] addresses = Resolve(host, token, timeoutMs);
                WebExceptionStatus failure = WebExceptionStatus.ConnectFailure;
                int tried = 0, connected = 0;
                foreach (AddressFamily family in new[] { AddressFamily.InterNetwork, AddressFamily.InterNetworkV6 })
                {
                    IPAddress address = Array.Find(addresses, item => item.AddressFamily == family);
                    if (address == null) continue;
                    tried++;
                    string key = family == AddressFamily.InterNetwork ? "ipv4" : "ipv6";
                    using (TcpClient client = new TcpClient(family))
                    {
                        try
                        {
                            if (client.ConnectAsync(address, 443).Wait(Math.Max(0, timeoutMs - (int)watch.ElapsedMilliseconds), token)) { connected++; check.Data[key] = address + ": подключено"; continue; }
                            failure = WebExceptionStatus.Timeout;
                        }
                        catch (AggregateException) { failure = WebExceptionStatus.ConnectFailure; }
                        check.Data[key] = address + ": " + failure;
                    }
                }
                if (connected > 0) { check.Status = "ok"; check.Summary = "Порт 443 доступен: подключено адресов " + connected + " из " + tried + "."; }
                else Fail(check, failure, "TCP-подключение к порту 443 не установлено");
            }
            catch (WebException exception) { Fail(check, exception.Status, "Имя не разрешено системным DNS"); }
            catch (OperationCanceledException) { Cancel(check); }
            return check;
        }

        /// <summary>
        /// One GET of at most 4096 bytes, through the system proxy or with no proxy at all; a
        /// testProxy replaces both, as in YouTubeMedia.Send. ok needs a 2xx answer, and for a geo
        /// file a non-empty body; any other HTTP answer is a warning, no answer an error.
        /// </summary>
        internal static CheckResult Https(string url, bool systemProxy, CancellationToken token, int timeoutMs, IWebProxy testProxy = null)
        {
            if (!Safety.IsHttpTarget(url)) throw new ArgumentException("target");
            CheckResult check = CheckResult.Make("https", "HTTPS · " + TargetLabel(url), "error", "");
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = testProxy ?? (systemProxy ? WebRequest.GetSystemWebProxy() : null);
            request.CookieContainer = null; request.AllowAutoRedirect = false; request.KeepAlive = false;
            request.Timeout = timeoutMs; request.ReadWriteTimeout = timeoutMs; request.UserAgent = "NetworkDiagnostics/0.3.0-pilot";
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            // The callback records the TLS policy errors and leaves the decision to
            // AcceptCertificate, as GeoDownload does.
            request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
            { check.Data["tls_policy_errors"] = errors.ToString(); return AcceptCertificate(errors); };
            HttpWebResponse response = null;
            // Abort ends a request that outlives the time given or the user's cancel.
            using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (limit.Token.Register(request.Abort))
            {
                limit.CancelAfter(timeoutMs);
                try
                {
                    try { response = (HttpWebResponse)request.GetResponse(); }
                    catch (WebException exception) { response = exception.Response as HttpWebResponse; if (response == null) throw; }
                    int status = (int)response.StatusCode;
                    check.Data["http_status"] = status;
                    DateTime date;
                    if (DateTime.TryParse(response.Headers["Date"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out date)) check.Data["http_date_delta_seconds"] = Math.Round((date - DateTime.UtcNow).TotalSeconds);
                    byte[] buffer = new byte[4096]; int read = 0, count;
                    using (Stream stream = response.GetResponseStream()) while (read < buffer.Length && (count = stream.Read(buffer, read, buffer.Length - read)) > 0) read += count;
                    check.Data["sample_bytes"] = read;
                    bool passed = status >= 200 && status < 300 && (read > 0 || !Safety.IsGeoUrl(url));
                    check.Status = passed ? "ok" : "warning";
                    check.Summary = (passed ? "Получен ответ HTTP " : "Неожиданный ответ HTTP ") + status + ", прочитано " + read + " байт.";
                }
                catch (WebException exception)
                {
                    if (token.IsCancellationRequested) Cancel(check);
                    else Fail(check, limit.IsCancellationRequested ? WebExceptionStatus.Timeout : exception.Status, "Ответ HTTP не получен");
                }
                catch (IOException) { check.Status = "error"; check.Summary = "Чтение ответа прервано; ответ не подтверждён."; }
                finally { if (response != null) response.Close(); request.Abort(); }
            }
            return check;
        }

        /// <summary>
        /// Waits for the system resolver at most timeoutMs; a name that does not resolve throws
        /// WebException NameResolutionFailure, a lookup that takes too long Timeout.
        /// </summary>
        private static IPAddress[] Resolve(string host, CancellationToken token, int timeoutMs)
        {
            token.ThrowIfCancellationRequested();
            Task<IPAddress[]> lookup = System.Net.Dns.GetHostAddressesAsync(host);
            try { if (!lookup.Wait(timeoutMs, token)) throw new WebException("dns", WebExceptionStatus.Timeout); }
            catch (AggregateException) { throw new WebException("dns", WebExceptionStatus.NameResolutionFailure); }
            return lookup.Result;
        }

        private static List<string> Addresses(IPAddress[] addresses, AddressFamily family)
        {
            List<string> found = new List<string>();
            foreach (IPAddress address in addresses) if (address.AddressFamily == family) found.Add(address.ToString());
            return found;
        }

        private static void Fail(CheckResult check, WebExceptionStatus status, string text)
        {
            check.Status = "error"; check.Data["network_error"] = status.ToString(); check.Summary = text + ": " + status + ".";
        }

        private static void Cancel(CheckResult check) { check.Status = "cancelled"; check.Summary = "Проверка прервана по запросу пользователя."; }

        /// <summary>
        /// Certificate checks are never bypassed: only a chain without any policy error is accepted.
        /// </summary>
        internal static bool AcceptCertificate(SslPolicyErrors errors) { return errors == SslPolicyErrors.None; }

        /// <summary>
        /// Host and path without scheme and query, for titles and conclusions; input that is no
        /// absolute URL gives a plain placeholder.
        /// </summary>
        internal static string TargetLabel(string url)
        {
            Uri uri;
            if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Host.Length == 0) return "адрес не распознан";
            string label = uri.Host + uri.AbsolutePath;
            return label.Length > 100 ? label.Substring(0, 99) + "…" : label;
        }
    }
}
