/*
 * Turns one XML job payload into a list of calculated table XML strings. The constructor checks
 * whether the payload already contains a CALCULATED_TABLES marker: if so it parses the tables at
 * once, otherwise it only asks native code for a table count. GetCalculatedContents then returns
 * the parsed list, or calls the native bulk manifest export and parses its result. It falls back
 * to a per-table loop when that export is missing or fails with a COM error. Progress and timings
 * go to the static DiagnosticSink.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace Aurora.Host
{
    public class AuroraInterop
    {
        /// <summary>
        /// Static, so one sink serves every instance. While it is null, all diagnostics are
        /// dropped.
        /// </summary>
        internal static Action<string> DiagnosticSink;

        private readonly string _xml;
        private readonly int _tablesCount;
        private readonly IList<string> _preCalculatedContents;

        /// <summary>
        /// Throws ArgumentException for null or empty XML. A native count failure or malformed
        /// manifest XML also throws from here, so no instance exists in those cases.
        /// </summary>
        public AuroraInterop(string xml)
        {
            var sw = Stopwatch.StartNew();

            if (string.IsNullOrEmpty(xml))
            {
                throw new ArgumentException("XML payload is required.", "xml");
            }

            _xml = xml;
            // The marker test matches a substring anywhere in the text, while the parser reads
            // only TABLE children of a root CALCULATED_TABLES element. A payload with the marker
            // under a different root therefore gets an empty list and a count of 0.
            if (LooksLikeCalculatedTablesManifest(_xml))
            {
                _preCalculatedContents = ParseCalculatedTables(_xml);
                _tablesCount = _preCalculatedContents.Count;
            }
            else
            {
                _tablesCount = NativeMethods.CountTables(_xml);
            }

            sw.Stop();
            WriteDiagnostic(string.Format(
                "AuroraInterop ctor: preCalculated={0}, tables={1}, elapsedMs={2}.",
                _preCalculatedContents != null,
                _tablesCount,
                sw.ElapsedMilliseconds));
        }

        /// <summary>
        /// Returns the value cached by the constructor. In manifest mode that is the number of
        /// non-empty TABLE nodes, not a native count.
        /// </summary>
        public int CountTables()
        {
            return _tablesCount;
        }

        /// <summary>
        /// tableNumber goes to native code unchanged, and the legacy loop passes 0 to count-1. Only
        /// COMException from the calculation step is caught. A failure in GetTableXml, or an
        /// HRESULT that ThrowExceptionForHR maps to another exception type (such as
        /// OutOfMemoryException), propagates to the caller.
        /// </summary>
        public string GetCalculatedContent(int tableNumber)
        {
            var tableXml = NativeMethods.GetTableXml(_xml, tableNumber);
            if (string.IsNullOrEmpty(tableXml))
            {
                return null;
            }

            try
            {
                return NativeMethods.GetCalculatedTableXml(tableXml);
            }
            catch (COMException ex)
            {
                DumpFailedTableXml(tableNumber, tableXml);
                WriteDiagnostic(string.Format(
                    "GetCalculatedContent: table {0} calculation failed with 0x{1:X8}; using raw table XML.",
                    tableNumber,
                    ex.ErrorCode));
                // On failure the raw, uncalculated table XML is returned as if it were calculated.
                // Only the diagnostic and the dumped file show the difference.
                return tableXml;
            }
        }

        public IList<string> GetCalculatedContents()
        {
            // The same cached list instance is returned on every call, so changes a caller makes
            // to it persist. The native path builds a new list each time.
            if (_preCalculatedContents != null)
            {
                WriteDiagnostic(string.Format(
                    "GetCalculatedContents: using pre-calculated manifest with {0} tables.",
                    _preCalculatedContents.Count));
                return _preCalculatedContents;
            }

            try
            {
                var sw = Stopwatch.StartNew();
                var manifestXml = NativeMethods.GetCalculatedTablesXml(_xml);
                sw.Stop();

                var sw2 = Stopwatch.StartNew();
                var result = ParseCalculatedTables(manifestXml);
                sw2.Stop();

                WriteDiagnostic(string.Format(
                    "GetCalculatedContents: native manifest path. getManifestMs={0}, parseMs={1}, tables={2}.",
                    sw.ElapsedMilliseconds,
                    sw2.ElapsedMilliseconds,
                    result.Count));
                return result;
            }
            catch (EntryPointNotFoundException)
            {
                WriteDiagnostic("GetCalculatedContents: native manifest entry point missing, using legacy per-table path.");
                return GetCalculatedContentsLegacy();
            }
            catch (COMException ex)
            {
                WriteDiagnostic(string.Format(
                    "GetCalculatedContents: native manifest path failed with 0x{0:X8}, using legacy per-table path.",
                    ex.ErrorCode));
                return GetCalculatedContentsLegacy();
            }
        }

        private static bool LooksLikeCalculatedTablesManifest(string xml)
        {
            return !string.IsNullOrEmpty(xml)
                && xml.IndexOf("<CALCULATED_TABLES", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Null or empty results are skipped, so the list can be shorter than _tablesCount and its
        /// positions stop matching table indexes. For example, with 3 tables where table 1 yields
        /// nothing, the list holds tables 0 and 2 at positions 0 and 1.
        /// </summary>
        private IList<string> GetCalculatedContentsLegacy()
        {
            var sw = Stopwatch.StartNew();
            var calculatedXmlList = new List<string>(_tablesCount);
            for (int index = 0; index < _tablesCount; index++)
            {
                var content = this.GetCalculatedContent(index);
                if (!string.IsNullOrEmpty(content))
                {
                    calculatedXmlList.Add(content);
                }
            }

            sw.Stop();
            WriteDiagnostic(string.Format(
                "GetCalculatedContentsLegacy: totalMs={0}, tables={1}.",
                sw.ElapsedMilliseconds,
                calculatedXmlList.Count));

            return calculatedXmlList;
        }

        private static void WriteDiagnostic(string message)
        {
            // The field is copied to a local first, so another thread clearing it between the
            // check and the call cannot cause a NullReferenceException.
            var sink = DiagnosticSink;
            if (sink != null)
            {
                sink(message);
            }
        }

        /// <summary>
        /// LoadXml throws on malformed input. InnerText joins the text of all descendants, so table
        /// XML stored as escaped text or CDATA comes back as a markup string. Empty TABLE nodes are
        /// dropped.
        /// </summary>
        private static IList<string> ParseCalculatedTables(string manifestXml)
        {
            var result = new List<string>();

            if (string.IsNullOrEmpty(manifestXml))
            {
                return result;
            }

            var document = new XmlDocument();
            document.LoadXml(manifestXml);

            var tableNodes = document.SelectNodes("/CALCULATED_TABLES/TABLE");
            if (tableNodes == null)
            {
                return result;
            }

            foreach (XmlNode tableNode in tableNodes)
            {
                if (!string.IsNullOrEmpty(tableNode.InnerText))
                {
                    result.Add(tableNode.InnerText);
                }
            }

            return result;
        }

        /// <summary>
        /// Files go under LocalApplicationData\Aurora\AuroraDiagnostics. Each name is a 3-digit
        /// zero-padded table number plus local time to the millisecond, so a second failure of the
        /// same table within one millisecond overwrites the first. All errors are swallowed so the
        /// dump cannot interrupt the fallback.
        /// </summary>
        private static void DumpFailedTableXml(int tableNumber, string tableXml)
        {
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Aurora", "AuroraDiagnostics");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(
                    dir,
                    string.Format("table_{0:000}_{1:yyyyMMdd_HHmmss_fff}.xml", tableNumber, DateTime.Now));
                File.WriteAllText(path, tableXml);
            }
            catch
            {
            }
        }

        private static class NativeMethods
        {
            /// <summary>
            /// Marshal.ThrowExceptionForHR throws only for failure HRESULTs (negative values), and
            /// success codes pass through. This same check guards every wrapper below.
            /// </summary>
            internal static int CountTables(string xmlData)
            {
                int tableCount;
                Marshal.ThrowExceptionForHR(CallCountTables(xmlData, out tableCount));
                return tableCount;
            }

            internal static string GetTableXml(string xmlData, int tableIndex)
            {
                IntPtr result;
                Marshal.ThrowExceptionForHR(CallGetTableXml(xmlData, tableIndex, out result));
                // The returned BSTR is converted and freed at once. A null pointer becomes a null
                // string.
                return ConvertBstrToString(result);
            }

            internal static string GetCalculatedTableXml(string tableXml)
            {
                IntPtr result;
                Marshal.ThrowExceptionForHR(CallGetCalculatedTableXml(tableXml, out result));
                return ConvertBstrToString(result);
            }

            internal static string GetCalculatedTablesXml(string xmlData)
            {
                IntPtr result;
                Marshal.ThrowExceptionForHR(CallGetCalculatedTablesXml(xmlData, out result));
                return ConvertBstrToString(result);
            }

            private static class ReleaseNativeMethods
            {
                private const string XmlDll = "Aurora.Xml.dll";
                private const string CalculationDll = "Aurora.Calculation.dll";

                [DllImport(XmlDll, EntryPoint = "_AuroraXmlCountTables@8", ExactSpelling = true,
                    CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                internal static extern int AuroraXmlCountTables(
                    string xmlData,
                    out int tableCount);

                [DllImport(XmlDll, EntryPoint = "_AuroraXmlGetTableXml@12", ExactSpelling = true,
                    CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                internal static extern int AuroraXmlGetTableXml(
                    string xmlData,
                    int tableIndex,
                    out IntPtr tableXml);

                [DllImport(XmlDll, EntryPoint = "_AuroraXmlGetCalculatedTablesXml@8", ExactSpelling = true,
                    CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                internal static extern int AuroraXmlGetCalculatedTablesXml(
                    string xmlData,
                    out IntPtr calculatedTablesXml);

                [DllImport(CalculationDll, EntryPoint = "_AuroraCalcGetCalcTableXml@8", ExactSpelling = true,
                    CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                internal static extern int AuroraCalcGetCalcTableXml(
                    string tableXml,
                    out IntPtr calculatedTableXml);
            }

            private static int CallCountTables(string xmlData, out int tableCount)
            {
                return AuroraInterop.NativeMethods.ReleaseNativeMethods.AuroraXmlCountTables(xmlData, out tableCount);
            }

            private static int CallGetTableXml(string xmlData, int tableIndex, out IntPtr tableXml)
            {
                return AuroraInterop.NativeMethods.ReleaseNativeMethods.AuroraXmlGetTableXml(xmlData, tableIndex, out tableXml);
            }

            private static int CallGetCalculatedTablesXml(string xmlData, out IntPtr calculatedTablesXml)
            {
                return AuroraInterop.NativeMethods.ReleaseNativeMethods.AuroraXmlGetCalculatedTablesXml(xmlData, out calculatedTablesXml);
            }

            private static int CallGetCalculatedTableXml(string tableXml, out IntPtr calculatedTableXml)
            {
                return AuroraInterop.NativeMethods.ReleaseNativeMethods.AuroraCalcGetCalcTableXml(tableXml, out calculatedTableXml);
            }

            /// <summary>
            /// Takes ownership of the BSTR. The finally block frees it even if conversion throws,
            /// so the pointer must not be used again after this call.
            /// </summary>
            private static string ConvertBstrToString(IntPtr value)
            {
                if (value == IntPtr.Zero)
                {
                    return null;
                }

                try
                {
                    return Marshal.PtrToStringBSTR(value);
                }
                finally
                {
                    Marshal.FreeBSTR(value);
                }
            }
        }
    }
}
