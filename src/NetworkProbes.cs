using System;
using System.Net.Security;

namespace NetworkDiagnostics
{
    /// <summary>
    /// The network probes and the rules they share with the other HTTPS code.
    /// </summary>
    internal static class NetworkProbes
    {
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
