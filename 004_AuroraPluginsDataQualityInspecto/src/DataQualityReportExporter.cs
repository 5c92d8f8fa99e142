/*
 * Turns a finished inspection report into a file, either a styled HTML page or a one-sheet Excel
 * workbook built with ClosedXML. Both public export methods reject a null report and then call
 * ResolveTargetPath. That method either keeps the caller's path or makes a timestamped file under
 * a .aurora_quality folder. Each export method returns the path it wrote. The HTML text comes from
 * BuildHtml, which can also be called on its own and passes every text value through Html for
 * encoding. Both formats list the error, warning and info counts and one row per issue, in the
 * order of the report's Issues.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using ClosedXML.Excel;

namespace Aurora.Plugins.DataQualityInspector
{
    public static class DataQualityReportExporter
    {
        /// <summary>
        /// Returns the path actually written, which differs from targetPath only when targetPath is
        /// null or blank.
        /// </summary>
        public static string ExportHtml(DataQualityInspectionReport report, string targetPath)
        {
            if (report == null)
            {
                throw new ArgumentNullException("report");
            }

            string path = ResolveTargetPath(report, targetPath, ".html");
            // WriteAllText replaces any file already at the path, and the whole page is built in
            // memory before writing.
            File.WriteAllText(path, BuildHtml(report), Encoding.UTF8);
            return path;
        }

        public static string ExportXlsx(DataQualityInspectionReport report, string targetPath)
        {
            if (report == null)
            {
                throw new ArgumentNullException("report");
            }

            string path = ResolveTargetPath(report, targetPath, ".xlsx");
            using (XLWorkbook workbook = new XLWorkbook())
            {
                IXLWorksheet sheet = workbook.Worksheets.Add("Data Quality");
                sheet.Cell(1, 1).Value = "Data Quality Inspector";
                sheet.Cell(1, 1).Style.Font.Bold = true;
                sheet.Cell(2, 1).Value = "Project";
                sheet.Cell(2, 2).Value = report.ProjectName;
                sheet.Cell(3, 1).Value = "Generated";
                sheet.Cell(3, 2).Value = report.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                sheet.Cell(4, 1).Value = "Errors";
                sheet.Cell(4, 2).Value = report.ErrorCount;
                sheet.Cell(5, 1).Value = "Warnings";
                sheet.Cell(5, 2).Value = report.WarningCount;
                sheet.Cell(6, 1).Value = "Info";
                sheet.Cell(6, 2).Value = report.InfoCount;

                // Row 7 stays blank between the summary block in rows 1 to 6 and this header row,
                // so issues start at row 9.
                int row = 8;
                string[] headers = new[] { "Severity", "Variable", "Issue", "Occurrences", "Message", "Examples", "Suggestion", "Source", "Line" };
                for (int i = 0; i < headers.Length; i++)
                {
                    sheet.Cell(row, i + 1).Value = headers[i];
                    sheet.Cell(row, i + 1).Style.Font.Bold = true;
                    sheet.Cell(row, i + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#EAF2FF");
                }

                row++;
                foreach (DataQualityIssue issue in report.Issues)
                {
                    sheet.Cell(row, 1).Value = issue.Severity.ToString();
                    sheet.Cell(row, 2).Value = issue.VariableName;
                    sheet.Cell(row, 3).Value = issue.IssueType;
                    sheet.Cell(row, 4).Value = issue.Occurrences;
                    sheet.Cell(row, 5).Value = issue.Message;
                    // Example values share one cell, joined with a comma and space: three values
                    // A, B and C become "A, B, C".
                    sheet.Cell(row, 6).Value = string.Join(", ", issue.ExampleValues.ToArray());
                    sheet.Cell(row, 7).Value = issue.Suggestion;
                    sheet.Cell(row, 8).Value = issue.SourceFile;
                    // A SourceLine of zero or less means no line is known, so the cell is left
                    // empty rather than showing 0.
                    sheet.Cell(row, 9).Value = issue.SourceLine > 0 ? issue.SourceLine.ToString(CultureInfo.InvariantCulture) : string.Empty;
                    row++;
                }

                sheet.Columns().AdjustToContents(8, 80);
                workbook.SaveAs(path);
            }

            return path;
        }

        /// <summary>
        /// Builds a complete standalone page with inline CSS, so the file needs no other assets to
        /// display.
        /// </summary>
        public static string BuildHtml(DataQualityInspectionReport report)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>Data Quality Inspector</title>");
            sb.Append("<style>");
            sb.Append("body{font-family:'Segoe UI',Arial,sans-serif;background:#eef4fb;color:#142033;margin:0;padding:24px}");
            sb.Append(".shell{background:#fff;border:1px solid #cbd8ea;box-shadow:0 1px 3px rgba(15,35,65,.08);padding:22px}");
            sb.Append("h1{font-size:24px;margin:0 0 4px}.muted{color:#5d6b82}.summary{display:flex;gap:12px;margin:18px 0}");
            sb.Append(".box{border-left:4px solid #1266f1;background:#f6f9fe;padding:12px 16px;min-width:140px}.box strong{display:block;font-size:22px}");
            sb.Append(".error{border-left-color:#d93025}.warning{border-left-color:#f5b400}.info{border-left-color:#1266f1}");
            sb.Append("table{border-collapse:collapse;width:100%;font-size:13px}th,td{border-bottom:1px solid #d8e2f0;text-align:left;padding:9px;vertical-align:top}");
            sb.Append("th{background:#f1f6fd;color:#26364d}.sev{font-weight:700}.sev.Error{color:#b3261e}.sev.Warning{color:#8a5c00}.sev.Info{color:#0b57d0}");
            sb.Append("</style></head><body><div class=\"shell\">");
            sb.Append("<h1>Data Quality Inspector</h1>");
            // The subtitle shows project, inspection mode and generation time, each encoded and
            // separated by middle dots.
            sb.Append("<div class=\"muted\">").Append(Html(report.ProjectName)).Append(" · ").Append(Html(report.Mode.ToString())).Append(" · ").Append(Html(report.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))).Append("</div>");
            sb.Append("<div class=\"summary\">");
            sb.Append("<div class=\"box error\"><strong>").Append(report.ErrorCount).Append("</strong>Errors</div>");
            sb.Append("<div class=\"box warning\"><strong>").Append(report.WarningCount).Append("</strong>Warnings</div>");
            sb.Append("<div class=\"box info\"><strong>").Append(report.InfoCount).Append("</strong>Info</div>");
            // Unlike the workbook, the HTML summary also reports how many rows and variables were
            // scanned.
            sb.Append("<div class=\"box\"><strong>").Append(report.ScannedRows).Append("</strong>Rows</div>");
            sb.Append("<div class=\"box\"><strong>").Append(report.ScannedVariables).Append("</strong>Variables</div>");
            sb.Append("</div>");
            sb.Append("<table><thead><tr><th>Severity</th><th>Variable</th><th>Issue</th><th>Count</th><th>Message</th><th>Examples</th><th>Suggestion</th><th>Source</th></tr></thead><tbody>");
            foreach (DataQualityIssue issue in report.Issues)
            {
                // The severity name doubles as a CSS class, so the .sev.Error, .sev.Warning and
                // .sev.Info rules above colour the cell; renaming an enum member would drop its
                // colour.
                sb.Append("<tr><td class=\"sev ").Append(Html(issue.Severity.ToString())).Append("\">").Append(Html(issue.Severity.ToString())).Append("</td>");
                sb.Append("<td>").Append(Html(issue.VariableName)).Append("</td>");
                sb.Append("<td>").Append(Html(issue.IssueType)).Append("</td>");
                sb.Append("<td>").Append(issue.Occurrences.ToString(CultureInfo.InvariantCulture)).Append("</td>");
                sb.Append("<td>").Append(Html(issue.Message)).Append("</td>");
                sb.Append("<td>").Append(Html(string.Join(", ", issue.ExampleValues.ToArray()))).Append("</td>");
                sb.Append("<td>").Append(Html(issue.Suggestion)).Append("</td>");
                sb.Append("<td>").Append(Html(issue.SourceFile));
                if (issue.SourceLine > 0)
                {
                    sb.Append(":").Append(issue.SourceLine.ToString(CultureInfo.InvariantCulture));
                }
                sb.Append("</td></tr>");
            }
            sb.Append("</tbody></table></div></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// A non-blank targetPath is returned unchanged, without adding the extension or creating
        /// its folder.
        /// </summary>
        private static string ResolveTargetPath(DataQualityInspectionReport report, string targetPath, string extension)
        {
            if (!string.IsNullOrWhiteSpace(targetPath))
            {
                return targetPath;
            }

            // Without a ProjectRoot, reports go under the user's Personal special folder.
            string root = string.IsNullOrWhiteSpace(report.ProjectRoot)
                ? Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                : report.ProjectRoot;
            string dir = Path.Combine(root, ".aurora_quality");
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(dir);
            // The file is named from local time to the second, in the form
            // data-quality-yyyyMMdd_HHmmss plus the extension. Two exports of the same format
            // within one second therefore resolve to the same path.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            return Path.Combine(dir, "data-quality-" + stamp + extension);
        }

        /// <summary>
        /// Treats null as empty, so missing fields render as blank cells.
        /// </summary>
        private static string Html(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }
    }
}
