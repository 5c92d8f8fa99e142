/*
 * Connects the inspector to the Aurora host as a plugin. PerformPluginAction matches the action
 * name without regard to case and sends it to one of three handlers: a health probe, one of three
 * inspection modes, or an HTML or XLSX export. Each reply is a two-item list holding the status
 * "OK" or "ERROR" followed by the payload. An inspection reads a JSON request from the first
 * parameter, settles its mode, runs the shared inspection service and returns the report as JSON.
 * An export takes that report JSON back in. A single serializer and a single service instance
 * serve every call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Script.Serialization;
using Aurora.Runtime;

namespace Aurora.Plugins.DataQualityInspector
{
    public sealed class DataQualityInspectorPlugin : IPlugin
    {
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        private readonly DataQualityInspectionService _inspectionService = new DataQualityInspectionService();

        public string Name
        {
            get { return PluginLocalizationService.T(typeof(DataQualityInspectorPlugin).Assembly, "plugin.name", "Data Quality Inspector"); }
        }

        public string InternalName
        {
            get { return "DataQualityInspector"; }
        }

        public string Description
        {
            get { return PluginLocalizationService.T(typeof(DataQualityInspectorPlugin).Assembly, "plugin.description", "Pre-flight diagnostics for Aurora VAR, DAT and JOB files."); }
        }

        public string Version
        {
            get
            {
                // The version is read from the full name of the executing assembly, so it reflects
                // the assembly that contains this code.
                AssemblyName name = new AssemblyName(Assembly.GetExecutingAssembly().FullName);
                return name.Version.ToString();
            }
        }

        public List<string> PerformPluginAction(string methodName, string[] pars)
        {
            try
            {
                if (string.Equals(methodName, "health", StringComparison.OrdinalIgnoreCase))
                    return Ok("{\"ready\":true}");

                if (string.Equals(methodName, "quickScan", StringComparison.OrdinalIgnoreCase))
                    return Inspect(pars, DataQualityInspectionMode.QuickScan);

                if (string.Equals(methodName, "fullAudit", StringComparison.OrdinalIgnoreCase))
                    return Inspect(pars, DataQualityInspectionMode.FullAudit);

                if (string.Equals(methodName, "beforeRunCheck", StringComparison.OrdinalIgnoreCase))
                    return Inspect(pars, DataQualityInspectionMode.BeforeRunCheck);

                if (string.Equals(methodName, "exportReportHtml", StringComparison.OrdinalIgnoreCase))
                    return Export(pars, true);

                if (string.Equals(methodName, "exportReportXlsx", StringComparison.OrdinalIgnoreCase))
                    return Export(pars, false);

                // Action names that match nothing are reported as ERROR and do not throw.
                return Error("Unknown Data Quality Inspector action: " + methodName);
            }
            catch (Exception ex)
            {
                // Any exception is turned into an ERROR reply carrying its message, including
                // malformed JSON or a failure in the service or exporter, so nothing is thrown
                // back to the host.
                return Error(ex.Message);
            }
        }

        private List<string> Inspect(string[] pars, DataQualityInspectionMode fallbackMode)
        {
            DataQualityInspectionRequest request = DeserializeRequest(pars);
            // The fallback mode is used only when the request leaves Mode as Unknown, except
            // quickScan, which always forces QuickScan. For example, fullAudit with Mode
            // BeforeRunCheck in the JSON runs BeforeRunCheck, while quickScan with that same JSON
            // runs QuickScan.
            if (request.Mode == DataQualityInspectionMode.Unknown && fallbackMode != DataQualityInspectionMode.Unknown)
                request.Mode = fallbackMode;
            else if (string.Equals(fallbackMode.ToString(), "QuickScan", StringComparison.OrdinalIgnoreCase))
                request.Mode = fallbackMode;

            DataQualityInspectionReport report = _inspectionService.Inspect(request);
            return Ok(_serializer.Serialize(report));
        }

        private List<string> Export(string[] pars, bool html)
        {
            // An export needs the report JSON produced by an earlier inspection in the first
            // parameter.
            if (pars == null || pars.Length == 0 || string.IsNullOrWhiteSpace(pars[0]))
                return Error("Report JSON is required.");

            DataQualityInspectionReport report = _serializer.Deserialize<DataQualityInspectionReport>(pars[0]);
            // The second parameter is optional. When it is absent the exporter receives an empty
            // string, not null.
            string outputPath = pars.Length > 1 ? pars[1] : string.Empty;
            string payload = html ? DataQualityReportExporter.ExportHtml(report, outputPath) : DataQualityReportExporter.ExportXlsx(report, outputPath);
            return Ok(payload);
        }

        private DataQualityInspectionRequest DeserializeRequest(string[] pars)
        {
            if (pars == null || pars.Length == 0 || string.IsNullOrWhiteSpace(pars[0]))
                return new DataQualityInspectionRequest { Mode = DataQualityInspectionMode.QuickScan };

            return _serializer.Deserialize<DataQualityInspectionRequest>(pars[0]);
        }

        private static List<string> Ok(string payload)
        {
            // The payload is never null, so the host can always read the second element as a
            // string.
            return new List<string> { "OK", payload ?? string.Empty };
        }

        private static List<string> Error(string message)
        {
            return new List<string> { "ERROR", message ?? string.Empty };
        }
    }
}
