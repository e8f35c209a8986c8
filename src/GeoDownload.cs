/*
 * Downloads a geoip or geosite data file through the system proxy into memory, capped at 4 MiB,
 * and records the outcome in a CheckResult. Run fetches the body, decides whether it is complete,
 * and hashes it with SHA-256. It then passes the same MemoryStream to GeoFormat.Validate,
 * rewinding it before each pass. GeoFormat reads the bytes as protobuf wire format, expecting
 * top-level entries that each hold a code string and CIDR or domain records, and counts them. Any
 * parse failure makes Validate report the file as not valid instead of throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NetworkDiagnostics
{
    internal static class GeoDownload
    {
        /// <summary>
        /// 4 MiB (4 × 1024 × 1024). No more than this is ever buffered, and a declared
        /// Content-Length above it skips the download.
        /// </summary>
        internal const int Limit = 4194304;

        internal static CheckResult Run(string url)
        {
            if (!Safety.IsGeoUrl(url)) { throw new ArgumentException("target"); }
            // Any URL not ending in /geoip.dat counts as geosite. The kind sets the summary
            // wording and, in GeoFormat, whether records parse as CIDRs or as domains.
            var kind = url.EndsWith("/geoip.dat", StringComparison.Ordinal) ? "geoip" : "geosite";
            // Only the OK-response path sets ok, so an oversize or unconfirmed body returns with
            // status still not_checked.
            var check = CheckResult.Make("geo_download", "Полная загрузка " + kind, "not_checked", "Полная загрузка не проверена.");
            check.Data["url"] = url;
            check.Data["channel"] = "system_proxy";
            check.Data["full_download"] = false;
            check.Data["happ_loader"] = "not_checked";
            // This is a process-wide static setting, so it affects later requests too, not only
            // this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = WebRequest.GetSystemWebProxy();
            // Redirects are not followed, so a 3xx is reported below as a non-OK status.
            request.AllowAutoRedirect = false;
            request.Timeout = 9000;
            request.ReadWriteTimeout = 3000;
            request.KeepAlive = false;
            request.UserAgent = "NetworkDiagnostics/0.3.0-pilot";
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            // Stores the TLS policy errors seen before NetworkProbes.AcceptCertificate decides
            // whether to accept the certificate.
            request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
            { check.Data["tls_policy_errors"] = errors.ToString(); return NetworkProbes.AcceptCertificate(errors); };
            // Declared outside the try so the finally block can close it on every path, including
            // the early returns.
            HttpWebResponse response = null;
            try
            {
                // A WebException carrying an HTTP response, such as a 404, is unwrapped so its
                // status can be reported. One with no response, such as a timeout, is rethrown to
                // the outer WebException handler.
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException ex) { response = ex.Response as HttpWebResponse; if (response == null) { throw; } }
                check.Data["http_status"] = (int)response.StatusCode;
                if (response.StatusCode != HttpStatusCode.OK) { check.Status = "warning"; check.Summary = "Полный " + kind + " не получен: HTTP " + (int)response.StatusCode + ". Редиректы не выполняются."; return check; }
                // ContentLength is -1 when the header is absent, so only a declared size over the
                // limit stops here.
                if (response.ContentLength > Limit) { check.Summary = "Геофайл больше лимита 4 МиБ; полная загрузка не запускалась."; return check; }
                using (var memory = new MemoryStream())
                using (var stream = response.GetResponseStream())
                {
                    var buffer = new byte[16 * 1024]; var ended = false;
                    // Each read asks only for the bytes left under Limit. For example, with
                    // 4194300 bytes buffered the next read requests just 4 bytes.
                    while (memory.Length < Limit) { var count = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, Limit - memory.Length)); if (count == 0) { ended = true; break; } memory.Write(buffer, 0, count); }
                    // With a Content-Length, the byte count must match it exactly. Without one,
                    // the code must have seen Read return 0, so a headerless body that fills the
                    // limit exactly is not confirmed.
                    var complete = response.ContentLength >= 0 ? response.ContentLength == memory.Length : ended;
                    check.Data["bytes"] = memory.Length;
                    if (!complete) { check.Summary = "Прочитан лимит 4 МиБ, конец геофайла не подтверждён; полная загрузка не проверена."; return check; }
                    check.Data["full_download"] = true;
                    // The stream is rewound before hashing and again before validation, since
                    // ComputeHash reads it to the end.
                    memory.Position = 0;
                    // BitConverter gives dash-separated byte pairs such as "ab-01-ff", lowercased
                    // here.
                    using (var sha = SHA256.Create()) { check.Data["sha256_groups"] = BitConverter.ToString(sha.ComputeHash(memory)).ToLowerInvariant(); }
                    memory.Position = 0;
                    var format = GeoFormat.Validate(memory, kind);
                    check.Data["protobuf_structure"] = format.Valid ? "confirmed_known_schema" : "not_confirmed";
                    check.Data["entry_count"] = format.Entries;
                    check.Data["record_count"] = format.Records;
                    check.Status = format.Valid ? "ok" : "warning";
                    check.Summary = "Windows получила полный контрольный " + kind + ": " + memory.Length + " байт; SHA-256 сохранён, известная protobuf-структура " + (format.Valid ? "подтверждена" : "не подтверждена") + ". Это не проверка загрузчика/TLS Happ; файл в его каталог не записывался.";
                }
            }
            catch (WebException ex) { check.Status = "error"; check.Data["network_error"] = ex.Status.ToString(); check.Summary = "Полная загрузка геофайла прервана: " + ex.Status + "."; }
            catch (IOException) { check.Status = "error"; check.Summary = "Чтение геофайла прервано; полный файл не подтверждён."; }
            finally { if (response != null) { response.Close(); } request.Abort(); }
            return check;
        }
    }

    /// <summary>
    /// Each reader works up to an absolute end position. Every length-prefixed field is checked to
    /// fit inside its parent before the reader descends into it.
    /// </summary>
    internal static class GeoFormat
    {
        internal sealed class Result
        {
            /// <summary>
            /// True only if the whole stream parsed and at least one entry and one record were
            /// found.
            /// </summary>
            internal bool Valid;
            /// <summary>
            /// Entries and Records keep their partial counts when parsing fails. Records
            /// accumulates across all entries.
            /// </summary>
            internal int Entries;
            internal int Records;
        }

        internal static Result Validate(Stream stream, string kind)
        {
            var result = new Result();
            // Every exception from the readers, including end of stream, invalid UTF-8 and cap
            // breaches, is caught below and becomes Valid = false.
            try
            {
                if (kind != "geoip" && kind != "geosite") { return result; }
                // Empty streams and streams over 64 MiB are rejected before parsing.
                if (stream.Length == 0 || stream.Length > 64L * 1024 * 1024) { return result; }
                while (stream.Position < stream.Length)
                {
                    var tag = Varint(stream, stream.Length);
                    // Tag 10 is (1 << 3) | 2, field 1 with a length prefix. Other fields are
                    // skipped according to their wire type.
                    if (tag == 10)
                    {
                        var end = End(stream, stream.Length);
                        Entry(stream, end, kind == "geoip", result);
                        result.Entries++;
                        if (result.Entries > 100000) { throw new InvalidDataException(); }
                    }
                    else { Skip(stream, stream.Length, tag); }
                }
                result.Valid = result.Entries > 0 && result.Records > 0;
            }
            catch { result.Valid = false; }
            return result;
        }

        /// <summary>
        /// Field 1 (tag 10) is a UTF-8 code of 1–4096 bytes. Field 2 (tag 18) is a record, parsed
        /// as a CIDR for geoip or as a domain for geosite.
        /// </summary>
        private static void Entry(Stream stream, long end, bool ip, Result result)
        {
            var code = false;
            while (stream.Position < end)
            {
                ulong tag = Varint(stream, end);
                if (tag == 10)
                {
                    long next = End(stream, end);
                    int length = (int)(next - stream.Position);
                    if (length < 1 || length > 4096) { throw new InvalidDataException(); }
                    ReadUtf8(stream, length);
                    code = true;
                }
                else if (tag == 18)
                {
                    long next = End(stream, end);
                    if (ip) { Cidr(stream, next); } else { Domain(stream, next); }
                    result.Records++;
                    if (result.Records > 2000000) { throw new InvalidDataException(); }
                }
                else { Skip(stream, end, tag); }
            }
            // The entry must contain a code and finish exactly on its boundary.
            if (!code || stream.Position != end) { throw new InvalidDataException(); }
        }

        /// <summary>
        /// Field 1 (tag 10) holds the raw address, which must be 4 or 16 bytes. Field 2 (tag 16,
        /// varint) is the prefix, limited to address × 8: for a 4-byte address, 24 passes and 33
        /// fails.
        /// </summary>
        private static void Cidr(Stream stream, long end)
        {
            int address = 0; ulong prefix = 0;
            while (stream.Position < end)
            {
                ulong tag = Varint(stream, end);
                if (tag == 10)
                {
                    long next = End(stream, end); address = (int)(next - stream.Position);
                    if (address != 4 && address != 16) { throw new InvalidDataException(); }
                    stream.Position = next;
                }
                else if (tag == 16) { prefix = Varint(stream, end); }
                else { Skip(stream, end, tag); }
            }
            // A record with no address field leaves address at 0 and fails here.
            if ((address != 4 && address != 16) || prefix > (ulong)(address * 8L)) { throw new InvalidDataException(); }
        }

        /// <summary>
        /// Field 1 (tag 8) is a varint type from 0 to 3. Field 2 (tag 18) is a UTF-8 value of 1
        /// byte to 1 MiB and must appear at least once.
        /// </summary>
        private static void Domain(Stream stream, long end)
        {
            bool value = false;
            while (stream.Position < end)
            {
                ulong tag = Varint(stream, end);
                if (tag == 8)
                {
                    if (Varint(stream, end) > 3) { throw new InvalidDataException(); }
                }
                else if (tag == 18)
                {
                    long next = End(stream, end); int length = (int)(next - stream.Position);
                    if (length == 0 || length > 1024 * 1024) { throw new InvalidDataException(); }
                    ReadUtf8(stream, length); value = true;
                }
                else { Skip(stream, end, tag); }
            }
            if (!value) { throw new InvalidDataException(); }
        }

        /// <summary>
        /// Reads exactly length bytes and throws if the stream ends early. The throwing
        /// UTF8Encoding is used only to reject invalid byte sequences, and the decoded text is
        /// discarded.
        /// </summary>
        private static void ReadUtf8(Stream stream, int length)
        {
            var bytes = new byte[length]; int offset = 0;
            while (offset < length)
            {
                int count = stream.Read(bytes, offset, length - offset);
                if (count == 0) { throw new EndOfStreamException(); }
                offset += count;
            }
            new UTF8Encoding(false, true).GetCharCount(bytes);
        }

        /// <summary>
        /// Decodes a base-128 varint, least significant group first, without reading past end. For
        /// example, 0x96 0x01 gives 0x16 | (1 &lt;&lt; 7) = 150.
        /// </summary>
        private static ulong Varint(Stream stream, long end)
        {
            ulong value = 0;
            for (int i = 0; i < 10; i++)
            {
                if (stream.Position >= end) { throw new EndOfStreamException(); }
                int b = stream.ReadByte();
                // Nine bytes already supply 63 bits, so a tenth byte may only be 0 or 1.
                if (b < 0 || (i == 9 && b > 1)) { throw new InvalidDataException(); }
                value |= (ulong)(b & 0x7F) << (7 * i);
                if (b < 0x80) { return value; }
            }
            throw new InvalidDataException();
        }
        /// <summary>
        /// Returns the absolute end position of a length-prefixed field. Rejecting lengths beyond
        /// the parent's remaining bytes also keeps the cast to long in range.
        /// </summary>
        private static long End(Stream stream, long parent)
        {
            ulong length = Varint(stream, parent);
            if (length > (ulong)(parent - stream.Position)) { throw new InvalidDataException(); }
            return stream.Position + (long)length;
        }

        private static void Skip(Stream stream, long end, ulong tag)
        {
            // Tags below 8 carry field number 0, and numbers above 2^29 − 1 are outside protobuf's
            // range, so both are rejected.
            if (tag < 8 || (tag >> 3) > 0x1FFFFFFF) { throw new InvalidDataException(); }
            // Wire types 0, 1, 2 and 5 are skipped within end. Group types 3 and 4 and the
            // undefined types 6 and 7 fail.
            switch ((int)(tag & 7)) { case 0: Varint(stream, end); return; case 1: if (end - stream.Position < 8) { throw new InvalidDataException(); } stream.Position += 8; return; case 2: stream.Position = End(stream, end); return; case 5: if (end - stream.Position < 4) { throw new InvalidDataException(); } stream.Position += 4; return; default: throw new InvalidDataException(); }
        }
    }

}
