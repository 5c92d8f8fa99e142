/*
 * Drives the DataQualityInspector plug-in in process through PluginManager.Instance. Each request
 * goes in as one JSON string, and each reply comes back as a list whose first entry is a status
 * and whose second is the payload or message. Project writes a small var, dat and job triple into
 * a fresh temporary directory, and PathRequest points a request at those files. Inspect serializes
 * the request, asserts an OK status and deserializes the report. The tests cover health and error
 * replies, each inspection action, a SAV value profile used in place of the dat, and the HTML and
 * workbook exports, which take the JSON of an earlier scan.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Aurora.Plugins.DataQualityInspector;
using Aurora.Runtime.PluginManager;
using ClosedXML.Excel;
using Xunit;

namespace Aurora.Tests
{
    public class DataQualityInspectorTests
    {
        /// <summary>
        /// Q1 and Q2 are single-answer questions, and each defines only codes 1 and 2. With the dat
        /// of Project, row 599 gives Q1 the code 5 and Q2 the code 99, which is why the quick scan
        /// expects exactly those two UndefinedAnswerCode findings.
        /// </summary>
        private const string Var = "*Q1 1L1 *SNG [SPSS:q1]: Gender\n1: Male\n2: Female\n*Q2 2L2 *SNG [SPSS:q2]: Age\n1: young\n2: old\n";
        /// <summary>
        /// Writes request dictionaries as JSON objects keyed by their entries, and maps reply JSON
        /// back onto DataQualityInspectionReport by property name.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// The assertions in this class read the first element as "OK" or "ERROR" and the second as
        /// the payload or the error message.
        /// </summary>
        private static List<string> Call(string action, params string[] pars)
        {
            return PluginManager.Instance.PerformPluginAction("DataQualityInspector", action, pars);
        }

        private static DataQualityInspectionReport Inspect(string action, object request)
        {
            // A non-OK status fails the test here, before deserialization is tried on what would
            // be an error message.
            var reply = Call(action, Json.Serialize(request));
            Assert.Equal("OK", reply[0]);
            return Json.Deserialize<DataQualityInspectionReport>(reply[1]);
        }

        /// <summary>
        /// Each call gets its own directory, so tests never share files. The dat has three rows,
        /// and the job names Q3, which the var does not define; that gives the UnknownJobVariable
        /// finding.
        /// </summary>
        private static string Project()
        {
            string directory = Processes.NewTempDirectory();
            File.WriteAllText(Path.Combine(directory, "p.var"), Var);
            File.WriteAllText(Path.Combine(directory, "p.dat"), "101\n202\n599\n");
            File.WriteAllText(Path.Combine(directory, "p.job"), "TABS Q1 Q3\n");
            return directory;
        }

        /// <summary>
        /// A null ignoreRules becomes an empty array and a null mode becomes 0, so callers can
        /// leave out either; mode is the integer value of DataQualityInspectionMode.
        /// </summary>
        private static object PathRequest(string directory, object ignoreRules = null, int? mode = null)
        {
            return new Dictionary<string, object>
            {
                ["VarPath"] = Path.Combine(directory, "p.var"),
                ["DatPath"] = Path.Combine(directory, "p.dat"),
                ["JobPath"] = Path.Combine(directory, "p.job"),
                ["IgnoreRules"] = ignoreRules ?? new object[0],
                ["Mode"] = mode ?? 0
            };
        }

        [Fact]
        public void HealthAnswersAndBadRequestsAreErrors()
        {
            // health takes no parameters, while an unknown action and an exportReportHtml without
            // its report JSON both come back as ERROR with a message rather than as an exception.
            Assert.Equal(new[] { "OK", "{\"ready\":true}" }, Call("health"));
            Assert.Equal(new[] { "ERROR", "Unknown Data Quality Inspector action: bogus" }, Call("bogus"));
            Assert.Equal(new[] { "ERROR", "Report JSON is required." }, Call("exportReportHtml"));
        }

        [Fact]
        public void QuickScanReadsFilesByPathAndAlwaysRunsAsQuickScan()
        {
            // FullAudit is requested explicitly to show that quickScan reports its own mode
            // regardless.
            var report = Inspect("quickScan", PathRequest(Project(), mode: (int)DataQualityInspectionMode.FullAudit));

            Assert.Equal(DataQualityInspectionMode.QuickScan, report.Mode);
            // 3 rows come from p.dat and 2 variables from p.var.
            Assert.Equal(3, report.ScannedRows);
            Assert.Equal(2, report.ScannedVariables);
            // Each finding is flattened to type:variable:examples so that the whole list, order
            // included, is compared in one assertion; the job finding carries the job line as its
            // example.
            var issues = report.Issues.Select(i => i.IssueType + ":" + i.VariableName + ":" + string.Join(",", i.ExampleValues)).ToList();
            Assert.Equal(new[] { "UndefinedAnswerCode:Q1:5", "UndefinedAnswerCode:Q2:99", "UnknownJobVariable:Q3:TABS Q1 Q3" }, issues);
        }

        [Fact]
        public void FullAuditAddsAuditFindingsAndHonoursIgnoreRules()
        {
            // The rule matches on IssueType and VariableName; the one Q3 job finding it suppresses
            // is counted in IgnoredCount instead of being listed.
            var rules = new[] { new Dictionary<string, object> { ["IssueType"] = "UnknownJobVariable", ["VariableName"] = "Q3" } };
            var report = Inspect("fullAudit", PathRequest(Project(), rules));

            Assert.Equal(DataQualityInspectionMode.FullAudit, report.Mode);
            Assert.Equal(1, report.IgnoredCount);
            Assert.DoesNotContain(report.Issues, i => i.IssueType == "UnknownJobVariable");
            // SuspiciousSingleMultipleAnswers is absent from the exact quickScan list above, so
            // this finding marks a check that only the full audit makes.
            Assert.Contains(report.Issues, i => i.IssueType == "SuspiciousSingleMultipleAnswers" && i.VariableName == "Q2");
        }

        [Fact]
        public void BeforeRunCheckReadsCurrentTextAndAnExplicitModeWins()
        {
            // No paths are given here, so the three texts are inspected as they are; the var line
            // also lacks the bracketed part that Var has.
            var request = new Dictionary<string, object>
            {
                ["CurrentVarText"] = "*Q1 1L1 *SNG: Gender\n1: Male\n",
                ["CurrentDatText"] = "1\n3\n",
                ["CurrentJobText"] = "TABS Q1\n"
            };
            var report = Inspect("beforeRunCheck", request);
            Assert.Equal(DataQualityInspectionMode.BeforeRunCheck, report.Mode);
            Assert.Equal(2, report.ScannedRows);
            // Q1 defines only code 1, so the row holding 3 is the single finding and the row
            // holding 1 passes.
            Assert.Equal("UndefinedAnswerCode:3", string.Join("|", report.Issues.Select(i => i.IssueType + ":" + i.ExampleValues[0])));

            // Mode is absent from the first request, so beforeRunCheck reports its own mode; once
            // Mode is set, the explicit value is reported instead.
            request["Mode"] = (int)DataQualityInspectionMode.FullAudit;
            Assert.Equal(DataQualityInspectionMode.FullAudit, Inspect("beforeRunCheck", request).Mode);
        }

        [Fact]
        public void SavProfileStandsInForTheDat()
        {
            string directory = Project();
            // There is no DatPath here: DataSourceKind selects the SAV profile, which supplies the
            // row count and the per-variable counts of observed values in place of dat rows.
            var request = new Dictionary<string, object>
            {
                ["VarPath"] = Path.Combine(directory, "p.var"),
                ["JobPath"] = Path.Combine(directory, "p.job"),
                ["DataSourceKind"] = (int)DataQualityDataSourceKind.SavViaSpssConnector,
                ["SavValueProfile"] = new Dictionary<string, object>
                {
                    ["SavPath"] = "/data/p.sav",
                    ["RowCount"] = 4,
                    ["Variables"] = new[]
                    {
                        new Dictionary<string, object> { ["Name"] = "q1", ["ObservedValues"] = new Dictionary<string, int> { ["1"] = 2, ["7"] = 2 } },
                        new Dictionary<string, object> { ["Name"] = "q2", ["ObservedValues"] = new Dictionary<string, int> { ["1"] = 4 } }
                    }
                }
            };
            // q1 observed 7 twice, outside its codes 1 and 2, and q2 took only the value 1 in all
            // 4 rows. The findings are still reported under Q1 and Q2, although the profile names
            // them q1 and q2.
            var report = Inspect("fullAudit", request);

            Assert.Equal("/data/p.sav", report.SavPath);
            // ScannedRows is 4 from the profile's RowCount, not 3 from the p.dat that still sits
            // in the directory.
            Assert.Equal(4, report.ScannedRows);
            Assert.Contains(report.Issues, i => i.IssueType == "UndefinedAnswerCode" && i.VariableName == "Q1" && i.Message.StartsWith("SAV") && i.ExampleValues[0] == "7");
            Assert.Contains(report.Issues, i => i.IssueType == "ConstantVariable" && i.VariableName == "Q2");
            // The dat is not given, yet no MissingDat finding appears, because the profile stands
            // for the data.
            Assert.DoesNotContain(report.Issues, i => i.IssueType == "MissingDat");
        }

        [Fact]
        public void ReportsExportAsHtmlAndAsAWorkbook()
        {
            string directory = Project();
            // The raw JSON payload of the quickScan is passed unchanged to both exports.
            string reportJson = Call("quickScan", Json.Serialize(PathRequest(directory)))[1];

            // Each export takes the report JSON and a target path and replies with the path it
            // wrote, which is then read back.
            var html = Call("exportReportHtml", reportJson, Path.Combine(directory, "r.html"));
            Assert.Equal("OK", html[0]);
            string page = File.ReadAllText(html[1]);
            Assert.Contains("UnknownJobVariable", page);

            var xlsx = Call("exportReportXlsx", reportJson, Path.Combine(directory, "r.xlsx"));
            Assert.Equal("OK", xlsx[0]);
            // The workbook holds a sheet named Data Quality with the title in its first cell;
            // findings are searched among all used cells, so this test fixes no column layout.
            using (var workbook = new XLWorkbook(xlsx[1]))
            {
                var sheet = workbook.Worksheet("Data Quality");
                Assert.Equal("Data Quality Inspector", sheet.Cell(1, 1).GetString());
                var cells = sheet.CellsUsed().Select(c => c.GetString()).ToList();
                Assert.Contains("UnknownJobVariable", cells);
                Assert.Contains("Q3", cells);
            }
        }
    }
}
