using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace NetworkDiagnostics
{
    /// <summary>
    /// Probes of the files the user chose: the end of the Happ log, the profile JSON and the DAT
    /// files. Paths, file names and the files' own text never go into a result.
    /// </summary>
    internal static class FileProbes
    {
        /// <summary>
        /// A few plain phrases per known signal, looked for case-insensitively in each line.
        /// </summary>
        private static readonly Dictionary<string, string[]> Signals = new Dictionary<string, string[]>
        {
            { "certificate_issuer", new[] { "x509:", "unknown authority", "issuer certificate" } },
            { "tls_handshake", new[] { "tls handshake", "handshake failure", "handshake failed" } },
            { "geo_files_missing", new[] { "geoip.dat: no such file", "geosite.dat: no such file", "geoip.dat not found", "geosite.dat not found", "failed to load geoip", "failed to load geosite" } }
        };

        internal static bool IsSelectedFile(string path, bool profile)
        {
            return profile ? Safety.IsLocalFile(path, 1024 * 1024, ".json") : Safety.IsLocalFile(path, 64L * 1024 * 1024, ".dat");
        }

        /// <summary>
        /// Reads at most the last 1 MiB, sharing the file so the client can keep writing, and keeps
        /// only the counts of known signals (those found) and the allowed geo URLs.
        /// </summary>
        internal static CheckResult Log(string path)
        {
            CheckResult check = CheckResult.Make("happ_log", "Выбранный журнал Happ", "ok", "");
            string text;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Position = Math.Max(0, stream.Length - 1024 * 1024);
                byte[] tail = new byte[stream.Length - stream.Position];
                int read = 0, count;
                while (read < tail.Length && (count = stream.Read(tail, read, tail.Length - read)) > 0) read += count;
                text = Encoding.UTF8.GetString(tail, 0, read);
                check.Data["read_bytes"] = read;
            }
            Dictionary<string, int> found = new Dictionary<string, int>();
            foreach (string line in text.Split('\n'))
            {
                string lower = line.ToLowerInvariant();
                foreach (KeyValuePair<string, string[]> signal in Signals)
                    if (Array.Exists(signal.Value, phrase => lower.Contains(phrase))) found[signal.Key] = (found.ContainsKey(signal.Key) ? found[signal.Key] : 0) + 1;
            }
            List<string> urls = new List<string>();
            foreach (Match match in Regex.Matches(text, "https://[^\\s\"'<>]+")) AddGeoUrl(urls, match.Value.TrimEnd('.', ',', ';', ')', ']'));
            check.Data["known_signals"] = found;
            check.Data["allowed_geo_urls"] = urls;
            check.Status = found.Count > 0 ? "warning" : "ok";
            check.Summary = (found.Count > 0 ? "В конце журнала есть известные признаки ошибок: " + string.Join(", ", found.Keys) + "." : "Известных признаков ошибок геофайлов/TLS в конце журнала нет.")
                + " Разрешённых URL геофайлов: " + urls.Count + ". Текст журнала не сохранён.";
            return check;
        }

        internal static CheckResult Profile(string path)
        {
            CheckResult check = CheckResult.Make("happ_profile", "Выбранный профиль Happ", "ok", "");
            Describe(check, path);
            List<string> urls = new List<string>();
            try { Collect(Product.Json().DeserializeObject(File.ReadAllText(path)), urls); }
            catch (ArgumentException) { check.Status = "warning"; }
            check.Data["allowed_geo_urls"] = urls;
            check.Summary = check.Status == "ok"
                ? "Выбранный профиль прочитан как JSON: разрешённых URL геофайлов " + urls.Count + "; размер, дата и SHA-256 сохранены. Активность профиля в Happ не установлена."
                : "Выбранный профиль не является корректным JSON: URL геофайлов не извлечены; размер, дата и SHA-256 сохранены.";
            return check;
        }

        /// <summary>
        /// kind is "geoip" or "geosite"; the structure is checked by GeoFormat, as for the full
        /// download, under the same keys.
        /// </summary>
        internal static CheckResult LocalGeo(string path, string kind)
        {
            CheckResult check = CheckResult.Make("local_geo", "Выбранный " + kind + ".dat", "ok", "");
            Describe(check, path);
            GeoFormat.Result format;
            using (FileStream stream = File.OpenRead(path)) format = GeoFormat.Validate(stream, kind);
            check.Data["protobuf_structure"] = format.Valid ? "confirmed_known_schema" : "not_confirmed";
            check.Data["entry_count"] = format.Entries;
            check.Data["record_count"] = format.Records;
            check.Status = format.Valid ? "ok" : "warning";
            check.Summary = "Выбранный " + kind + ".dat: " + check.Data["size_bytes"] + " байт, известная protobuf-структура " + (format.Valid ? "подтверждена" : "не подтверждена") + "; SHA-256 сохранён. Использование файла приложением не установлено.";
            return check;
        }

        private static void Describe(CheckResult check, string path)
        {
            FileInfo file = new FileInfo(path);
            check.Data["size_bytes"] = file.Length;
            check.Data["modified_utc"] = file.LastWriteTimeUtc.ToString("o");
            using (FileStream stream = file.OpenRead())
            using (SHA256 sha = SHA256.Create()) { check.Data["sha256_groups"] = BitConverter.ToString(sha.ComputeHash(stream)).ToLowerInvariant(); }
            check.Data["acl_current_user_write"] = WriteAccess(path);
        }

        /// <summary>
        /// May the current Windows identity write the file, by the file's rules for the user and
        /// the user's groups: allowed, denied, or not_checked where the platform cannot read them.
        /// No account name leaves this method.
        /// </summary>
        private static string WriteAccess(string path)
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                bool allowed = false, denied = false;
                foreach (FileSystemAccessRule rule in File.GetAccessControl(path).GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    if ((rule.FileSystemRights & FileSystemRights.WriteData) == 0 || !(rule.IdentityReference.Equals(identity.User) || identity.Groups.Contains(rule.IdentityReference))) continue;
                    if (rule.AccessControlType == AccessControlType.Deny) denied = true; else allowed = true;
                }
                return allowed && !denied ? "allowed" : "denied";
            }
            catch (Exception) { return "not_checked"; }
        }

        /// <summary>
        /// Every string anywhere in the parsed JSON that passes Safety.IsGeoUrl, once each.
        /// </summary>
        private static void Collect(object value, List<string> urls)
        {
            if (value is string) AddGeoUrl(urls, (string)value);
            else if (value is IDictionary) foreach (object item in ((IDictionary)value).Values) Collect(item, urls);
            else if (value is IEnumerable) foreach (object item in (IEnumerable)value) Collect(item, urls);
        }

        private static void AddGeoUrl(List<string> urls, string url)
        {
            if (Safety.IsGeoUrl(url) && !urls.Contains(url)) urls.Add(url);
        }
    }
}
