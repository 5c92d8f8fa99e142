/*
 * Implements the Aurora plugin contract and routes each PerformPluginAction call by method name.
 * The names processVAR, ensureDAT and buildSavValueProfile, compared case-insensitively, run on
 * the caller's thread without any UI; any other name opens Form1 as a modal dialog, on a dedicated
 * STA thread when the caller is not already STA. The headless paths load an SPSSConnectorClass
 * from XML that sits beside the VAR file or is named explicitly. With it they either parse the VAR
 * file, decide whether the DAT export is current and rebuild it from the SAV file, or scan the SAV
 * file to build a JSON profile of the values seen in it. Results come back as string lists, and
 * ensureDAT and buildSavValueProfile put "OK" or "ERR" first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
using SpssLib.DataReader;
using SpssLib.SpssDataset;

namespace SPSSConnector
{
    public sealed class SpssPlugin : Aurora.Runtime.IPlugin
    {
        /// <summary>
        /// Holds the dialog results from the most recent UI call; it is replaced on every such
        /// call, so it never carries data from one call to the next.
        /// </summary>
        private List<string> _pluginResults;

        public string Name
        {
            get { return Aurora.Runtime.PluginLocalizationService.T(typeof(SpssPlugin).Assembly, "plugin.name", "SPSS Connector Plugin"); }
        }

        public string InternalName
        {
            get { return "SPSSConnector"; }
        }

        public string Version
        {
            get
            {
                // The version is parsed from the executing assembly's full display name rather
                // than read from a file attribute.
                AssemblyName name = new AssemblyName(Assembly.GetExecutingAssembly().FullName);
                return name.Version.ToString();
            }
        }

        public string Description
        {
            get { return Aurora.Runtime.PluginLocalizationService.T(typeof(SpssPlugin).Assembly, "plugin.description", "Plugin for importing and syncing Aurora files with SPSS"); }
        }

        /// <summary>
        /// The headless names are checked before the apartment test, so those actions never create
        /// a thread or show a form.
        /// </summary>
        public List<string> PerformPluginAction(string methodName, string[] pars)
        {
            if (string.Equals(methodName, "processVAR", StringComparison.OrdinalIgnoreCase))
            {
                return ProcessVarWithoutDialog(pars);
            }

            if (string.Equals(methodName, "ensureDAT", StringComparison.OrdinalIgnoreCase))
            {
                return EnsureDatWithoutDialog(pars);
            }

            if (string.Equals(methodName, "buildSavValueProfile", StringComparison.OrdinalIgnoreCase))
            {
                return BuildSavValueProfileWithoutDialog(pars);
            }

            // Windows Forms dialogs need a single-threaded apartment, so an STA caller shows the
            // dialog directly.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                return PerformPluginActionOnCurrentThread(methodName, pars);
            }

            List<string> results = null;
            ExceptionDispatchInfo exceptionInfo = null;
            // Results and any exception are written into locals captured by this delegate, and
            // Join blocks the caller until the dialog closes, so both are set before they are
            // read.
            Thread uiThread = new Thread(delegate()
            {
                try
                {
                    results = PerformPluginActionOnCurrentThread(methodName, pars);
                }
                catch (Exception ex)
                {
                    // Capturing keeps the original stack trace, so the exception rethrown on the
                    // caller's thread reads as if it were raised there.
                    exceptionInfo = ExceptionDispatchInfo.Capture(ex);
                }
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            // A background thread will not keep the process alive if the host exits while the
            // dialog is open.
            uiThread.IsBackground = true;
            uiThread.Start();
            uiThread.Join();

            if (exceptionInfo != null)
            {
                exceptionInfo.Throw();
            }

            // If the dialog produced null, an empty list is returned so callers never see null.
            return results ?? new List<string>();
        }

        private List<string> PerformPluginActionOnCurrentThread(string methodName, string[] pars)
        {
            _pluginResults = new List<string>();

            using (Form1 form_UI = new Form1(methodName, pars))
            {
                form_UI.ShowDialog();
                // Results are read after ShowDialog returns but before the using block disposes
                // the form.
                _pluginResults = form_UI.getResults();
            }

            return _pluginResults;
        }

        /// <summary>
        /// Expects pars[0] as the VAR path and pars[1] as the DAT path; with fewer it returns an
        /// empty list with no ERR marker. The XML path swaps only the extension, so
        /// "C:\d\survey.var" becomes "C:\d\survey.XML". There is no try/catch, so load or parse
        /// exceptions reach the caller.
        /// </summary>
        private static List<string> ProcessVarWithoutDialog(string[] pars)
        {
            List<string> results = new List<string>();
            if (pars == null || pars.Length < 2)
            {
                return results;
            }

            string varFileName = pars[0];
            string datFileName = pars[1];
            string xmlFileName = Path.ChangeExtension(varFileName, ".XML");
            SPSSConnectorClass sc = LoadConnectorFromXml(xmlFileName);
            results.AddRange(sc.parseVAR(varFileName, datFileName, Helpers.VarModes.text));
            return results;
        }

        private static List<string> EnsureDatWithoutDialog(string[] pars)
        {
            List<string> results = new List<string>();
            if (pars == null || pars.Length < 2)
            {
                results.Add("ERR");
                results.Add("ensureDAT requires VAR and DAT paths.");
                return results;
            }

            string varFileName = pars[0];
            string datFileName = pars[1];

            try
            {
                string xmlFileName = Path.ChangeExtension(varFileName, ".XML");
                SPSSConnectorClass connector = LoadConnectorFromXml(xmlFileName);
                // A true result is treated as a metadata change: it blocks the "current" shortcut,
                // forces an XML save and a DAT rebuild, and selects the
                // "rebuilt-from-normalized-metadata" status.
                bool normalized = connector.NormalizeVariableMetadata();
                string savFileName = connector.savName;

                // A blank savName falls back to the VAR name with a .sav extension, and a relative
                // savName is resolved against the VAR file's folder.
                if (string.IsNullOrWhiteSpace(savFileName))
                {
                    savFileName = Path.ChangeExtension(varFileName, ".sav");
                }
                else if (!Path.IsPathRooted(savFileName))
                {
                    savFileName = Path.Combine(Path.GetDirectoryName(varFileName) ?? string.Empty, savFileName);
                }

                if (!File.Exists(savFileName))
                {
                    results.Add("ERR");
                    results.Add("SAV file not found: " + savFileName);
                    return results;
                }

                // The SAV date and fingerprint are compared with the values stored in the XML to
                // detect a SAV that changed after the last sync.
                string savDateTime = connector.extractSPSSSavDate(savFileName);
                string savFingerprint = connector.buildSAVFingerprint(savFileName);
                // All existence, size, age and width checks use the path with a .dat extension, so
                // "out.txt" is checked as "out.dat".
                string expectedDatFileName = Path.ChangeExtension(datFileName, ".dat");
                bool datExists = File.Exists(expectedDatFileName);
                bool datHasData = HasData(expectedDatFileName);
                bool xmlMetadataChanged = !string.Equals(connector.savDate ?? string.Empty, savDateTime ?? string.Empty, StringComparison.Ordinal);
                bool savFingerprintMissing = string.IsNullOrWhiteSpace(connector.savFingerprint);
                bool savFingerprintChanged = !string.Equals(connector.savFingerprint ?? string.Empty, savFingerprint ?? string.Empty, StringComparison.Ordinal);
                // Null stored values compare as empty strings, and a missing fingerprint counts as
                // a mismatch even when the dates agree.
                bool xmlMetadataMismatch = xmlMetadataChanged || savFingerprintMissing || savFingerprintChanged;
                // Both timestamp checks compare UTC write times and are false when the DAT file is
                // absent.
                bool datOlderThanSav = datExists && File.GetLastWriteTimeUtc(expectedDatFileName) < File.GetLastWriteTimeUtc(savFileName);
                bool datOlderThanXml = datExists && File.Exists(xmlFileName) && File.GetLastWriteTimeUtc(expectedDatFileName) < File.GetLastWriteTimeUtc(xmlFileName);
                // The layout check reads the DAT file only when it exists and is non-empty.
                bool datWidthMismatch = datExists && datHasData && !DatMatchesExpectedRecordWidth(expectedDatFileName, connector);

                // The shortcut needs every check to pass; any single failure leads to a rebuild.
                if (datExists && datHasData && !xmlMetadataMismatch && !datOlderThanSav && !datOlderThanXml && !normalized && !datWidthMismatch)
                {
                    results.Add("OK");
                    results.Add(expectedDatFileName);
                    results.Add("current");
                    return results;
                }

                // Formats are resynced, and the new date and fingerprint stored, only when the SAV
                // side changed. The XML is then saved for those cases and also after
                // normalization, so the next call sees matching values.
                if (xmlMetadataMismatch || datOlderThanSav)
                {
                    connector.syncFormatsFromSAV(savFileName);
                    connector.savDate = savDateTime;
                    connector.savFingerprint = savFingerprint;
                }

                if (xmlMetadataMismatch || datOlderThanSav || normalized)
                {
                    connector.saveXML(xmlFileName);
                }

                // The DAT is rebuilt from the original datFileName argument, with no progress
                // reporter.
                connector.saveDAT(savFileName, datFileName, (IProgress<int>)null);
                // A rebuild that leaves a missing or zero-length file is reported as an error
                // instead of as success.
                if (!HasData(expectedDatFileName))
                {
                    results.Add("ERR");
                    results.Add("DAT rebuild produced an empty file: " + expectedDatFileName);
                    return results;
                }

                results.Add("OK");
                results.Add(expectedDatFileName);
                // Status order is SAV change first, then normalization, then width mismatch, else
                // "rebuilt-from-xml". For example, a missing DAT with matching metadata yields
                // "rebuilt-from-xml".
                results.Add(xmlMetadataMismatch || datOlderThanSav ? "rebuilt-from-sav" : normalized ? "rebuilt-from-normalized-metadata" : datWidthMismatch ? "rebuilt-from-layout-mismatch" : "rebuilt-from-xml");
                return results;
            }
            catch (Exception ex)
            {
                // Any exception, including a failure to read or deserialize the XML, becomes an
                // ERR entry holding only the message.
                results.Add("ERR");
                results.Add(ex.Message);
                return results;
            }
        }

        /// <summary>
        /// pars[0] is the VAR path, and an optional non-blank pars[1] replaces the XML path that
        /// would otherwise be derived from it. On success the second entry is the JSON profile.
        /// </summary>
        private static List<string> BuildSavValueProfileWithoutDialog(string[] pars)
        {
            List<string> results = new List<string>();
            if (pars == null || pars.Length == 0 || string.IsNullOrWhiteSpace(pars[0]))
            {
                results.Add("ERR");
                results.Add("buildSavValueProfile requires a VAR path.");
                return results;
            }

            try
            {
                string varFileName = pars[0];
                string xmlFileName = pars.Length > 1 && !string.IsNullOrWhiteSpace(pars[1])
                    ? pars[1]
                    : Path.ChangeExtension(varFileName, ".XML");

                if (!File.Exists(xmlFileName))
                {
                    results.Add("ERR");
                    results.Add("SPSS Connector XML file not found: " + xmlFileName);
                    return results;
                }

                SPSSConnectorClass connector = LoadConnectorFromXml(xmlFileName);
                if (string.IsNullOrWhiteSpace(connector.savName))
                {
                    results.Add("ERR");
                    results.Add("SPSS Connector XML does not define savName: " + xmlFileName);
                    return results;
                }

                // A relative savName is resolved here against the XML file's folder, not the VAR
                // file's.
                string savFileName = ResolveSavPath(xmlFileName, connector.savName);
                if (!File.Exists(savFileName))
                {
                    results.Add("ERR");
                    results.Add("SAV file not found: " + savFileName);
                    return results;
                }

                SavValueProfile profile = BuildSavValueProfile(connector, savFileName);
                // MaxJsonLength is raised to int.MaxValue so the serializer's length limit does
                // not reject a large profile.
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                results.Add("OK");
                results.Add(serializer.Serialize(profile));
                return results;
            }
            catch (Exception ex)
            {
                results.Add("ERR");
                results.Add(ex.Message);
                return results;
            }
        }

        /// <summary>
        /// For example, an XML at "C:\p\s.XML" with savName "data.sav" gives "C:\p\data.sav", and a
        /// rooted savName is returned unchanged.
        /// </summary>
        private static string ResolveSavPath(string xmlFileName, string savName)
        {
            string savFileName = savName;
            if (!Path.IsPathRooted(savFileName))
            {
                savFileName = Path.Combine(Path.GetDirectoryName(xmlFileName) ?? string.Empty, savFileName);
            }

            return savFileName;
        }

        /// <summary>
        /// Collects the names of used variables, matches them to SAV variables case-insensitively,
        /// then makes one streaming pass over the records and counts each distinct formatted value
        /// per variable.
        /// </summary>
        private static SavValueProfile BuildSavValueProfile(SPSSConnectorClass connector, string savPath)
        {
            connector.NormalizeVariableMetadata();

            SavValueProfile profile = new SavValueProfile
            {
                SavPath = savPath,
                Variables = new List<SavVariableProfile>()
            };

            // Case-insensitive, so names that differ only by case are profiled once.
            HashSet<string> profiledNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (varAT variable in connector.varsAT)
            {
                if (variable != null && variable.used && !string.IsNullOrWhiteSpace(variable.name))
                {
                    profiledNames.Add(variable.name);
                }
            }

            // The file is opened read-only with sharing for read, write and delete, so another
            // process may keep it open, and the 1 MiB buffer with sequential scan suits a single
            // forward pass.
            using (FileStream fileStream = new FileStream(savPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1048576, FileOptions.SequentialScan))
            using (SpssReader reader = new SpssReader(fileStream))
            {
                // If the SAV file holds names that differ only by case, the later one wins.
                Dictionary<string, Variable> variablesByName = new Dictionary<string, Variable>(StringComparer.InvariantCultureIgnoreCase);
                foreach (Variable variable in reader.Variables)
                {
                    variablesByName[variable.Name] = variable;
                }

                Dictionary<string, SavVariableProfile> profilesByName = new Dictionary<string, SavVariableProfile>(StringComparer.InvariantCultureIgnoreCase);

                // Names absent from the SAV file are skipped silently, and the output order
                // follows the HashSet's enumeration order, which the collection does not specify.
                foreach (string profiledName in profiledNames)
                {
                    Variable variable;
                    if (!variablesByName.TryGetValue(profiledName, out variable))
                    {
                        continue;
                    }

                    SavVariableProfile variableProfile = CreateSavVariableProfile(variable);
                    profilesByName[profiledName] = variableProfile;
                    profile.Variables.Add(variableProfile);
                }

                foreach (Record record in reader.Records)
                {
                    // Every record is counted, even when no variable was matched.
                    profile.RowCount++;
                    foreach (KeyValuePair<string, SavVariableProfile> entry in profilesByName)
                    {
                        Variable variable = variablesByName[entry.Key];
                        string rawValue = FormatSpssValue(record.GetValue(variable));
                        // Null and blank values are not counted, so ObservedValues holds only
                        // non-empty values.
                        if (string.IsNullOrWhiteSpace(rawValue))
                        {
                            continue;
                        }

                        // Keys compare case-insensitively, so "a" and "A" share one count.
                        entry.Value.ObservedValues[rawValue] = entry.Value.ObservedValues.ContainsKey(rawValue) ? entry.Value.ObservedValues[rawValue] + 1 : 1;
                    }
                }
            }

            return profile;
        }

        private static SavVariableProfile CreateSavVariableProfile(Variable variable)
        {
            SavVariableProfile profile = new SavVariableProfile
            {
                Name = variable.Name,
                Label = variable.Label,
                Type = variable.Type.ToString(),
                ObservedValues = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase),
                ValueLabels = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase),
                MissingValues = new List<string>()
            };

            // Label keys use the same number formatting as observed values, so a label for 1.0 is
            // stored under "1" and lines up with an observed "1".
            foreach (KeyValuePair<double, string> entry in variable.ValueLabels)
            {
                profile.ValueLabels[FormatSpssNumber(entry.Key)] = entry.Value;
            }

            // Missing values are formatted the same way, so they can be matched against
            // ObservedValues keys.
            for (int i = 0; i < variable.MissingValues.Length; i++)
            {
                profile.MissingValues.Add(FormatSpssNumber(variable.MissingValues[i]));
            }

            return profile;
        }

        /// <summary>
        /// Returns an empty string for null and the canonical number text for anything convertible
        /// to double. Anything else comes back as trimmed invariant-culture text, so a string cell
        /// " 07" becomes "7".
        /// </summary>
        private static string FormatSpssValue(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            double numericValue;
            if (TryConvertSpssValueToDouble(value, out numericValue))
            {
                return FormatSpssNumber(numericValue);
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>
        /// A value within 1e-10 of a whole number prints as that integer, so 3.00000000001 gives
        /// "3". Otherwise up to 15 decimals are kept without trailing zeros, so 2.5 gives "2.5".
        /// </summary>
        private static string FormatSpssNumber(double value)
        {
            double rounded = Math.Round(value);
            if (Math.Abs(value - rounded) < 1e-10)
            {
                return rounded.ToString(CultureInfo.InvariantCulture);
            }

            return value.ToString("0.###############", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tries IConvertible with the invariant culture first and swallows its exceptions, then
        /// invariant parsing of the text, then parsing in the current culture; result stays 0 when
        /// all three fail.
        /// </summary>
        private static bool TryConvertSpssValueToDouble(object value, out double result)
        {
            result = 0;
            if (value == null)
            {
                return false;
            }

            IConvertible convertible = value as IConvertible;
            if (convertible != null)
            {
                try
                {
                    result = convertible.ToDouble(CultureInfo.InvariantCulture);
                    return true;
                }
                catch
                {
                }
            }

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
        }

        private static bool HasData(string fileName)
        {
            // A zero-length file counts as having no data, the same as a missing one.
            return File.Exists(fileName) && new FileInfo(fileName).Length > 0;
        }

        /// <summary>
        /// Returns true, meaning no mismatch, when no width can be computed, the file is missing,
        /// or the file is empty. Only the first line is measured; ReadLine drops the line break, so
        /// used widths 3, 5 and 2 require exactly 10 characters.
        /// </summary>
        private static bool DatMatchesExpectedRecordWidth(string datFileName, SPSSConnectorClass connector)
        {
            int expectedWidth = GetExpectedRecordWidth(connector);
            if (expectedWidth <= 0 || string.IsNullOrWhiteSpace(datFileName) || !File.Exists(datFileName))
            {
                return true;
            }

            // Code page 1250 is used unless a byte-order mark selects another encoding, because
            // the last argument enables BOM detection.
            using (StreamReader reader = new StreamReader(datFileName, Encoding.GetEncoding(1250), true))
            {
                string firstLine = reader.ReadLine();
                return firstLine == null || firstLine.Length == expectedWidth;
            }
        }

        /// <summary>
        /// Sums fieldWidth over used variables only, counting negative widths as 0; a null
        /// connector or list gives 0, which disables the width check.
        /// </summary>
        private static int GetExpectedRecordWidth(SPSSConnectorClass connector)
        {
            if (connector == null || connector.varsAT == null)
            {
                return 0;
            }

            int width = 0;
            foreach (varAT variable in connector.varsAT)
            {
                if (variable == null || !variable.used)
                {
                    continue;
                }

                width += Math.Max(0, variable.fieldWidth);
            }

            return width;
        }

        /// <summary>
        /// The root element is renamed by plain text replacement, so XML whose root is
        /// SPSSConnector deserializes into SPSSConnectorClass. The replacement applies wherever the
        /// exact text appears in the file.
        /// </summary>
        private static SPSSConnectorClass LoadConnectorFromXml(string xmlFileName)
        {
            string xmlContent = File.ReadAllText(xmlFileName);
            xmlContent = xmlContent.Replace("SPSSConnector xmlns", "SPSSConnectorClass xmlns");
            xmlContent = xmlContent.Replace("</SPSSConnector>", "</SPSSConnectorClass>");

            XmlSerializer serializer = new XmlSerializer(typeof(SPSSConnectorClass));
            using (StringReader reader = new StringReader(xmlContent))
            {
                return (SPSSConnectorClass)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Serialized to JSON as-is, so property names become the JSON keys read by the caller.
        /// </summary>
        private sealed class SavValueProfile
        {
            public string SavPath { get; set; }
            public int RowCount { get; set; }
            public List<SavVariableProfile> Variables { get; set; }
        }

        private sealed class SavVariableProfile
        {
            public string Name { get; set; }
            public string Label { get; set; }
            public string Type { get; set; }
            /// <summary>
            /// Maps each formatted value to the number of rows in which it appeared.
            /// </summary>
            public Dictionary<string, int> ObservedValues { get; set; }
            public Dictionary<string, string> ValueLabels { get; set; }
            public List<string> MissingValues { get; set; }
        }
    }
}
