using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace NetworkDiagnostics
{
    /// <summary>
    /// One whole run: what was asked, what the user agreed to, every check in plan order and the
    /// conclusions drawn from them. Public properties, so report.json carries all of it.
    /// </summary>
    internal sealed class DiagnosticReport
    {
        public string StartedUtc { get; set; }
        public string FinishedUtc { get; set; }
        public string Issue { get; set; }
        public string Consent { get; set; }
        public string BrowserObservation { get; set; }
        public string BrowserObservationUtc { get; set; }
        public bool Cancelled { get; set; }
        public bool DeadlineReached { get; set; }
        public List<CheckResult> Checks { get; set; } = new List<CheckResult>();
        public List<string> Conclusions { get; set; } = new List<string>();
        public List<string> Limitations { get; set; } = new List<string>();
    }

    /// <summary>
    /// Status is one of ok, warning, error, not_checked, cancelled. Data values stay plain (string,
    /// number, bool, List&lt;string&gt;, Dictionary&lt;string, int&gt;) so they serialize as they are.
    /// </summary>
    internal sealed class CheckResult
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Status { get; set; }
        public string Summary { get; set; }
        public string Assessment { get; set; }
        public string Context { get; set; }
        public long DurationMs { get; set; }
        public Dictionary<string, object> Data { get; set; }

        internal static CheckResult Make(string id, string title, string status, string summary)
        {
            return new CheckResult { Id = id, Title = title, Status = status, Summary = summary, Data = new Dictionary<string, object>() };
        }
    }

    internal sealed class ProbeJob
    {
        public string Id { get; set; }
        public string Target { get; set; }
        public string FilePath { get; set; }
        public string LogPath { get; set; }
        public bool SystemProxy { get; set; }
    }

    internal sealed class ProgressUpdate
    {
        public int Completed { get; set; }
        public int Total { get; set; }
        public string Text { get; set; }
        public CheckResult Result { get; set; }
    }

    internal sealed class SelectedFiles
    {
        public string ProfilePath { get; set; }
        public string GeoIpPath { get; set; }
        public string GeoSitePath { get; set; }
        public bool HasFiles { get { return !string.IsNullOrEmpty(ProfilePath) || !string.IsNullOrEmpty(GeoIpPath) || !string.IsNullOrEmpty(GeoSitePath); } }
    }

    internal sealed class MediaResponse
    {
        public int Status { get; set; }
        public byte[] Body { get; set; }
    }

    internal static class Product
    {
        internal static JavaScriptSerializer Json() { return new JavaScriptSerializer(); }
    }
}
