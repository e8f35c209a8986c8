/*
 * Maps a planned job to its probe by Id, passes only the job fields that probe uses, and stamps
 * how long the call took onto the returned result.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace NetworkDiagnostics
{
    /// <summary>
    /// Runs one planned job with the real probe for its Id. timeoutMs caps each network wait of the
    /// probe; an unknown Id throws, which Engine reports as not checked.
    /// </summary>
    internal static class Worker
    {
        internal static CheckResult Run(ProbeJob job, CancellationToken token, int timeoutMs)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            CheckResult result;
            switch (job.Id)
            {
                // The geo download and YouTube probes receive neither the token nor timeoutMs.
                case "geo_download": result = GeoDownload.Run(job.Target); break;
                case "youtube_media": result = YouTubeMedia.Run(job.SystemProxy); break;
                case "dns": result = NetworkProbes.Dns(job.Target, token, timeoutMs); break;
                case "tcp": result = NetworkProbes.Tcp(job.Target, token, timeoutMs); break;
                case "https": result = NetworkProbes.Https(job.Target, job.SystemProxy, token, timeoutMs); break;
                case "happ_log": result = FileProbes.Log(job.LogPath); break;
                case "happ_profile": result = FileProbes.Profile(job.FilePath); break;
                case "local_geo": result = FileProbes.LocalGeo(job.FilePath, job.Target); break;
                case "system": result = SystemProbes.Windows(); break;
                case "adapters": result = SystemProbes.Adapters(); break;
                case "proxy": result = SystemProbes.Proxy(); break;
                case "routes": result = SystemProbes.Routes(); break;
                case "services": result = SystemProbes.Services(); break;
                case "apps": result = SystemProbes.Apps(); break;
                case "security": result = SystemProbes.Security(); break;
                case "certificates": result = SystemProbes.Certificates(); break;
                case "events": result = SystemProbes.Events(); break;
                case "hosts": result = SystemProbes.Hosts(); break;
                // The exception leaves before any timing, so an unknown Id produces no result.
                default: throw new ArgumentException("job");
            }
            // Set after the switch so every branch gets it. The time covers the whole probe call,
            // including all of its network waits.
            result.DurationMs = stopwatch.ElapsedMilliseconds;
            return result;
        }
    }
}
