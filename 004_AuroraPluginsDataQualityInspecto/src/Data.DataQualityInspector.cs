/*
 * Plain data carriers for a data-quality inspection. A request describes the project's file paths,
 * in-memory file texts, data source, optional SAV value profile, mode and ignore rules. A report
 * echoes those inputs and adds scan counts and the list of issues found. The SAV profile records,
 * for each variable, its observed values, value labels and missing values. Every constructor fills
 * its collections, so a newly built object can have items added without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aurora.Plugins.DataQualityInspector
{
    public sealed class DataQualityInspectionRequest
    {
        public DataQualityInspectionRequest()
        {
            // Starts with an empty rule list and the DatFromJob source kind, so a request built in
            // code or deserialized from JSON without these fields still has usable values.
            IgnoreRules = new List<DataQualityIgnoreRule>();
            DataSourceKind = DataQualityDataSourceKind.DatFromJob;
        }

        public string ProjectRoot { get; set; }
        public string ProjectName { get; set; }
        public string JobPath { get; set; }
        public string VarPath { get; set; }
        public string DatPath { get; set; }
        public string ConnectorXmlPath { get; set; }
        public string SavPath { get; set; }
        public string CurrentJobText { get; set; }
        public string CurrentVarText { get; set; }
        public string CurrentDatText { get; set; }
        public DataQualityDataSourceKind DataSourceKind { get; set; }
        public DataQualitySavValueProfile SavValueProfile { get; set; }
        public DataQualityInspectionMode Mode { get; set; }
        public List<DataQualityIgnoreRule> IgnoreRules { get; set; }
    }

    public sealed class DataQualityInspectionReport
    {
        public DataQualityInspectionReport()
        {
            Issues = new List<DataQualityIssue>();
            // This is local time, taken when the object is built. For a report deserialized from
            // JSON, the value is replaced whenever the JSON carries GeneratedAt.
            GeneratedAt = DateTime.Now;
        }

        public string ProjectRoot { get; set; }
        public string ProjectName { get; set; }
        public string JobPath { get; set; }
        public string VarPath { get; set; }
        public string DatPath { get; set; }
        public string ConnectorXmlPath { get; set; }
        public string SavPath { get; set; }
        public DataQualityDataSourceKind DataSourceKind { get; set; }
        public DataQualityInspectionMode Mode { get; set; }
        public DateTime GeneratedAt { get; set; }
        public int ScannedRows { get; set; }
        public int ScannedVariables { get; set; }
        public int IgnoredCount { get; set; }
        public List<DataQualityIssue> Issues { get; set; }

        /// <summary>
        /// The severity counts are recalculated on every read by scanning Issues, so they always
        /// match the current list. They throw if Issues has been set to null.
        /// </summary>
        public int ErrorCount { get { return Issues.Count(item => item.Severity == DataQualitySeverity.Error); } }
        public int WarningCount { get { return Issues.Count(item => item.Severity == DataQualitySeverity.Warning); } }
        public int InfoCount { get { return Issues.Count(item => item.Severity == DataQualitySeverity.Info); } }
    }

    public sealed class DataQualityIssue
    {
        public DataQualityIssue()
        {
            ExampleValues = new List<string>();
            DefinedCodes = new List<string>();
        }

        public string Id { get; set; }
        public DataQualitySeverity Severity { get; set; }
        public string VariableName { get; set; }
        public string IssueType { get; set; }
        public string Message { get; set; }
        public int Occurrences { get; set; }
        public List<string> ExampleValues { get; set; }
        public List<string> DefinedCodes { get; set; }
        public string Suggestion { get; set; }
        public string SourceFile { get; set; }
        public int SourceLine { get; set; }
    }

    public sealed class DataQualitySavValueProfile
    {
        public DataQualitySavValueProfile()
        {
            Variables = new List<DataQualitySavVariableProfile>();
        }

        public string SavPath { get; set; }
        public int RowCount { get; set; }
        public List<DataQualitySavVariableProfile> Variables { get; set; }
    }

    public sealed class DataQualitySavVariableProfile
    {
        public DataQualitySavVariableProfile()
        {
            // Keys ignore case, so the values "a" and "A" fall into one entry, and adding both
            // with Add throws for a duplicate key.
            ObservedValues = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            ValueLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            MissingValues = new List<string>();
        }

        public string Name { get; set; }
        public string Label { get; set; }
        public string Type { get; set; }
        public Dictionary<string, int> ObservedValues { get; set; }
        public Dictionary<string, string> ValueLabels { get; set; }
        public List<string> MissingValues { get; set; }
    }

    public sealed class DataQualityIgnoreRule
    {
        public DataQualityIgnoreRule()
        {
            // Rules are enabled by default, so a rule given in JSON without an Enabled field takes
            // effect.
            Enabled = true;
        }

        public bool Enabled { get; set; }
        public string IssueType { get; set; }
        public string VariableName { get; set; }
        public string ExampleValue { get; set; }
        public string SourceFile { get; set; }
    }
}
