/*
 * Runs a two-step probe of YouTube video delivery and records the outcome in a CheckResult. Run
 * first POSTs a fixed player request and parses the JSON with SelectMedia, which yields one
 * allowed media address and a state code. It then requests the first bytes of that address and
 * checks them with HasMp4Payload. Both requests go through Send, or through an injected transport,
 * and the stage variable records which step was running for the summary. IsMediaUrl is used by
 * both SelectMedia and Send, so a URL is checked when it is chosen and again before it is fetched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace NetworkDiagnostics {
    internal static class YouTubeMedia {
        internal const string VideoId = "jNQXAC9IVRw";
        internal const string PlayerUrl = "https://www.youtube.com/youtubei/v1/player";
        /// <summary>
        /// Cap on the player response. Run treats a body that reaches this size as cut off.
        /// </summary>
        internal const int PlayerLimit = 512 * 1024;
        /// <summary>
        /// Cap on the media sample. It sets both the Range header and the read loop in Send.
        /// </summary>
        internal const int MediaLimit = 64 * 1024;
        internal const string Agent = "com.google.android.youtube/21.26.364 (Linux; U; Android 11) gzip";

        internal static bool IsMediaUrl(string value) {
            if (value == null || value.Length > 16384 || value.IndexOf('\\') >= 0) return false;
            Uri uri; if (!Uri.TryCreate(value, UriKind.Absolute, out uri)) return false;
            return uri.Scheme == "https" && uri.Port == 443 && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0
                && uri.AbsolutePath == "/videoplayback"
                && Regex.IsMatch(uri.Host, "^rr?[0-9]{1,3}---sn-[a-z0-9-]{3,80}\\.googlevideo\\.com$", RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Each exit sets state before returning, so callers always get a reason code. A URL is
        /// returned only together with "public_mp4_selected".
        /// </summary>
        internal static string SelectMedia(string json, out string state) {
            state = "invalid_player_response";
            if (json == null || json.Length > PlayerLimit) return null;
            try {
                // A root that is not a JSON object becomes null. Object and Text tolerate null, so
                // the check below then fails with test_video_not_confirmed rather than throwing.
                Dictionary<string, object> root = Product.Json().DeserializeObject(json) as Dictionary<string, object>;
                Dictionary<string, object> details = Object(root, "videoDetails");
                if (Text(details, "videoId") != VideoId) { state = "test_video_not_confirmed"; return null; }
                string playability = Text(Object(root, "playabilityStatus"), "status");
                if (playability != "OK") { state = playability == "LOGIN_REQUIRED" ? "anonymous_session_restricted" : "player_not_ready"; return null; }
                Dictionary<string, object> stream = Object(root, "streamingData");
                IEnumerable formats = stream == null || !stream.ContainsKey("formats") ? null : stream["formats"] as IEnumerable;
                int inspected = 0;
                if (formats != null) foreach (object value in formats) {
                    // Only the first 64 format entries are inspected.
                    if (++inspected > 64) break;
                    Dictionary<string, object> f = value as Dictionary<string, object>;
                    string url = Text(f, "url");
                    string mime = Text(f, "mimeType");
                    // Text returns "" for missing keys, so StartsWith cannot throw on a missing
                    // mimeType. The first entry that matches wins.
                    if (Text(f, "itag") == "18" && mime.StartsWith("video/mp4", StringComparison.Ordinal) && IsMediaUrl(url)) {
                        state = "public_mp4_selected"; return url;
                    }
                }
                state = "no_supported_anonymous_format";
            } catch { state = "invalid_player_response"; }
            return null;
        }

        static Dictionary<string, object> Object(Dictionary<string, object> obj, string key) {
            // Returns null when the key is absent or its value is not a JSON object.
            object value; return obj == null || !obj.TryGetValue(key, out value) ? null : value as Dictionary<string, object>;
        }
        static string Text(Dictionary<string, object> obj, string key) {
            // Convert.ToString lets a numeric itag such as 18 compare equal to the string "18".
            object value; return obj == null || !obj.TryGetValue(key, out value) ? "" : Convert.ToString(value);
        }

        /// <summary>
        /// Walks up to 64 top-level MP4 boxes. Each starts with a big-endian 32-bit size and a
        /// 4-character type. The result is true only if a well-formed ftyp comes before an mdat
        /// that has enough bytes.
        /// </summary>
        internal static bool HasMp4Payload(byte[] data) {
            if (data == null || data.Length > MediaLimit) return false;
            bool ftyp = false; long offset = 0;
            for (int box = 0; box < 64 && offset + 8 <= data.Length; box++) {
                uint small = ((uint)data[offset] << 24) | ((uint)data[offset+1] << 16) | ((uint)data[offset+2] << 8) | data[offset+3];
                string name = Encoding.ASCII.GetString(data, (int)offset + 4, 4);
                long size = small; long header = 8;
                // A size of 1 means the real size is a 64-bit value after the type, which makes
                // the header 16 bytes.
                if (small == 1) {
                    if (offset + 16 > data.Length) return false;
                    ulong large = 0;
                    for (int i = 0; i < 8; i++) large = (large << 8) | data[offset + 8 + i];
                    if (large > long.MaxValue) return false;
                    size = (long)large; header = 16;
                }
                // A size of 0 means the box runs to the end of the data.
                if (small == 0) size = data.Length - offset;
                if (size < header) return false;
                // ftyp counts only if it is at least 16 bytes long and lies wholly inside the
                // sample.
                if (name == "ftyp" && size >= 16 && offset + size <= data.Length) ftyp = true;
                // mdat may be cut off by the sample cap, so the available bytes are counted. For
                // an mdat at offset 40 that declares 1,000,000 bytes in a 65,536-byte sample:
                // min(999,992, 65,488) = 65,488 ≥ 1024, which gives true. An mdat seen before any
                // ftyp gives false.
                if (name == "mdat") return ftyp && Math.Min(size - header, data.Length - offset - header) >= 1024;
                // A box before mdat that runs past the end of the data ends the walk with false.
                if (size > data.Length - offset) return false;
                offset += size;
            }
            return false;
        }

        /// <summary>
        /// A transport can replace the real HTTP calls. It gets the URL, body, byte limit and
        /// stage.
        /// </summary>
        internal static CheckResult Run(bool systemProxy, Func<string,string,int,string,MediaResponse> transport = null) {
            CheckResult result = CheckResult.Make("youtube_media", "Фрагмент видео YouTube", "not_checked", "Доставка видеоданных не проверена.");
            result.Data["channel"] = systemProxy ? "system_proxy" : "socket_no_http_proxy";
            result.Data["test_video"] = VideoId;
            result.Data["playback"] = "not_checked";
            result.Data["cookies_used"] = false;
            result.Data["tun_caveat"] = "Настройки сети не переключались. Если TUN активен, он может перехватывать оба режима; наличие активного TUN этой проверкой не установлено.";
            string stage = "player";
            Stopwatch stopwatch = Stopwatch.StartNew();
            try {
                // The default transport captures systemProxy and result, so TLS details go into
                // this result.
                Func<string,string,int,string,MediaResponse> execute = transport ?? delegate(string url, string body, int max, string phase) {
                    return Send(url, body, max, systemProxy, phase, result);
                };
                string playerBody = Product.Json().Serialize(new {
                    context = new { client = new { clientName = "ANDROID", clientVersion = "21.26.364", androidSdkVersion = 30, hl = "en", gl = "US", userAgent = Agent, osName = "Android", osVersion = "11" } },
                    videoId = VideoId, contentCheckOk = true, racyCheckOk = true
                });
                MediaResponse player = execute(PlayerUrl, playerBody, PlayerLimit, stage);
                result.Data["player_http_status"] = player.Status; result.Data["player_bytes"] = player.Body.Length;
                // Send stops reading at the limit, so a body of exactly PlayerLimit bytes may be
                // truncated and is rejected.
                if (player.Status != 200 || player.Body.Length >= PlayerLimit) {
                    result.Summary = "API тестового ролика не дал ограниченный ожидаемый ответ. Видеоданные не проверены; это не диагноз сети.";
                    return result;
                }
                string state;
                string media = SelectMedia(Encoding.UTF8.GetString(player.Body), out state);
                result.Data["player_state"] = state;
                if (media == null) {
                    result.Summary = "Не удалось получить поддерживаемый анонимный адрес тестового видео (" + state + "). " +
                        "Доставка не проверена; возможны ограничения сервиса или изменение API.";
                    return result;
                }
                // stage is switched before the media request, so any exception after this point
                // reports "media".
                stage = "media"; result.Data["media_host"] = new Uri(media).Host;
                MediaResponse sample = execute(media, null, MediaLimit, stage);
                result.Data["http_status"] = sample.Status; result.Data["sample_bytes"] = sample.Body.Length;
                // 206 is accepted because Send asks for a byte range.
                bool confirmed = (sample.Status == 200 || sample.Status == 206) && HasMp4Payload(sample.Body);
                result.Data["mp4_payload_confirmed"] = confirmed;
                result.Status = confirmed ? "ok" : "warning";
                result.Summary = confirmed
                    ? "Получен фрагмент MP4 тестового видео: " + sample.Body.Length + " байт, подтверждены ftyp и непустой mdat. Воспроизведение/декодирование браузером не проверены."
                    : "Фрагмент видеоданных не подтверждён: HTTP " + sample.Status + ", прочитано " + sample.Body.Length +
                      " байт. Это может быть ограничение сервиса/сессии, маршрута или формата; страница и видео проверяются отдельно.";
            } catch (WebException exception) {
                // Transport failures set the status to error. Any other exception leaves the probe
                // not_checked and records only the type name.
                result.Status = "error"; result.Data["network_error"] = exception.Status.ToString();
                result.Summary = "Проба видео прервана на этапе " + stage + ": " + exception.Status + ". Видеоданные не подтверждены; причина требует сопоставления с другими пробами.";
            } catch (Exception exception) {
                result.Status = "not_checked"; result.Data["error_type"] = exception.GetType().Name;
                result.Summary = "Проба видео не завершена на этапе " + stage + "; подробные строки/адреса ошибки не сохраняются.";
            } finally { result.Data["last_stage"] = stage; result.DurationMs = stopwatch.ElapsedMilliseconds; }
            return result;
        }

        /// <summary>
        /// The guard allows exactly two request shapes: the player POST with a body and
        /// PlayerLimit, or a validated media GET with no body and MediaLimit. Anything else throws
        /// ArgumentException.
        /// </summary>
        internal static MediaResponse Send(string url, string body, int maximum, bool systemProxy, string stage, CheckResult result, IWebProxy testProxy = null) {
            if (!((stage == "player" && url == PlayerUrl && body != null && maximum == PlayerLimit) ||
                  (stage == "media" && IsMediaUrl(url) && body == null && maximum == MediaLimit))) throw new ArgumentException("target");
            // This setting is process-wide in ServicePointManager.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // testProxy takes precedence. A null proxy sends the request directly, without a
            // proxy.
            request.Proxy = testProxy ?? (systemProxy ? WebRequest.GetSystemWebProxy() : null);
            request.CookieContainer = null; request.AllowAutoRedirect = false; request.KeepAlive = false;
            request.Timeout = 8000; request.ReadWriteTimeout = 3000; request.UserAgent = Agent;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            // TLS policy errors are written under a stage-specific key and under a shared key that
            // the later stage overwrites. The accept decision is delegated.
            request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) {
                result.Data[stage + "_tls_policy_errors"] = errors.ToString();
                result.Data["tls_policy_errors"] = errors.ToString();
                return NetworkProbes.AcceptCertificate(errors);
            };
            HttpWebResponse response = null;
            try {
                if (body != null) {
                    request.Method = "POST"; request.ContentType = "application/json";
                    byte[] bytes = Encoding.UTF8.GetBytes(body); request.ContentLength = bytes.Length;
                    using (Stream input = request.GetRequestStream()) input.Write(bytes, 0, bytes.Length);
                } else { request.Method = "GET"; request.AddRange(0, MediaLimit - 1); }
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException exception) { response = exception.Response as HttpWebResponse; if (response == null) throw; }
                using (Stream responseStream = response.GetResponseStream()) using (MemoryStream data = new MemoryStream()) {
                    byte[] buffer = new byte[8192];
                    // Reads in chunks of up to 8192 bytes and never beyond maximum. For example,
                    // with 60,000 bytes already read, the next read asks for at most 4,096 for
                    // media or 8,192 for the player.
                    while (data.Length < maximum) {
                        int read = responseStream.Read(buffer, 0, (int)Math.Min(buffer.Length, maximum - data.Length));
                        if (read == 0) break;
                        data.Write(buffer, 0, read);
                    }
                    return new MediaResponse { Status = (int)response.StatusCode, Body = data.ToArray() };
                }
            } finally { if (response != null) response.Close(); request.Abort(); }
        }
    }
}
