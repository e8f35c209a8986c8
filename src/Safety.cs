using System;
using System.IO;

namespace NetworkDiagnostics
{
    /// <summary>
    /// The rules that decide which local files may be read and which addresses may be contacted.
    /// Every check answers false instead of throwing, so a caller can refuse quietly.
    /// </summary>
    internal static class Safety
    {
        internal static bool IsLocalLog(string path) { return IsLocalFile(path, 512L * 1024 * 1024, ".log", ".txt"); }

        /// <summary>
        /// A rooted path on a fixed local drive, to an existing file that is no link, with one of
        /// the extensions (any case) and at most limit bytes. \\server and other network paths fail.
        /// </summary>
        internal static bool IsLocalFile(string path, long limit, params string[] extensions)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal) || !Path.IsPathRooted(path)) return false;
                if (Array.FindIndex(extensions, e => string.Equals(e, Path.GetExtension(path), StringComparison.OrdinalIgnoreCase)) < 0) return false;
                FileInfo file = new FileInfo(path);
                if (!file.Exists || file.Length > limit || (file.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                return new DriveInfo(Path.GetPathRoot(file.FullName)).DriveType == DriveType.Fixed;
            }
            catch (Exception) { return false; }
        }

        internal static bool IsGeoUrl(string url)
        {
            Uri uri;
            if (!IsPlainHttps(url, out uri) || uri.Host != "cdn.jsdelivr.net" || uri.Query.Length != 0) return false;
            return uri.AbsolutePath.EndsWith("/geoip.dat", StringComparison.Ordinal) || uri.AbsolutePath.EndsWith("/geosite.dat", StringComparison.Ordinal);
        }

        internal static bool IsHttpTarget(string url)
        {
            Uri uri;
            if (!IsPlainHttps(url, out uri)) return false;
            return IsGeoUrl(url) || uri.Host == "www.google.com" || uri.Host == "www.youtube.com" || uri.Host == "i.ytimg.com";
        }

        /// <summary>
        /// https on the default port, of a sane length, with no backslash, user info or fragment.
        /// </summary>
        private static bool IsPlainHttps(string url, out Uri uri)
        {
            uri = null;
            if (url == null || url.Length > 2048 || url.IndexOf('\\') >= 0 || !Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            return uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0;
        }
    }
}
