/*
 * Builds a report of data-quality issues for one project by checking VAR variable definitions
 * (question text, answer codes, fixed-width positions, [SPSS:...] mappings) against observed data
 * and against a JOB script. ParseVar runs first and yields a VarModel. Its VarField entries are
 * then changed by the data scan, either ScanDat over fixed-width DAT text or ScanSavProfile over a
 * supplied SAV value profile, which fills ObservedCodes and DataValueChecksAvailable. ScanJob
 * reports unknown JOB identifiers, AddFullAuditIssues reads what the data scan left behind, and
 * ApplyIgnoreRules filters the finished list last. Per-call state lives only in the request, the
 * report and the VarModel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Aurora.Plugins.DataQualityInspector
{
    /// <summary>
    /// Holds no per-call data in fields; only the static read-only patterns and token set below, so
    /// each Inspect call builds its own model from scratch.
    /// </summary>
    public sealed class DataQualityInspectionService
    {
        /// <summary>
        /// Matches a VAR declaration: an asterisk, then a name starting with a letter or underscore
        /// that may contain digits, underscores and dots, and everything after it as rest. "*Q1.a
        /// *SNG 12L1: Age" gives name "Q1.a". BuildJobContext reuses it inside DEFVAR blocks.
        /// </summary>
        private static readonly Regex VarDeclarationRegex = new Regex(@"^\*(?<name>[A-Za-z_][A-Za-z0-9_.]*)\b(?<rest>.*)$", RegexOptions.Compiled);
        /// <summary>
        /// Finds a position spec such as "12L2" or "12L2.1" anywhere in the layout part: start
        /// column, the letter L, a width and optionally a decimal count, which ParseVar adds to the
        /// width.
        /// </summary>
        private static readonly Regex FieldLayoutRegex = new Regex(@"(?<start>\d+)L(?<length>\d+)(?:\.(?<decimals>\d+))?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Captures the comma-separated text inside the first [SPSS:...] only; "[SPSS:q1a, q1b]"
        /// yields "q1a, q1b", which AddSpssMappings splits and trims.
        /// </summary>
        private static readonly Regex SpssMappingRegex = new Regex(@"\[SPSS:(?<names>[^\]]+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Identifier shape for JOB tokens; a leading '!' or leading digits are not part of a
        /// match, so "!Calc" yields "Calc" and "12L2" yields "L2".
        /// </summary>
        private static readonly Regex JobTokenRegex = new Regex(@"[A-Za-z_][A-Za-z0-9_.]*", RegexOptions.Compiled);
        /// <summary>
        /// Case-insensitive command and keyword words that ScanJob never reports as unknown
        /// variables, whether or not VAR declares them.
        /// </summary>
        private static readonly HashSet<string> KnownJobTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DE", "DEFINE", "DEFINE2", "DEFINE3", "DV", "CR", "CROSS", "CROFF", "CRON", "MACRO", "MACEND",
            "FI", "FILTER", "HBT", "DP", "SIGZ", "TABS", "TABLEEXPORT", "TYPE", "FORMAT", "FILE", "SHEET", "SAVE", "EXCEL", "HTML", "PDF",
            "POWERPOINT", "ENGINE", "MODERN", "OLE", "RUN", "END", "RM", "ALL", "REWEIGHT", "OFAC", "MAXD", "MAXA"
        };

        /// <summary>
        /// Runs the stages in a fixed order: context checks, VAR parse, data scan, JOB scan, full
        /// audit, ignore rules. A missing JOB or empty VAR returns at once with only that context
        /// issue. Throws ArgumentNullException for a null request.
        /// </summary>
        public DataQualityInspectionReport Inspect(DataQualityInspectionRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            // The SAV path falls back to the profile's path only when the request leaves it blank,
            // and a blank project name is derived by ResolveProjectName.
            var report = new DataQualityInspectionReport
            {
                ProjectRoot = request.ProjectRoot,
                ProjectName = string.IsNullOrWhiteSpace(request.ProjectName) ? ResolveProjectName(request) : request.ProjectName,
                JobPath = request.JobPath,
                VarPath = request.VarPath,
                DatPath = request.DatPath,
                ConnectorXmlPath = request.ConnectorXmlPath,
                SavPath = string.IsNullOrWhiteSpace(request.SavPath) && request.SavValueProfile != null ? request.SavValueProfile.SavPath : request.SavPath,
                DataSourceKind = request.DataSourceKind,
                Mode = request.Mode
            };

            // Caller-supplied text takes precedence over the file on disk; see ResolveText.
            var varText = ResolveText(request.CurrentVarText, request.VarPath);
            var datText = ResolveText(request.CurrentDatText, request.DatPath);
            var jobText = ResolveText(request.CurrentJobText, request.JobPath);

            // Fails only when both path and text are blank; a JobPath to a file that does not
            // exist passes here with empty jobText, so ScanJob is simply skipped below.
            if (string.IsNullOrWhiteSpace(request.JobPath) && string.IsNullOrWhiteSpace(jobText))
            {
                report.Issues.Add(CreateContextIssue(DataQualitySeverity.Error, "MissingJob", "Data Quality Inspector requires a concrete JOB context.", request.JobPath, 0, "Open or select a JOB file before running Data Quality Inspector."));
                return report;
            }

            if (string.IsNullOrWhiteSpace(varText))
            {
                report.Issues.Add(CreateContextIssue(DataQualitySeverity.Error, "MissingVar", "VAR file is missing or empty.", request.VarPath, 0, "Choose a valid VAR file before scanning."));
                return report;
            }

            // Parse-time issues such as MissingVarLayout are copied before any data issue, so they
            // lead the list.
            var varModel = ParseVar(varText, request.VarPath);
            report.ScannedVariables = varModel.Variables.Count;
            foreach (var issue in varModel.Issues)
            {
                report.Issues.Add(issue);
            }

            // SAV mode never reads the DAT text even if it is present, and the DAT layout coverage
            // note is added only in the DAT branch.
            if (request.DataSourceKind == DataQualityDataSourceKind.SavViaSpssConnector)
            {
                ScanSavProfile(report, varModel, request);
            }
            else if (string.IsNullOrWhiteSpace(datText))
            {
                report.Issues.Add(CreateContextIssue(DataQualitySeverity.Warning, "MissingDat", "DAT file is missing or empty. Data value checks were skipped.", request.DatPath, 0, "Choose a valid DAT file to run data-level checks."));
            }
            else
            {
                ScanDat(report, varModel, datText, request.DatPath, request.Mode);
                AddDatLayoutCoverageIssue(report, varModel, request.VarPath);
            }
            if (!string.IsNullOrWhiteSpace(jobText))
            {
                ScanJob(report, varModel, jobText, request.JobPath);
            }

            // Must run after the data scan because it reads ObservedCodes,
            // DataValueChecksAvailable and report.ScannedRows. When no data scan ran, those stay
            // at their defaults and the data-dependent checks do nothing.
            if (request.Mode == DataQualityInspectionMode.FullAudit)
            {
                AddFullAuditIssues(report, varModel);
            }

            // Runs last so it can remove issues from every stage; the early returns above end
            // before this call, so their context issues are never filtered.
            ApplyIgnoreRules(report, request.IgnoreRules);

            return report;
        }

        /// <summary>
        /// For each VAR variable, merges the observed value counts of every SAV variable named in
        /// its [SPSS:...] mapping, then reuses AddUndefinedCodeIssues on the merged table. A null
        /// profile yields one Error and stops.
        /// </summary>
        private static void ScanSavProfile(DataQualityInspectionReport report, VarModel varModel, DataQualityInspectionRequest request)
        {
            var profile = request.SavValueProfile;
            if (profile == null)
            {
                report.Issues.Add(CreateContextIssue(DataQualitySeverity.Error, "MissingSavProfile", "SPSS Connector did not provide a SAV value profile.", request.ConnectorXmlPath, 0, "Run the scan from a JOB with a valid SPSS Connector XML and SAV file."));
                return;
            }

            // A negative row count from the profile is clamped to zero.
            report.ScannedRows = Math.Max(0, profile.RowCount);
            var savPath = string.IsNullOrWhiteSpace(profile.SavPath) ? request.SavPath : profile.SavPath;
            // The first profile wins for a name, compared case-insensitively; later duplicates and
            // blank names are ignored.
            var profilesByName = new Dictionary<string, DataQualitySavVariableProfile>(StringComparer.OrdinalIgnoreCase);
            foreach (var variableProfile in profile.Variables ?? new List<DataQualitySavVariableProfile>())
            {
                if (!string.IsNullOrWhiteSpace(variableProfile.Name) && !profilesByName.ContainsKey(variableProfile.Name))
                {
                    profilesByName[variableProfile.Name] = variableProfile;
                }
            }

            foreach (var variable in varModel.Variables)
            {
                // Unmapped variables get at most an Info issue and keep DataValueChecksAvailable
                // false, so the full audit skips their data checks.
                if (variable.SpssNames.Count == 0)
                {
                    if (ShouldReportMissingSavMapping(variable))
                    {
                        report.Issues.Add(new DataQualityIssue
                        {
                            Id = "sav.mappingSkipped." + variable.Name,
                            Severity = DataQualitySeverity.Info,
                            VariableName = variable.Name,
                            IssueType = "SavValueChecksSkipped",
                            Message = "VAR variable has no [SPSS:...] mapping, so SAV value checks were skipped.",
                            Occurrences = 1,
                            SourceFile = variable.SourceFile,
                            SourceLine = variable.LineNumber,
                            Suggestion = "Add [SPSS:variable_name] to VAR if this variable should be checked against SAV."
                        });
                    }
                    continue;
                }

                // Merge example: q1a with {"01":3} and q1b with {"1":2,"2":4} give {"1":5,"2":4},
                // because each key goes through NormalizeCode before summing.
                var observedValues = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var missingNames = new List<string>();
                foreach (var savName in variable.SpssNames)
                {
                    DataQualitySavVariableProfile savProfile;
                    if (!profilesByName.TryGetValue(savName, out savProfile))
                    {
                        missingNames.Add(savName);
                        continue;
                    }

                    foreach (var pair in savProfile.ObservedValues ?? new Dictionary<string, int>())
                    {
                        var code = NormalizeCode(pair.Key);
                        observedValues[code] = observedValues.ContainsKey(code) ? observedValues[code] + pair.Value : pair.Value;
                    }
                }

                // Set even when none of the mapped names exist in the SAV; ObservedCodes is then
                // empty, and the full audit can report the variable as empty.
                variable.DataValueChecksAvailable = true;
                variable.ObservedCodes = observedValues;
                // One issue per variable lists up to 10 missing names, while Occurrences counts
                // all of them.
                if (missingNames.Count > 0)
                {
                    report.Issues.Add(new DataQualityIssue
                    {
                        Id = "sav.missingVariable." + variable.Name,
                        Severity = DataQualitySeverity.Error,
                        VariableName = variable.Name,
                        IssueType = "MissingSpssVariable",
                        Message = "VAR references SPSS variable(s) that do not exist in SAV.",
                        Occurrences = missingNames.Count,
                        ExampleValues = missingNames.Take(10).ToList(),
                        SourceFile = variable.SourceFile,
                        SourceLine = variable.LineNumber,
                        Suggestion = "Fix the [SPSS:...] mapping in VAR or use a SAV file containing these variables."
                    });
                }

                AddUndefinedCodeIssues(report, variable, savPath, "SAV");
            }
        }

        /// <summary>
        /// True when the variable has defined codes or answer labels, or is flagged *SNG or *MULTI;
        /// other variables and null get no skipped-mapping note.
        /// </summary>
        private static bool ShouldReportMissingSavMapping(VarField variable)
        {
            if (variable == null)
            {
                return false;
            }

            if (variable.DefinedCodes.Count > 0 || variable.AnswerLabels.Count > 0)
            {
                return true;
            }

            return variable.IsSingle || variable.IsMulti;
        }

        /// <summary>
        /// Treats each DAT line as one fixed-width record. It counts length mismatches against
        /// ExpectedRecordLength and, for every variable with a layout, slices its columns to count
        /// observed codes and collect numbers. In full audit it also gathers single-answer values
        /// that look combined; the issues are added after the loop.
        /// </summary>
        private static void ScanDat(DataQualityInspectionReport report, VarModel varModel, string datText, string datPath, DataQualityInspectionMode mode)
        {
            var recordLength = varModel.ExpectedRecordLength;
            var lines = SplitLines(datText);
            var observedCodes = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            var numericValues = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
            var suspiciousSingleValues = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            var lengthMismatches = 0;
            var mismatchExamples = new List<string>();

            for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                var raw = lines[lineIndex] ?? string.Empty;
                // SplitLines leaves an empty last element after a trailing newline; skipping it
                // keeps that from counting as a row or a length mismatch, while empty lines
                // elsewhere still count.
                if (raw.Length == 0 && lineIndex == lines.Length - 1)
                {
                    continue;
                }

                report.ScannedRows++;
                if (recordLength > 0 && raw.Length != recordLength)
                {
                    lengthMismatches++;
                    if (mismatchExamples.Count < 3)
                    {
                        mismatchExamples.Add("line " + (lineIndex + 1).ToString(CultureInfo.InvariantCulture) + ": " + raw.Length.ToString(CultureInfo.InvariantCulture));
                    }
                }

                foreach (var variable in varModel.Variables)
                {
                    // Start is 1-based. Example: a line of length 8 with Start 7 and Length 4
                    // gives available = min(4, 8-7+1) = 2 and Substring(6, 2), the last two
                    // characters. A line shorter than Start skips the variable.
                    if (!variable.HasDatLayout || raw.Length < variable.Start)
                    {
                        continue;
                    }

                    var available = Math.Min(variable.Length, raw.Length - variable.Start + 1);
                    if (available <= 0)
                    {
                        continue;
                    }

                    var raw2 = raw.Substring(variable.Start - 1, available);
                    var value = raw2.Trim();
                    // Blank fields are not counted, so they never appear as observed codes.
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }

                    Dictionary<string, int> counts;
                    if (!observedCodes.TryGetValue(variable.Name, out counts))
                    {
                        counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        observedCodes[variable.Name] = counts;
                    }

                    AddObservedDatCodes(variable, value, counts);

                    double numeric;
                    // Commas become dots before an invariant-culture parse, so "3,5" reads as 3.5.
                    // Multi fields are flag strings and are left out. These numbers feed only the
                    // outlier check.
                    if (!variable.IsMulti && double.TryParse(value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out numeric))
                    {
                        List<double> values;
                        if (!numericValues.TryGetValue(variable.Name, out values))
                        {
                            values = new List<double>();
                            numericValues[variable.Name] = values;
                        }
                        values.Add(numeric);
                    }

                    // Only fields flagged *SNG can pass IsSuspiciousSingleMultipleValue, and only
                    // in full audit.
                    if (!variable.IsMulti && mode == DataQualityInspectionMode.FullAudit && IsSuspiciousSingleMultipleValue(variable, value))
                    {
                        Dictionary<string, int> suspicious;
                        if (!suspiciousSingleValues.TryGetValue(variable.Name, out suspicious))
                        {
                            suspicious = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                            suspiciousSingleValues[variable.Name] = suspicious;
                        }

                        var suspiciousValue = value.Trim();
                        suspicious[suspiciousValue] = suspicious.ContainsKey(suspiciousValue) ? suspicious[suspiciousValue] + 1 : 1;
                    }
                }
            }

            if (lengthMismatches > 0)
            {
                report.Issues.Add(new DataQualityIssue
                {
                    Id = "dat.length",
                    Severity = DataQualitySeverity.Error,
                    IssueType = "DatRecordLengthMismatch",
                    Message = "DAT record length differs from VAR layout. Expected " + recordLength.ToString(CultureInfo.InvariantCulture) + " character(s); examples: " + string.Join(", ", mismatchExamples.ToArray()) + ".",
                    Occurrences = lengthMismatches,
                    ExampleValues = mismatchExamples,
                    SourceFile = datPath,
                    Suggestion = "Regenerate DAT from the source data or correct VAR field positions/lengths."
                });
            }

            foreach (var variable in varModel.Variables)
            {
                // Each variable gets its collected table or a fresh empty one, replacing any
                // earlier value. DataValueChecksAvailable follows HasDatLayout, so a laid-out
                // variable whose fields were all blank ends up checkable with an empty table.
                variable.ObservedCodes = observedCodes.ContainsKey(variable.Name) ? observedCodes[variable.Name] : new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                variable.DataValueChecksAvailable = variable.HasDatLayout;
                if (variable.DefinedCodes.Count == 0 || variable.ObservedCodes.Count == 0)
                {
                    continue;
                }

                AddUndefinedCodeIssues(report, variable, datPath, "DAT");
            }

            // numericValues is filled in every mode but read only here.
            if (mode == DataQualityInspectionMode.FullAudit)
            {
                AddNumericOutlierIssues(report, varModel, numericValues, datPath);
                AddSuspiciousSingleIssues(report, varModel, suspiciousSingleValues, datPath);
            }
        }

        /// <summary>
        /// Adds one Warning per distinct observed code whose normalized form is absent from
        /// NormalizedDefinedCodes, sorted ordinally ignoring case ("10" before "2"). Variables
        /// without defined codes are skipped, so free-text or numeric fields never produce these.
        /// Occurrences is that code's count and DefinedCodes is capped at 30.
        /// </summary>
        private static void AddUndefinedCodeIssues(DataQualityInspectionReport report, VarField variable, string sourceFile, string sourceLabel)
        {
            if (variable.DefinedCodes.Count == 0 || variable.ObservedCodes.Count == 0)
            {
                return;
            }

            foreach (var code in variable.ObservedCodes.Keys.Where(code => !variable.NormalizedDefinedCodes.Contains(code)).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList())
            {
                report.Issues.Add(new DataQualityIssue
                {
                    Id = sourceLabel.ToLowerInvariant() + ".undefined." + variable.Name + "." + code,
                    Severity = DataQualitySeverity.Warning,
                    VariableName = variable.Name,
                    IssueType = "UndefinedAnswerCode",
                    Message = sourceLabel + " data contains undefined answer code: " + code,
                    Occurrences = variable.ObservedCodes[code],
                    ExampleValues = new List<string> { code },
                    DefinedCodes = variable.DefinedCodes.Take(30).ToList(),
                    SourceFile = variable.SourceFile,
                    SourceLine = variable.LineNumber,
                    Suggestion = "Add code " + code + " to VAR or recode values in " + sourceLabel + "."
                });
            }
        }

        /// <summary>
        /// For multi variables, each character other than '0' or whitespace marks the answer at its
        /// 1-based position within raw: "0101" counts codes "2" and "4" once each for this row.
        /// Otherwise the whole value is normalized, so "07" counts as "7".
        /// </summary>
        private static void AddObservedDatCodes(VarField variable, string raw, Dictionary<string, int> counts)
        {
            if (variable.IsMulti)
            {
                for (var position = 0; position < raw.Length; position++)
                {
                    var ch = raw[position];
                    if (ch != '0' && !char.IsWhiteSpace(ch))
                    {
                        var index = NormalizeCode((position + 1).ToString(CultureInfo.InvariantCulture));
                        counts[index] = counts.ContainsKey(index) ? counts[index] + 1 : 1;
                    }
                }

                return;
            }

            var value = NormalizeCode(raw);
            counts[value] = counts.ContainsKey(value) ? counts[value] + 1 : 1;
        }

        /// <summary>
        /// Reports variables that define answer codes but have no DAT position. The wording depends
        /// on whether any coded variable has a layout at all, and up to 10 names are listed.
        /// </summary>
        private static void AddDatLayoutCoverageIssue(DataQualityInspectionReport report, VarModel varModel, string varPath)
        {
            var missingLayout = varModel.Variables
                .Where(variable => !variable.HasDatLayout && variable.DefinedCodes.Count > 0)
                .ToList();
            var missingCount = missingLayout.Count;
            if (missingCount == 0)
            {
                return;
            }

            var datChecked = varModel.Variables.Count(variable => variable.HasDatLayout && variable.DefinedCodes.Count > 0);
            var message = datChecked == 0
                ? "VAR has no fixed-width DAT position/length metadata, so data value checks were skipped."
                : "Some VAR variables have no fixed-width DAT position/length metadata, so data value checks were skipped for those variables.";

            report.Issues.Add(new DataQualityIssue
            {
                Id = "dat.layoutCoverage",
                Severity = DataQualitySeverity.Info,
                IssueType = "DatValueChecksSkipped",
                Message = message,
                Occurrences = missingCount,
                ExampleValues = missingLayout.Select(variable => variable.Name).Take(10).ToList(),
                SourceFile = varPath,
                Suggestion = "Use a VAR/DAT mapping with fixed-width positions if you want DAT-level code and empty-value checks for these variables."
            });
        }

        /// <summary>
        /// The first pass (BuildJobContext) collects macro names, DEFVAR-generated variables and
        /// the line indexes of DEFVAR and text blocks. The second pass skips comments, those
        /// blocks, '!' lines and whole command lines, then tokenizes what remains. Each unresolved
        /// token occurrence becomes its own Error, with the 1-based line number in the Id.
        /// </summary>
        private static void ScanJob(DataQualityInspectionReport report, VarModel varModel, string jobText, string jobPath)
        {
            var jobLines = SplitLines(jobText);
            var context = BuildJobContext(jobLines);

            for (var lineIndex = 0; lineIndex < jobLines.Length; lineIndex++)
            {
                var raw = jobLines[lineIndex] ?? string.Empty;
                var line = raw.Trim();
                // Lines starting with "**" or "#" after trimming are treated as comments.
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("**", StringComparison.Ordinal) || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                // Both passes index the same SplitLines output, so the block indexes line up.
                // Every line whose first character is '!' stops here.
                if (context.DefvarLineIndexes.Contains(lineIndex) || context.TextLineIndexes.Contains(lineIndex) || line[0] == '!')
                {
                    continue;
                }

                var firstToken = ExtractFirstToken(line);
                // Lines are skipped whole when their first token is a dataset definition, MACRO,
                // MACEND or TABLEEXPORT command.
                if (string.IsNullOrWhiteSpace(firstToken)
                    || IsDatasetCommand(firstToken)
                    || string.Equals(firstToken, "MACRO", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(firstToken, "MACEND", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(firstToken, "TABLEEXPORT", StringComparison.OrdinalIgnoreCase)
                    || IsMacroInvocation(line, firstToken, context.MacroNames)
                    || IsFormulaExpression(line, firstToken))
                {
                    continue;
                }

                // The inline comment is cut first. Quoted text is then replaced by the same number
                // of spaces, so match indexes still match positions in commandLine for
                // IsLikelyVariableReference, and names inside quotes are not reported.
                var commandLine = StripQuotedText(StripJobInlineComment(line));

                foreach (Match match in JobTokenRegex.Matches(commandLine))
                {
                    var token = match.Value;
                    // A token is reported only if it is not a keyword, a VAR variable, a
                    // DEFVAR-generated name, a macro or a dynamic-looking name, and is not the
                    // first token of commandLine. Tokens may contain dots and are compared
                    // case-insensitively.
                    if (KnownJobTokens.Contains(token)
                        || varModel.VariablesByName.ContainsKey(token)
                        || context.GeneratedVariables.Contains(token)
                        || context.MacroNames.Contains(token)
                        || LooksLikeDynamicJobVariable(token)
                        || !IsLikelyVariableReference(commandLine, match.Index, token))
                    {
                        continue;
                    }

                    report.Issues.Add(new DataQualityIssue
                    {
                        Id = "job.unknown." + token + "." + (lineIndex + 1).ToString(CultureInfo.InvariantCulture),
                        Severity = DataQualitySeverity.Error,
                        VariableName = token,
                        IssueType = "UnknownJobVariable",
                        Message = "JOB references variable that does not exist in VAR: " + token,
                        Occurrences = 1,
                        ExampleValues = new List<string> { line },
                        SourceFile = jobPath,
                        SourceLine = lineIndex + 1,
                        Suggestion = "Add " + token + " to VAR, fix the JOB variable name, or generate the variable before using it."
                    });
                }
            }
        }

        /// <summary>
        /// Null and disabled rules are dropped, and an issue is removed when any remaining rule
        /// matches. IgnoredCount is increased, not overwritten, so a value already on the report is
        /// kept.
        /// </summary>
        private static void ApplyIgnoreRules(DataQualityInspectionReport report, IList<DataQualityIgnoreRule> ignoreRules)
        {
            if (report == null || report.Issues == null || ignoreRules == null || ignoreRules.Count == 0)
            {
                return;
            }

            var activeRules = ignoreRules.Where(rule => rule != null && rule.Enabled).ToList();
            if (activeRules.Count == 0)
            {
                return;
            }

            var originalCount = report.Issues.Count;
            report.Issues = report.Issues
                .Where(issue => !activeRules.Any(rule => MatchesIgnoreRule(issue, rule)))
                .ToList();
            report.IgnoredCount += originalCount - report.Issues.Count;
        }

        /// <summary>
        /// Blank rule fields act as wildcards and every non-blank field must match,
        /// case-insensitively after trimming. ExampleValue is normalized on both sides, so a rule
        /// value "07" matches the example "7". A rule with all fields blank matches every issue.
        /// </summary>
        private static bool MatchesIgnoreRule(DataQualityIssue issue, DataQualityIgnoreRule rule)
        {
            if (issue == null || rule == null)
            {
                return false;
            }

            if (!MatchesOptional(rule.IssueType, issue.IssueType))
            {
                return false;
            }

            if (!MatchesOptional(rule.VariableName, issue.VariableName))
            {
                return false;
            }

            if (!MatchesOptionalPath(rule.SourceFile, issue.SourceFile))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(rule.ExampleValue))
            {
                var expected = NormalizeCode(rule.ExampleValue);
                if (issue.ExampleValues == null || !issue.ExampleValues.Any(value => string.Equals(NormalizeCode(value), expected, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A blank expected value matches anything; a null actual counts as empty, so a rule that
        /// names a variable never matches issues that have none.
        /// </summary>
        private static bool MatchesOptional(string expected, string actual)
        {
            return string.IsNullOrWhiteSpace(expected) || string.Equals(expected.Trim(), (actual ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Paths are compared as trimmed strings only, so "C:\a\b.var" and "C:/a/b.var" do not
        /// match.
        /// </summary>
        private static bool MatchesOptionalPath(string expected, string actual)
        {
            if (string.IsNullOrWhiteSpace(expected))
            {
                return true;
            }

            return string.Equals(expected.Trim(), (actual ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Per-variable checks come first, then one pass for duplicate question text. The
        /// data-based checks depend on what ScanDat or ScanSavProfile set on each variable.
        /// </summary>
        private static void AddFullAuditIssues(DataQualityInspectionReport report, VarModel varModel)
        {
            foreach (var variable in varModel.Variables)
            {
                if (string.IsNullOrWhiteSpace(variable.Question))
                {
                    report.Issues.Add(new DataQualityIssue
                    {
                        Id = "var.emptyQuestion." + variable.Name,
                        Severity = DataQualitySeverity.Warning,
                        VariableName = variable.Name,
                        IssueType = "EmptyQuestionText",
                        Message = "VAR question text is empty.",
                        Occurrences = 1,
                        SourceFile = variable.SourceFile,
                        SourceLine = variable.LineNumber,
                        Suggestion = "Add a practical question label to VAR."
                    });
                }

                // Defined codes are normalized before the lookup: with codes 1-5 defined and {1,2}
                // observed, the issue lists "3", "4", "5". At most 10 are taken, so Occurrences
                // never exceeds 10.
                if (variable.DataValueChecksAvailable && variable.ObservedCodes.Count > 0 && variable.NormalizedDefinedCodes.Count > 0)
                {
                    var unused = variable.DefinedCodes.Where(code => !variable.ObservedCodes.ContainsKey(NormalizeCode(code))).Take(10).ToList();
                    if (unused.Count > 0)
                    {
                        report.Issues.Add(new DataQualityIssue
                        {
                            Id = "var.unusedCodes." + variable.Name,
                            Severity = DataQualitySeverity.Info,
                            VariableName = variable.Name,
                            IssueType = "UnusedDefinedCodes",
                            Message = "VAR defines answer codes that never appear in the scanned data source.",
                            Occurrences = unused.Count,
                            ExampleValues = unused,
                            DefinedCodes = variable.DefinedCodes.Take(30).ToList(),
                            SourceFile = variable.SourceFile,
                            SourceLine = variable.LineNumber,
                            Suggestion = "Keep if these codes are valid but absent in this wave; otherwise remove or recode."
                        });
                    }
                }

                // The empty and constant checks exclude each other. A constant result needs at
                // least two scanned rows, and its Occurrences is the count of that single value.
                if (variable.DataValueChecksAvailable && report.ScannedRows > 0 && variable.ObservedCodes.Count == 0)
                {
                    report.Issues.Add(new DataQualityIssue
                    {
                        Id = "data.emptyVariable." + variable.Name,
                        Severity = DataQualitySeverity.Warning,
                        VariableName = variable.Name,
                        IssueType = "EmptyVariable",
                        Message = "Variable has no observed non-empty values in the scanned data source.",
                        Occurrences = report.ScannedRows,
                        SourceFile = variable.SourceFile,
                        SourceLine = variable.LineNumber,
                        Suggestion = "Check source mapping or confirm that this variable is intentionally empty."
                    });
                }
                else if (variable.DataValueChecksAvailable && report.ScannedRows > 1 && variable.ObservedCodes.Count == 1)
                {
                    var value = variable.ObservedCodes.Keys.First();
                    report.Issues.Add(new DataQualityIssue
                    {
                        Id = "data.constantVariable." + variable.Name,
                        Severity = DataQualitySeverity.Info,
                        VariableName = variable.Name,
                        IssueType = "ConstantVariable",
                        Message = "Variable has only one observed value in the scanned data source.",
                        Occurrences = variable.ObservedCodes[value],
                        ExampleValues = new List<string> { value },
                        SourceFile = variable.SourceFile,
                        SourceLine = variable.LineNumber,
                        Suggestion = "Confirm this is expected; otherwise check import, filters, or field position."
                    });
                }

                // At most 10 conflicts per variable are reported, each pointing at the line of the
                // conflicting label.
                foreach (var conflict in variable.AnswerLabelConflicts.Take(10))
                {
                    report.Issues.Add(new DataQualityIssue
                    {
                        Id = "var.conflictingAnswerCodeLabel." + variable.Name + "." + conflict.Code,
                        Severity = DataQualitySeverity.Warning,
                        VariableName = variable.Name,
                        IssueType = "ConflictingAnswerCodeLabel",
                        Message = "VAR defines the same answer code with different labels.",
                        Occurrences = 1,
                        ExampleValues = new List<string> { conflict.Code + ": " + conflict.FirstLabel, conflict.Code + ": " + conflict.ConflictingLabel },
                        SourceFile = variable.SourceFile,
                        SourceLine = conflict.LineNumber,
                        Suggestion = "Keep one label for code " + conflict.Code + " or split the responses into distinct codes."
                    });
                }
            }

            // Questions are grouped by trimmed upper-case text, and blank questions are left out.
            // Up to 20 groups are reported, each issue attached to the first variable of the group
            // in VAR order.
            foreach (var group in varModel.Variables.GroupBy(item => NormalizeLabel(item.Question)).Where(group => !string.IsNullOrWhiteSpace(group.Key) && group.Count() > 1).Take(20))
            {
                var first = group.First();
                report.Issues.Add(new DataQualityIssue
                {
                    Id = "var.duplicateQuestion." + first.Name,
                    Severity = DataQualitySeverity.Warning,
                    VariableName = first.Name,
                    IssueType = "DuplicateQuestionText",
                    Message = "Multiple VAR variables share the same question text.",
                    Occurrences = group.Count(),
                    ExampleValues = group.Select(item => item.Name).Take(10).ToList(),
                    SourceFile = first.SourceFile,
                    SourceLine = first.LineNumber,
                    Suggestion = "Check whether these are intentional aliases or copied labels."
                });
            }
        }

        /// <summary>
        /// Needs at least 10 parsed numbers and fires when min or max exceeds 999999 in magnitude.
        /// Example: 1..9 plus 2500000 gives Occurrences 1 and examples "1" and "2500000".
        /// </summary>
        private static void AddNumericOutlierIssues(DataQualityInspectionReport report, VarModel varModel, Dictionary<string, List<double>> numericValues, string datPath)
        {
            foreach (var pair in numericValues)
            {
                if (pair.Value.Count < 10)
                {
                    continue;
                }

                var min = pair.Value.Min();
                var max = pair.Value.Max();
                if (Math.Abs(max) <= 999999 && Math.Abs(min) <= 999999)
                {
                    continue;
                }

                report.Issues.Add(new DataQualityIssue
                {
                    Id = "dat.numericOutlier." + pair.Key,
                    Severity = DataQualitySeverity.Warning,
                    VariableName = pair.Key,
                    IssueType = "NumericOutlier",
                    Message = "Numeric variable contains suspicious extreme values.",
                    Occurrences = pair.Value.Count(value => Math.Abs(value) > 999999),
                    ExampleValues = new List<string> { min.ToString(CultureInfo.InvariantCulture), max.ToString(CultureInfo.InvariantCulture) },
                    SourceFile = datPath,
                    Suggestion = "Check whether extreme values are valid, missing codes, or import errors."
                });
            }
        }

        /// <summary>
        /// One issue per variable: Occurrences sums all suspicious rows, and the examples are up to
        /// 10 distinct values.
        /// </summary>
        private static void AddSuspiciousSingleIssues(DataQualityInspectionReport report, VarModel varModel, Dictionary<string, Dictionary<string, int>> suspiciousSingleValues, string datPath)
        {
            foreach (var pair in suspiciousSingleValues)
            {
                VarField variable;
                if (!varModel.VariablesByName.TryGetValue(pair.Key, out variable))
                {
                    continue;
                }

                report.Issues.Add(new DataQualityIssue
                {
                    Id = "dat.suspiciousSingleMulti." + pair.Key,
                    Severity = DataQualitySeverity.Warning,
                    VariableName = pair.Key,
                    IssueType = "SuspiciousSingleMultipleAnswers",
                    Message = "Single-answer variable contains values that look like multiple selected answer codes.",
                    Occurrences = pair.Value.Values.Sum(),
                    ExampleValues = pair.Value.Keys.Take(10).ToList(),
                    SourceFile = datPath,
                    SourceLine = 0,
                    Suggestion = "Check whether this question should be defined as multi or recode concatenated answers."
                });
            }
        }

        /// <summary>
        /// Parses the VAR in one pass. A declaration line starts a new current variable, and later
        /// lines belong to it: [SPSS:...] lines add mappings and "selector: label" lines add codes
        /// and labels. Lines before the first declaration, and OPT and '!' lines, are ignored.
        /// </summary>
        private static VarModel ParseVar(string varText, string varPath)
        {
            var model = new VarModel();
            var lines = SplitLines(varText);
            VarField current = null;
            for (var i = 0; i < lines.Length; i++)
            {
                var raw = lines[i] ?? string.Empty;
                var line = raw.Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("**", StringComparison.Ordinal))
                {
                    continue;
                }

                var match = VarDeclarationRegex.Match(line);
                if (match.Success)
                {
                    var rest = match.Groups["rest"].Value ?? string.Empty;
                    // Example rest " *SNG 12L1 [SPSS:q1]: How old?": the colon inside the brackets
                    // is skipped, the layout is " *SNG 12L1 [SPSS:q1]" and the question is "How
                    // old?". With no separator the question is empty.
                    var separator = FindQuestionSeparator(rest);
                    var layoutPart = separator >= 0 ? rest.Substring(0, separator) : rest;
                    var questionPart = separator >= 0 ? rest.Substring(separator + 1).Trim() : string.Empty;
                    current = new VarField
                    {
                        Name = match.Groups["name"].Value.Trim(),
                        Question = questionPart,
                        IsSingle = layoutPart.IndexOf("*SNG", StringComparison.OrdinalIgnoreCase) >= 0,
                        IsMulti = layoutPart.IndexOf("*MULTI", StringComparison.OrdinalIgnoreCase) >= 0,
                        SourceFile = varPath,
                        LineNumber = i + 1
                    };

                    // Without a match, Start and Length stay 0 and HasDatLayout is false; only
                    // *SNG variables get a warning for that.
                    var layout = FieldLayoutRegex.Match(layoutPart);
                    if (layout.Success)
                    {
                        current.Start = ParseInt(layout.Groups["start"].Value);
                        // ParseInt gives 0 for an absent decimals group, so "12L2" has width 2 and
                        // "12L2.1" width 3.
                        current.Length = ParseInt(layout.Groups["length"].Value) + ParseInt(layout.Groups["decimals"].Value);
                    }
                    else if (layoutPart.IndexOf("*SNG", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        model.Issues.Add(new DataQualityIssue
                        {
                            Id = "var.layout." + current.Name,
                            Severity = DataQualitySeverity.Warning,
                            VariableName = current.Name,
                            IssueType = "MissingVarLayout",
                            Message = "VAR variable has no fixed-width position/length metadata.",
                            Occurrences = 1,
                            SourceFile = varPath,
                            SourceLine = i + 1,
                            Suggestion = "Add position and length metadata such as 12L2."
                        });
                    }

                    AddSpssMappings(current, layoutPart);
                    model.Variables.Add(current);
                    // A repeated name keeps both entries in Variables, but the lookup points at
                    // the later one.
                    model.VariablesByName[current.Name] = current;
                    continue;
                }

                if (current == null || line.StartsWith("OPT ", StringComparison.OrdinalIgnoreCase) || line.StartsWith("!", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("[SPSS:", StringComparison.OrdinalIgnoreCase))
                {
                    AddSpssMappings(current, line);
                    continue;
                }

                // A colon at position 0, or none at all, means the line is not an answer line.
                var colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }

                var selector = line.Substring(0, colon).Trim();
                // Only numeric selectors count, so a line such as "A: label" is ignored.
                if (!IsAnswerCodeSelector(selector))
                {
                    continue;
                }

                var label = line.Substring(colon + 1).Trim();
                // Codes are deduplicated by normalized form, and the first spelling is kept: "01"
                // then "1" leaves DefinedCodes as ["01"].
                foreach (var code in ExpandSelector(selector))
                {
                    if (!current.NormalizedDefinedCodes.Contains(NormalizeCode(code)))
                    {
                        current.DefinedCodes.Add(code);
                        current.NormalizedDefinedCodes.Add(NormalizeCode(code));
                    }
                }

                // Labels are keyed by the whole normalized selector, so "1-3" and "1,2,3" are
                // separate keys. A conflict needs the same key again with a label that differs
                // after trimming and upper-casing.
                var answerSelector = NormalizeAnswerSelector(selector);
                if (!string.IsNullOrEmpty(answerSelector))
                {
                    string existingLabel;
                    if (!current.AnswerLabels.TryGetValue(answerSelector, out existingLabel))
                    {
                        current.AnswerLabels[answerSelector] = label;
                    }
                    else if (!string.Equals(NormalizeLabel(existingLabel), NormalizeLabel(label), StringComparison.Ordinal))
                    {
                        current.AnswerLabelConflicts.Add(new AnswerLabelConflict
                        {
                            Code = answerSelector,
                            FirstLabel = existingLabel,
                            ConflictingLabel = label,
                            LineNumber = i + 1
                        });
                    }
                }
            }

            return model;
        }

        /// <summary>
        /// Reads only the first [SPSS:...] in the text; names are added in order and deduplicated
        /// case-insensitively, so repeated mapping lines add to the list.
        /// </summary>
        private static void AddSpssMappings(VarField variable, string text)
        {
            if (variable == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var match = SpssMappingRegex.Match(text);
            if (!match.Success)
            {
                return;
            }

            foreach (var rawName in match.Groups["names"].Value.Split(new[] { ',' }))
            {
                var name = (rawName ?? string.Empty).Trim();
                if (name.Length > 0 && !variable.SpssNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    variable.SpssNames.Add(name);
                }
            }
        }

        /// <summary>
        /// Returns the first ':' outside square brackets, or -1. A ']' with no open bracket is
        /// ignored.
        /// </summary>
        private static int FindQuestionSeparator(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return -1;
            }

            var depth = 0;
            for (var i = 0; i < value.Length; i++)
            {
                var ch = value[i];
                if (ch == '[')
                {
                    depth++;
                }
                else if (ch == ']' && depth > 0)
                {
                    depth--;
                }
                else if (ch == ':' && depth == 0)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// "1-3,5" yields "1","2","3","5". A reversed range such as "3-1", or one spanning more
        /// than 10001 values, comes back unchanged as a single code. Values are produced lazily.
        /// </summary>
        private static IEnumerable<string> ExpandSelector(string selector)
        {
            foreach (var part in SplitSelectorParts(selector))
            {
                var dash = part.IndexOf('-');
                int start;
                int end;
                if (dash > 0 && int.TryParse(part.Substring(0, dash), NumberStyles.Integer, CultureInfo.InvariantCulture, out start)
                    && int.TryParse(part.Substring(dash + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out end)
                    && end >= start && end - start <= 10000)
                {
                    for (var value = start; value <= end; value++)
                    {
                        yield return value.ToString(CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    yield return part;
                }
            }
        }

        /// <summary>
        /// "01-03, 5" becomes "1-3,5", the key used for AnswerLabels.
        /// </summary>
        private static string NormalizeAnswerSelector(string selector)
        {
            var parts = SplitSelectorParts(selector).Select(NormalizeSelectorPart).Where(part => part.Length > 0).ToList();
            return string.Join(",", parts);
        }

        /// <summary>
        /// Text from the first '[' on is dropped, so "1,2 [x]" yields "1" and "2"; empty parts are
        /// skipped.
        /// </summary>
        private static IEnumerable<string> SplitSelectorParts(string selector)
        {
            if (string.IsNullOrWhiteSpace(selector))
            {
                yield break;
            }

            var value = selector.Trim();
            var bracket = value.IndexOf('[');
            if (bracket >= 0)
            {
                value = value.Substring(0, bracket).Trim();
            }

            foreach (var part in value.Split(new[] { ',' }))
            {
                var trimmed = part.Trim();
                if (trimmed.Length > 0)
                {
                    yield return trimmed;
                }
            }
        }

        /// <summary>
        /// True only when there is at least one part and every part is an integer or an integer
        /// range.
        /// </summary>
        private static bool IsAnswerCodeSelector(string selector)
        {
            var parts = SplitSelectorParts(selector).ToList();
            if (parts.Count == 0)
            {
                return false;
            }

            for (var i = 0; i < parts.Count; i++)
            {
                if (!IsNumericAnswerSelectorPart(parts[i]))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsNumericAnswerSelectorPart(string part)
        {
            if (string.IsNullOrWhiteSpace(part))
            {
                return false;
            }

            var value = part.Trim();
            var dash = value.IndexOf('-');
            // The dash must be past position 0, so "-5" is checked as a plain negative integer
            // while "1-3" checks both sides.
            if (dash > 0)
            {
                return IsIntegerText(value.Substring(0, dash)) && IsIntegerText(value.Substring(dash + 1));
            }

            return IsIntegerText(value);
        }

        private static bool IsIntegerText(string value)
        {
            int ignored;
            return int.TryParse((value ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ignored);
        }

        /// <summary>
        /// Leading zeros are removed from both ends of a range; anything that is not an integer
        /// range goes through NormalizeCode.
        /// </summary>
        private static string NormalizeSelectorPart(string part)
        {
            if (string.IsNullOrWhiteSpace(part))
            {
                return string.Empty;
            }

            var value = part.Trim();
            var dash = value.IndexOf('-');
            int start;
            int end;
            if (dash > 0 && int.TryParse(value.Substring(0, dash), NumberStyles.Integer, CultureInfo.InvariantCulture, out start) && int.TryParse(value.Substring(dash + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out end))
            {
                return start.ToString(CultureInfo.InvariantCulture) + "-" + end.ToString(CultureInfo.InvariantCulture);
            }

            return NormalizeCode(value);
        }

        /// <summary>
        /// The first token of the line never counts as a reference, and neither does a token that
        /// directly follows a quote, ':', '/' or '#', such as "/Q5" or "#Q5".
        /// </summary>
        private static bool IsLikelyVariableReference(string line, int index, string token)
        {
            if (index == 0)
            {
                return false;
            }

            var previous = line[Math.Max(0, index - 1)];
            return previous != '"' && previous != '\'' && previous != ':' && previous != '/' && previous != '#';
        }

        /// <summary>
        /// True only for *SNG variables whose defined codes are all one character after
        /// normalization, when the value has more than one character, is not itself a defined code
        /// and contains no whitespace. Codes 1-5 with "13" gives true; "1 3" or "7" gives false;
        /// codes 1-12 never give true.
        /// </summary>
        private static bool IsSuspiciousSingleMultipleValue(VarField variable, string raw)
        {
            if (variable == null || !variable.IsSingle || string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            var value = raw.Trim();
            if (value.Length <= 1 || variable.NormalizedDefinedCodes.Contains(NormalizeCode(value)))
            {
                return false;
            }

            if (variable.DefinedCodes.Count > 0 && variable.DefinedCodes.All(code => NormalizeCode(code).Length == 1))
            {
                return value.All(ch => !char.IsWhiteSpace(ch));
            }

            return false;
        }

        /// <summary>
        /// The order of checks matters: MACRO first, then text-block start, text-block body, DEFVAR
        /// start, DEFVAR body. Each block ends at a line whose first token is END, and that line is
        /// included in the indexes. MACRO lines are handled before the block checks, so they are
        /// never recorded as block lines.
        /// </summary>
        private static JobContext BuildJobContext(string[] lines)
        {
            var context = new JobContext();
            var inDefvar = false;
            var inTextBlock = false;

            for (var i = 0; i < lines.Length; i++)
            {
                var raw = lines[i] ?? string.Empty;
                var line = raw.Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("**", StringComparison.Ordinal))
                {
                    continue;
                }

                var command = ExtractFirstToken(line);
                if (string.Equals(command, "MACRO", StringComparison.OrdinalIgnoreCase))
                {
                    // "MACRO calc1 x" records "calc1".
                    var macroName = ExtractTokenAfterCommand(line, "MACRO");
                    if (!string.IsNullOrWhiteSpace(macroName))
                    {
                        context.MacroNames.Add(macroName);
                    }
                    continue;
                }

                if (IsTextBlockCommand(command))
                {
                    inTextBlock = true;
                    context.TextLineIndexes.Add(i);
                    continue;
                }

                if (inTextBlock)
                {
                    context.TextLineIndexes.Add(i);
                    if (string.Equals(command, "END", StringComparison.OrdinalIgnoreCase))
                    {
                        inTextBlock = false;
                    }
                    continue;
                }

                if (string.Equals(command, "DEFVAR", StringComparison.OrdinalIgnoreCase))
                {
                    inDefvar = true;
                    context.DefvarLineIndexes.Add(i);
                    continue;
                }

                if (inDefvar)
                {
                    context.DefvarLineIndexes.Add(i);
                    if (string.Equals(command, "END", StringComparison.OrdinalIgnoreCase))
                    {
                        inDefvar = false;
                        continue;
                    }

                    // Inside DEFVAR, lines shaped like VAR declarations ("*name ...") record
                    // generated variable names that ScanJob accepts.
                    var match = VarDeclarationRegex.Match(line);
                    if (match.Success)
                    {
                        var name = match.Groups["name"].Value.Trim();
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            context.GeneratedVariables.Add(name);
                        }
                    }
                }
            }

            return context;
        }

        private static bool IsTextBlockCommand(string command)
        {
            return string.Equals(command, "DEFTEXT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "TV", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the line starts with '!' and its first token, which the token regex reads
        /// without the '!', is a recorded macro name.
        /// </summary>
        private static bool IsMacroInvocation(string line, string command, HashSet<string> macroNames)
        {
            return !string.IsNullOrWhiteSpace(line)
                && line[0] == '!'
                && !string.IsNullOrWhiteSpace(command)
                && macroNames.Contains(command);
        }

        /// <summary>
        /// True for a '!' line whose first token is C or W.
        /// </summary>
        private static bool IsFormulaExpression(string line, string command)
        {
            if (string.IsNullOrWhiteSpace(line) || line[0] != '!')
            {
                return false;
            }

            return string.Equals(command, "C", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "W", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each input character yields exactly one output character, so the length is kept. Quote
        /// marks and everything between them become spaces, a single quote inside double quotes
        /// counts as content, and an unclosed quote blanks the rest of the line.
        /// </summary>
        private static string StripQuotedText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(value.Length);
            var inSingle = false;
            var inDouble = false;
            for (var i = 0; i < value.Length; i++)
            {
                var ch = value[i];
                if (ch == '"' && !inSingle)
                {
                    inDouble = !inDouble;
                    builder.Append(' ');
                    continue;
                }

                if (ch == '\'' && !inDouble)
                {
                    inSingle = !inSingle;
                    builder.Append(' ');
                    continue;
                }

                builder.Append(inSingle || inDouble ? ' ' : ch);
            }

            return builder.ToString();
        }

        private static string StripJobInlineComment(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var commentStart = value.IndexOf("/**", StringComparison.Ordinal);
            return commentStart >= 0 ? value.Substring(0, commentStart) : value;
        }

        /// <summary>
        /// Returns the second identifier only when the first equals the command, ignoring case;
        /// otherwise it returns empty.
        /// </summary>
        private static string ExtractTokenAfterCommand(string value, string command)
        {
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(command))
            {
                return string.Empty;
            }

            var first = JobTokenRegex.Match(value);
            if (!first.Success || !string.Equals(first.Value, command, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            var second = JobTokenRegex.Match(value, first.Index + first.Length);
            return second.Success ? second.Value : string.Empty;
        }

        /// <summary>
        /// "Q5_" and "Q_10" count as dynamic names; "Q10" does not, since it has no underscore.
        /// </summary>
        private static bool LooksLikeDynamicJobVariable(string token)
        {
            return token.EndsWith("_", StringComparison.Ordinal) || (token.IndexOf("_", StringComparison.Ordinal) >= 0 && token.EndsWith("0", StringComparison.Ordinal));
        }

        private static bool IsDatasetCommand(string command)
        {
            return string.Equals(command, "DE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "DEFINE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "DEFINE2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "DEFINE3", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "DV", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "!calc x" gives "calc"; text with no identifier gives an empty string.
        /// </summary>
        private static string ExtractFirstToken(string value)
        {
            var match = JobTokenRegex.Match(value ?? string.Empty);
            return match.Success ? match.Value : string.Empty;
        }

        private static DataQualityIssue CreateContextIssue(DataQualitySeverity severity, string type, string message, string sourceFile, int line, string suggestion)
        {
            // The Id is built from the type alone, with no variable name.
            return new DataQualityIssue
            {
                Id = "context." + type,
                Severity = severity,
                IssueType = type,
                Message = message,
                Occurrences = 1,
                SourceFile = sourceFile,
                SourceLine = line,
                Suggestion = suggestion
            };
        }

        private static string ResolveText(string currentText, string path)
        {
            // Only null or empty text falls through to disk, so whitespace-only editor text is
            // returned as is. File read exceptions reach Inspect's caller.
            if (!string.IsNullOrEmpty(currentText))
            {
                return currentText;
            }

            return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        private static string ResolveProjectName(DataQualityInspectionRequest request)
        {
            if (!string.IsNullOrWhiteSpace(request.ProjectRoot))
            {
                // Trailing separators are trimmed first, so "C:\Work\Alpha\" gives "Alpha" rather
                // than an empty name.
                return Path.GetFileName(request.ProjectRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }

            // Otherwise the JOB file name without its extension, and "Project" as a last resort.
            return !string.IsNullOrWhiteSpace(request.JobPath) ? Path.GetFileNameWithoutExtension(request.JobPath) : "Project";
        }

        private static string[] SplitLines(string text)
        {
            // CRLF and bare CR both become LF. A trailing newline leaves a final empty element,
            // and null gives one empty element.
            return (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }

        private static int ParseInt(string value)
        {
            int parsed;
            // Empty, non-numeric or overflowing text gives 0.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
        }

        private static string NormalizeCode(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            var trimmed = value.Trim();
            int numeric;
            // Integers lose leading zeros and a plus sign ("007" to "7", "+3" to "3"), while other
            // text is only trimmed (" A " to "A"), and null gives empty. Every code comparison
            // goes through this, so "01" and "1" are the same code.
            return int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out numeric) ? numeric.ToString(CultureInfo.InvariantCulture) : trimmed;
        }

        private static string NormalizeLabel(string value)
        {
            // Trim and upper-case, used for label conflicts and duplicate question grouping.
            return (value ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Parsed VAR content: Variables in file order, a case-insensitive lookup where the last
        /// name wins, and parse-time issues.
        /// </summary>
        private sealed class VarModel
        {
            public VarModel()
            {
                Variables = new List<VarField>();
                VariablesByName = new Dictionary<string, VarField>(StringComparer.OrdinalIgnoreCase);
                Issues = new List<DataQualityIssue>();
            }

            public List<VarField> Variables { get; private set; }
            public Dictionary<string, VarField> VariablesByName { get; private set; }
            public List<DataQualityIssue> Issues { get; private set; }
            public int ExpectedRecordLength
            {
                get
                {
                    // The furthest end column over variables with a layout: 1L5 and 6L3.2 end at 5
                    // and 10, giving 10. With no layouts the result is 0, which turns off the DAT
                    // length check.
                    return Variables.Where(item => item.Start > 0 && item.Length > 0).Select(item => item.Start + item.Length - 1).DefaultIfEmpty(0).Max();
                }
            }
        }

        /// <summary>
        /// One declared variable. ParseVar fills its definition; the data scans later set
        /// ObservedCodes and DataValueChecksAvailable.
        /// </summary>
        private sealed class VarField
        {
            public VarField()
            {
                DefinedCodes = new List<string>();
                AnswerLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                AnswerLabelConflicts = new List<AnswerLabelConflict>();
                NormalizedDefinedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                ObservedCodes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                SpssNames = new List<string>();
            }

            public string Name { get; set; }
            public string Question { get; set; }
            public int Start { get; set; }
            public int Length { get; set; }
            public bool IsSingle { get; set; }
            public bool IsMulti { get; set; }
            public string SourceFile { get; set; }
            public int LineNumber { get; set; }
            /// <summary>
            /// Start is a 1-based column; both values must be positive for DAT slicing.
            /// </summary>
            public bool HasDatLayout { get { return Start > 0 && Length > 0; } }
            public List<string> SpssNames { get; private set; }
            public bool DataValueChecksAvailable { get; set; }
            public List<string> DefinedCodes { get; private set; }
            public Dictionary<string, string> AnswerLabels { get; private set; }
            public List<AnswerLabelConflict> AnswerLabelConflicts { get; private set; }
            /// <summary>
            /// Normalized copies of DefinedCodes for lookups; ParseVar adds to both lists together.
            /// </summary>
            public HashSet<string> NormalizedDefinedCodes { get; private set; }
            /// <summary>
            /// Settable because each data scan replaces it with its own table. Keys are normalized
            /// codes and values are row counts; for multi variables, a count is the number of rows
            /// with that position set.
            /// </summary>
            public Dictionary<string, int> ObservedCodes { get; set; }
        }

        /// <summary>
        /// Records a later label that differs from the first one stored for the same selector key,
        /// with the 1-based line of the later label.
        /// </summary>
        private sealed class AnswerLabelConflict
        {
            public string Code { get; set; }
            public string FirstLabel { get; set; }
            public string ConflictingLabel { get; set; }
            public int LineNumber { get; set; }
        }

        /// <summary>
        /// Output of BuildJobContext read by ScanJob; the line indexes are 0-based positions in the
        /// same SplitLines array.
        /// </summary>
        private sealed class JobContext
        {
            public JobContext()
            {
                MacroNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                GeneratedVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                DefvarLineIndexes = new HashSet<int>();
                TextLineIndexes = new HashSet<int>();
            }

            public HashSet<string> MacroNames { get; private set; }
            public HashSet<string> GeneratedVariables { get; private set; }
            public HashSet<int> DefvarLineIndexes { get; private set; }
            public HashSet<int> TextLineIndexes { get; private set; }
        }
    }
}
