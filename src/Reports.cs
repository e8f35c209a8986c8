using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace NetworkDiagnostics
{
    /// <summary>
    /// Turns a finished report into the texts the user sees and saves: the live status label, the
    /// detail log, the brief summary and the ZIP with summary.txt, report.html and report.json.
    /// </summary>
    internal static class Reports
    {
        private const string Heading = "Диагностика сети · 0.3.0-pilot";
        /// <summary>
        /// Sets the order of the per-status counts in Brief. A status outside this list is still in
        /// the total but never listed on its own.
        /// </summary>
        private static readonly string[] Statuses = { "ok", "warning", "error", "not_checked", "cancelled" };

        internal static string Status(CheckResult check)
        {
            switch (check.Status)
            {
                case "ok": return "норма";
                case "warning": return "внимание";
                case "error": return "ошибка";
                case "not_checked": return "не проверено";
                case "cancelled": return "отменено";
                // An unknown status is shown as its raw value rather than hidden.
                default: return check.Status;
            }
        }

        internal static string CheckDetails(DiagnosticReport report)
        {
            StringBuilder text = new StringBuilder();
            foreach (CheckResult check in report.Checks)
            {
                text.AppendLine("[" + Status(check) + "] " + check.Title).AppendLine(check.Summary);
                if (!string.IsNullOrEmpty(check.Context)) text.AppendLine(check.Context);
                foreach (string line in DataLines(check)) text.AppendLine("  " + line);
                text.AppendLine();
            }
            return text.ToString();
        }

        internal static string Brief(DiagnosticReport report)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(Heading).AppendLine("Сценарий: " + report.Issue);
            text.AppendLine("Начало (UTC): " + report.StartedUtc).AppendLine("Окончание (UTC): " + report.FinishedUtc);
            List<string> counts = new List<string>();
            foreach (string status in Statuses)
            {
                int count = report.Checks.FindAll(check => check.Status == status).Count;
                // Status reads only the Status field, so a throwaway CheckResult reuses the label
                // mapping. Two ok and one error give "Проверок: 3 (норма: 2, ошибка: 1)".
                if (count > 0) counts.Add(Status(new CheckResult { Status = status }) + ": " + count);
            }
            text.AppendLine("Проверок: " + report.Checks.Count + (counts.Count > 0 ? " (" + string.Join(", ", counts) + ")" : "")).AppendLine();
            text.AppendLine("ВЫВОДЫ");
            foreach (string conclusion in report.Conclusions) text.AppendLine("• " + conclusion);
            text.AppendLine().AppendLine("ОГРАНИЧЕНИЯ");
            foreach (string limitation in report.Limitations) text.AppendLine("• " + limitation);
            return text.ToString();
        }

        /// <summary>
        /// Never replaces an existing file: CreateNew throws IOException, which the caller reports.
        /// </summary>
        internal static void WriteZip(DiagnosticReport report, string path)
        {
            // The archive is disposed before the file stream, which is what writes the ZIP's
            // central directory while the file is still open.
            using (FileStream file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            using (ZipArchive zip = new ZipArchive(file, ZipArchiveMode.Create))
            {
                Entry(zip, "summary.txt", Brief(report));
                Entry(zip, "report.html", Html(report));
                Entry(zip, "report.json", Product.Json().Serialize(report));
            }
        }

        private static void Entry(ZipArchive zip, string name, string text)
        {
            // No byte-order mark is written. Disposing the writer closes the entry, which Create
            // mode needs before the next CreateEntry.
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) writer.Write(text);
        }

        private static string Html(DiagnosticReport report)
        {
            StringBuilder html = new StringBuilder();
            html.AppendLine("<!DOCTYPE html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(Heading) + "</title>");
            html.AppendLine("<style>body{font-family:'Segoe UI',sans-serif;margin:24px}pre{white-space:pre-wrap}table{border-collapse:collapse}th,td{border:1px solid #c8d0dc;padding:6px;text-align:left;vertical-align:top}</style></head><body>");
            // The brief is encoded whole inside pre, so its bullets and line breaks survive as
            // text.
            html.AppendLine("<pre>" + WebUtility.HtmlEncode(Brief(report)) + "</pre>");
            html.AppendLine("<table><tr><th>Статус</th><th>Проверка</th><th>Результат</th><th>Данные</th></tr>");
            foreach (CheckResult check in report.Checks)
            {
                // Summary and context are encoded separately, so only the inserted br stays
                // markup.
                string result = WebUtility.HtmlEncode(check.Summary) + (string.IsNullOrEmpty(check.Context) ? "" : "<br>" + WebUtility.HtmlEncode(check.Context));
                // Each data line is encoded before the join. Encoding after it would escape the br
                // tags too.
                html.AppendLine("<tr><td>" + WebUtility.HtmlEncode(Status(check)) + "</td><td>" + WebUtility.HtmlEncode(check.Title) + "</td><td>" + result + "</td><td>" + string.Join("<br>", DataLines(check).ConvertAll(WebUtility.HtmlEncode)) + "</td></tr>");
            }
            html.AppendLine("</table></body></html>");
            return html.ToString();
        }

        /// <summary>
        /// One "key: value" line per data entry; lists and dictionaries are written as JSON.
        /// </summary>
        private static List<string> DataLines(CheckResult check)
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, object> pair in check.Data)
            {
                object value = pair.Value;
                // Strings are IEnumerable too, so they are tested first to stay plain text.
                // Numbers use the invariant culture, so 1.5 never prints as 1,5.
                lines.Add(pair.Key + ": " + (value is string || !(value is IEnumerable) ? Convert.ToString(value, CultureInfo.InvariantCulture) : Product.Json().Serialize(value)));
            }
            return lines;
        }
    }
}
