/*
 * Converts an SPSS .sav data file into a fixed-width text data file and writes the companion
 * definition files that describe where each variable sits. Variable metadata (varsAT) and question
 * definitions (defsAT) persist through XML. setColumns lays the used variables end to end into
 * spssColumns. testVAR and parseVAR use that layout to turn [SPSS:...] placeholders in a VAR file
 * into column positions, and saveDAT writes each record with the same order and widths, so all of
 * them must see the same varsAT. parseVAR rebuilds varsAT and regenerates the data file when
 * placeholders name unknown variables or the .sav header stamp has changed. saveJOB fills a job
 * template from defsAT and records the positions of folded lines in a side file.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using SpssLib.DataReader;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Forms;
using SpssLib.SpssDataset;
using System.Text;
using System.Globalization;
using System.Xml.Serialization;
using System.Reflection;

namespace SPSSConnector
{
    /// <summary>
    /// XmlSerializer persists this object through its public fields; the fields marked XmlIgnore
    /// hold only runtime state, which setColumns, testVAR and parseVAR rebuild after a load.
    /// </summary>
    public class SPSSConnectorClass
    {
        /// <summary>
        /// Set by setColumns to the last column taken by any used variable, which is the full
        /// record width of the data file; it is 0 when no variable is used.
        /// </summary>
        [XmlIgnore]
        public int spssColumnsCount = 0;
        /// <summary>
        /// When true, saveJOB looks for runs of similar single-choice definitions and adds mtot and
        /// merged cr lines for them; when false it adds no such lines.
        /// </summary>
        [XmlIgnore]
        public bool addGroupTableForBlockQuestionsToJob = false;

        /// <summary>
        /// The job template is read with this single-byte code page, and saveJOB, saveVAR and
        /// saveDAT write with it, so they all share one encoding for non-ASCII labels and values.
        /// </summary>
        internal static readonly Encoding LegacyTextEncoding = Encoding.GetEncoding(1250);
        /// <summary>
        /// Wherever this text appears in a filled job, in any letter case, the zero-based line
        /// index goes into the folded-lines side file and the text is removed before the job is
        /// saved.
        /// </summary>
        private const string FoldedJobLineMarker = "[FOLDED]";

        /// <summary>
        /// One single-choice definition that may join a block. The id is split into Prefix
        /// (everything before the trailing digits, taken from the raw id) and Suffix (those
        /// digits). ValueLabelSignature is compared between neighbours to check that they share the
        /// same answer scale.
        /// </summary>
        private sealed class JobBlockCandidate
        {
            public string DefinitionId;
            public string Prefix;
            public int Suffix;
            public string ValueLabelSignature;
        }

        /// <summary>
        /// A run of candidates in defsAT order. FlushJobBlockGroup keeps only runs of two or more,
        /// and the ids of the first and last members form the mtot range.
        /// </summary>
        private sealed class JobBlockGroup
        {
            public List<JobBlockCandidate> Candidates = new List<JobBlockCandidate>();
        }

        /// <summary>
        /// Replaces every occurrence of pattern, ignoring case, by comparing upper-cased copies
        /// while copying characters from the original. This matters because callers pass
        /// placeholder text taken from an upper-cased line but apply it to the line as written. For
        /// example, pattern "[SPSS:A1]" also replaces "[spss:a1]" in "x [spss:a1]".
        /// </summary>
        private static string ReplaceEx(string original, string pattern, string replacement)
        {
            int count, position0, position1;
            count = position0 = position1 = 0;
            string upperString = original.ToUpper();
            string upperPattern = pattern.ToUpper();
            // Upper bound on growth: the greatest possible number of matches times the size change
            // per match. With a 10-char original, a 5-char pattern and an 8-char replacement this
            // gives 2*3=6, so the buffer has 16 chars. When the replacement is shorter, the value
            // is negative and the buffer stays at the original length.
            int inc = (original.Length / pattern.Length) *
                      (replacement.Length - pattern.Length);
            char[] chars = new char[original.Length + Math.Max(0, inc)];
            while ((position1 = upperString.IndexOf(upperPattern,
                                              position0)) != -1)
            {
                for (int i = position0; i < position1; ++i)
                    chars[count++] = original[i];
                for (int i = 0; i < replacement.Length; ++i)
                    chars[count++] = replacement[i];
                // Searching resumes after the replaced text, so a replacement that contains the
                // pattern is not replaced again.
                position0 = position1 + pattern.Length;
            }
            // position0 only moves past 0 after a match, so when nothing matched the original
            // string is returned as it is.
            if (position0 == 0) return original;
            for (int i = position0; i < original.Length; ++i)
                chars[count++] = original[i];
            return new string(chars, 0, count);
        }

        /// <summary>
        /// Returns the text from "[SPSS:" through the next "]", including both, e.g. "*MV
        /// [SPSS:A1,A2] X" gives "[SPSS:A1,A2]". Callers first check that "[SPSS:" is present, and
        /// only the first such placeholder on a line is taken.
        /// </summary>
        private string extractSPSSVarText(string sText)
        {
            int u1, u2;
            u1 = sText.IndexOf("[SPSS:", StringComparison.CurrentCultureIgnoreCase);
            u2 = sText.IndexOf("]", u1 + 6);
            return sText.Substring(u1, u2 - u1 + 1);
        }

        private string extractSPSSVarName(string sText)
        {
            // Drops the six-character "[SPSS:" and the closing "]" and removes all spaces, so
            // "[SPSS: A1, A2]" becomes "A1,A2", ready to split on commas.
            return sText.Substring(6, sText.Length - 7).Replace(" ", string.Empty);
        }

        /// <summary>
        /// Turns CRLF and lone CR into LF before splitting and keeps empty entries, so each array
        /// index matches a source line and the line numbers in error messages stay correct. Null or
        /// empty input gives an empty array.
        /// </summary>
        private static string[] SplitVarLines(string sVarContents)
        {
            if (string.IsNullOrEmpty(sVarContents))
            {
                return new string[0];
            }

            return sVarContents
                       .Replace("\r\n", "\n")
                       .Replace('\r', '\n')
                       .Split(new[] { '\n' }, StringSplitOptions.None);
        }

        /// <summary>
        /// Returns 17 bytes read from offset 92 of the .sav header as ASCII text. parseVAR compares
        /// this value with the stored savDate to tell whether the data file has changed since the
        /// last conversion.
        /// </summary>
        public string extractSPSSSavDate(string sSAVFileName)
        {
            string date = string.Empty;
            byte[] dateValue = new byte[17];

            // FileShare.ReadWrite lets the header be read while another process has the file open
            // for writing.
            using (var reader = new BinaryReader(new FileStream(sSAVFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Seek(92, SeekOrigin.Begin);
                // The count of bytes read is not checked; with a shorter file the unread bytes
                // stay zero and decode as NUL characters.
                reader.Read(dateValue, 0, 17);
                date = Encoding.ASCII.GetString(dateValue, 0, dateValue.Length);
            }

            return date;
        }

        /// <summary>
        /// Describes the file by its size and last UTC write time in ticks, e.g.
        /// "meta:length:2048;writeUtc:&lt;ticks&gt;". A blank or missing path gives an empty
        /// string. parseVAR stores the result in savFingerprint.
        /// </summary>
        public string buildSAVFingerprint(string sSAVFileName)
        {
            if (string.IsNullOrWhiteSpace(sSAVFileName) || !File.Exists(sSAVFileName))
            {
                return string.Empty;
            }

            FileInfo info = new FileInfo(sSAVFileName);
            return string.Format(
                CultureInfo.InvariantCulture,
                "meta:length:{0};writeUtc:{1}",
                info.Length,
                info.LastWriteTimeUtc.Ticks);
        }

        /// <summary>
        /// Copies the storage format from the .sav into the matching varsAT entries: type name,
        /// write-format width and decimals, missing-value type and missing values. Names are
        /// matched ignoring case. Variables not found in the file are left alone. Returns true if
        /// any field changed, so the caller knows whether to save.
        /// </summary>
        public bool syncFormatsFromSAV(string sSAVFileName)
        {
            // Merges duplicate and blank entries first, so each .sav variable updates exactly one
            // entry.
            NormalizeVariableMetadata();

            bool changed = false;
            Dictionary<string, Variable> actualVariables = new Dictionary<string, Variable>(StringComparer.InvariantCultureIgnoreCase);

            using (var file = new FileStream(sSAVFileName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan))
            {
                // Only the variable dictionary is used here; no records are read.
                using (SpssReader dataset = new SpssReader(file))
                {
                    foreach (Variable actualVariable in dataset.Variables)
                    {
                        // Indexed without regard to case to match varsAT lookups; if the file
                        // holds two names that differ only in case, the later one wins.
                        actualVariables[actualVariable.Name] = actualVariable;
                    }
                }
            }

            foreach (varAT setting in varsAT)
            {
                Variable actualVariable;
                if (setting == null || string.IsNullOrWhiteSpace(setting.name) || !actualVariables.TryGetValue(setting.name, out actualVariable))
                {
                    continue;
                }

                string actualType = actualVariable.Type.ToString();
                int actualFieldWidth = actualVariable.WriteFormat.FieldWidth;
                int actualDecimalPlaces = actualVariable.WriteFormat.DecimalPlaces;
                string actualMissingValueType = actualVariable.MissingValueType.ToString();

                if (!string.Equals(setting.type, actualType, StringComparison.OrdinalIgnoreCase))
                {
                    setting.type = actualType;
                    changed = true;
                }

                if (setting.fieldWidth != actualFieldWidth)
                {
                    setting.fieldWidth = actualFieldWidth;
                    changed = true;
                }

                if (setting.decimalPlaces != actualDecimalPlaces)
                {
                    setting.decimalPlaces = actualDecimalPlaces;
                    changed = true;
                }

                if (!string.Equals(setting.missingValueType, actualMissingValueType, StringComparison.OrdinalIgnoreCase))
                {
                    setting.missingValueType = actualMissingValueType;
                    changed = true;
                }

                // Compares element by element up to the shorter of the two arrays; extra entries
                // on either side are not touched and the array lengths never change.
                for (int missingIndex = 0; missingIndex < setting.missingValues.Length && missingIndex < actualVariable.MissingValues.Length; missingIndex++)
                {
                    if (setting.missingValues[missingIndex] != actualVariable.MissingValues[missingIndex])
                    {
                        setting.missingValues[missingIndex] = actualVariable.MissingValues[missingIndex];
                        changed = true;
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Trims names, drops null or blank entries and merges entries whose names match ignoring
        /// case into the first one, keeping first-seen order and OR-ing their used flags. For
        /// example, ["A", " a ", null] becomes ["A"], used if either A was. Returns true and
        /// replaces varsAT only when something was dropped or merged; trimming alone changes names
        /// in place without setting the flag.
        /// </summary>
        public bool NormalizeVariableMetadata()
        {
			if (varsAT == null || varsAT.Count == 0)
			{
				return false;
			}

			bool changed = false;
			List<varAT> normalizedList = new List<varAT>();
			Dictionary<string, varAT> lookup = new Dictionary<string, varAT>(StringComparer.InvariantCultureIgnoreCase);

			foreach (varAT variable in varsAT)
			{
				if (variable == null || string.IsNullOrWhiteSpace(variable.name))
				{
					changed = true;
					continue;
				}

				string normalizedName = variable.name.Trim();
				variable.name = normalizedName;

				varAT existing;
				if (lookup.TryGetValue(normalizedName, out existing))
				{
					// Only the used flag survives from a duplicate; its other metadata is
					// discarded along with the entry.
					existing.used = existing.used || variable.used;
					changed = true;
					continue;
				}

				lookup[normalizedName] = variable;
				normalizedList.Add(variable);
			}

			if (changed)
			{
				varsAT = normalizedList;
			}

			return changed;
		}

        /// <summary> save aSPSSConnector XML file.
        /// </summary>
        /// <paramref name="outFile"> Full path to XML file </paramref>
        public void saveXML(string outFile)
        {
            // Normalising first keeps duplicate names out of the saved XML.
            NormalizeVariableMetadata();

            using (MemoryStream stream = new MemoryStream())
            {
                // Serialising into memory and reloading it as an XmlDocument lets the output be
                // rewritten with the settings below: UTF-8 without a byte order mark, indented,
                // with a declaration.
                XmlSerializer ser = new XmlSerializer(typeof(SPSSConnectorClass));
                ser.Serialize(stream, this);
                stream.Position = 0;

                XmlDocument doc = new XmlDocument();
                doc.Load(stream);

                // The extension is forced to .xml, whatever extension outFile has.
                string path = Path.ChangeExtension(outFile, ".xml");

                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = new UTF8Encoding(false);
                settings.Indent = true;
                settings.OmitXmlDeclaration = false;

                // write Utf formated file
                using (XmlWriter writer = XmlWriter.Create(path, settings))
                {
                    doc.Save(writer);
                }

                doc = null;
                stream.Close();
            }
        }

        /// <summary> save Caltatec selections definition.
        /// </summary>
        /// <paramref name="outFile"> Full path to job file </paramref>
        public void saveJOB(string outFile)
        {
            // Upper-cased file name with every ".JOB" removed, e.g. "C:\data\survey.job" gives
            // "SURVEY". jobName keeps the original case ("survey") for the export file name in the
            // template.
            string datasetNameSPSS = Path.GetFileName(outFile).ToUpper().Replace(".JOB", "");
            string jobName = Path.GetFileNameWithoutExtension(outFile);
            string firstHeaderVariable = ResolveFirstJobHeaderVariable();
            List<string> tableLines = new List<string>();
            List<JobBlockGroup> mtotGroups;
            List<string> mtotLines;
            string jobText;
            List<int> foldedLines;

            // Each definition appends its own table lines; the order of defsAT sets the order of
            // the tables.
            foreach (defAT myDefAT in defsAT)
                myDefAT.saveJOB(tableLines, varsAT);

            // The block-group steps below only add lines; with the flag off, the list is empty and
            // the job has no mtot or merged lines.
            mtotGroups = addGroupTableForBlockQuestionsToJob ? BuildJobBlockGroups() : new List<JobBlockGroup>();
            mtotLines = BuildMtotLinesForBlockQuestions(mtotGroups);
            // Runs after every definition has written its lines, because each merged line goes
            // just before the existing line of its group's first variable.
            InsertBlockQuestionTableLines(tableLines, mtotGroups);
            jobText = BuildJobTextFromTemplate(datasetNameSPSS, jobName, firstHeaderVariable, tableLines, mtotLines);
            // Markers are removed after the template is filled, so the recorded indexes count
            // lines of the final job text as it is written.
            jobText = ExtractFoldedJobLineMarkers(jobText, out foldedLines);

            File.WriteAllText(outFile, jobText, LegacyTextEncoding);
            // The side file is written, or deleted, after the job, so it always describes the job
            // just saved.
            SaveFoldedJobLineMetadata(outFile, foldedLines);
        }

        private static string ExtractFoldedJobLineMarkers(string jobText, out List<int> foldedLines)
        {
            foldedLines = new List<int>();

            if (string.IsNullOrEmpty(jobText))
            {
                return string.Empty;
            }

            string[] lines = jobText
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split(new[] { '\n' }, StringSplitOptions.None);

            for (int index = 0; index < lines.Length; index++)
            {
                if (lines[index].IndexOf(FoldedJobLineMarker, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                foldedLines.Add(index);
                lines[index] = System.Text.RegularExpressions.Regex.Replace(
                        lines[index],
                        System.Text.RegularExpressions.Regex.Escape(FoldedJobLineMarker),
                        string.Empty,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    )
                    .TrimEnd();
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Writes one folded line index per text line. When there are no indexes, an existing file
        /// is deleted, so an earlier job's indexes are not applied to a new job. A blank path, from
        /// an out file with no directory, skips the side file entirely.
        /// </summary>
        private static void SaveFoldedJobLineMetadata(string outFile, List<int> foldedLines)
        {
            string metadataPath = BuildFoldedJobLineMetadataPath(outFile);
            if (string.IsNullOrWhiteSpace(metadataPath))
            {
                return;
            }

            if (foldedLines == null || foldedLines.Count == 0)
            {
                if (File.Exists(metadataPath))
                {
                    File.Delete(metadataPath);
                }

                return;
            }

            // The nested settings folders may not exist yet; CreateDirectory does nothing when
            // they already do.
            Directory.CreateDirectory(Path.GetDirectoryName(metadataPath));
            File.WriteAllLines(
                metadataPath,
                foldedLines.Select(line => line.ToString()).ToArray(),
                Encoding.UTF8);
        }

        /// <summary>
        /// Builds the side file path in a fixed chain of subfolders beside the job file, named
        /// after the job file with ".txt" added, e.g. "survey.job" gives "survey.job.txt". Returns
        /// empty when the path or its directory is blank.
        /// </summary>
        private static string BuildFoldedJobLineMetadataPath(string outFile)
        {
            if (string.IsNullOrWhiteSpace(outFile))
            {
                return string.Empty;
            }

            string directory = Path.GetDirectoryName(outFile);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return string.Empty;
            }

            return Path.Combine(
                directory,
                ".aurora-settings",
                "SPSSConnector",
                "folded-lines",
                Path.GetFileName(outFile) + ".txt");
        }

        /// <summary>
        /// Chooses the variable placed in the template's header macro. The first SNG definition
        /// whose first variable has value labels wins and ends the search. Failing that, the first
        /// MVM or MVS definition seen is used, and failing both, a fixed placeholder text. Dots
        /// become underscores, so "Q.1" gives "Q_1". Each SNG definition's first variable id must
        /// be present in varsAT.
        /// </summary>
        private string ResolveFirstJobHeaderVariable()
        {
            string firstHeaderVariable = string.Empty;

            foreach (defAT myDefAT in defsAT)
            {
                if (myDefAT.type == "SNG")
                {
                    if (varsAT.Find(x => x.name.Equals(myDefAT.varsIdAT[0], StringComparison.OrdinalIgnoreCase)).valueLabels.Count <= 0)
                    {
                        continue;
                    }

                    firstHeaderVariable = myDefAT.id.Replace(".", "_");
                    break;
                }

                // Only the first multi definition is kept as a fallback, but a later labelled SNG
                // still replaces it because the SNG check runs first in every pass.
                if (firstHeaderVariable == string.Empty && (myDefAT.type == "MVM" || myDefAT.type == "MVS"))
                {
                    firstHeaderVariable = myDefAT.id.Replace(".", "_");
                }
            }

            if (firstHeaderVariable == string.Empty)
            {
                firstHeaderVariable = "put_1st_header_variable_here";
            }

            return firstHeaderVariable;
        }

        /// <summary>
        /// Walks defsAT in order, keeping an open run. A non-candidate ends the run unless it is a
        /// companion of the run's prefix; a candidate ends it when its prefix or value labels
        /// differ from the last member's. For example, Q1_1, Q1_2, Q1_2other, Q1_3, Q2 gives one
        /// group Q1_1..Q1_3, because Q1_2other is skipped as a gap and Q2 has prefix "Q".
        /// </summary>
        private List<JobBlockGroup> BuildJobBlockGroups()
        {
            List<JobBlockGroup> groups = new List<JobBlockGroup>();
            List<JobBlockCandidate> currentBlock = new List<JobBlockCandidate>();

            foreach (defAT myDefAT in defsAT)
            {
                JobBlockCandidate candidate = TryBuildJobBlockCandidate(myDefAT);
                if (candidate == null)
                {
                    if (!IsIgnorableJobBlockGap(myDefAT, currentBlock))
                    {
                        FlushJobBlockGroup(groups, currentBlock);
                        currentBlock.Clear();
                    }

                    continue;
                }

                if (currentBlock.Count > 0 && !CanAppendToMtotBlock(currentBlock[currentBlock.Count - 1], candidate))
                {
                    FlushJobBlockGroup(groups, currentBlock);
                    currentBlock.Clear();
                }

                currentBlock.Add(candidate);
            }

            // Flushes the last open run, which the loop leaves pending.
            FlushJobBlockGroup(groups, currentBlock);
            return groups;
        }

        /// <summary>
        /// Builds one "!mtot first-last" line per group, e.g. "!mtot Q1_1-Q1_3"; these replace
        /// {{MTOT_LINES}} in the template. A null list gives no lines.
        /// </summary>
        private static List<string> BuildMtotLinesForBlockQuestions(List<JobBlockGroup> groups)
        {
            List<string> lines = new List<string>();

            foreach (JobBlockGroup group in groups ?? new List<JobBlockGroup>())
            {
                if (group.Candidates.Count < 2)
                {
                    continue;
                }

                lines.Add("!mtot " + group.Candidates[0].DefinitionId + "-" + group.Candidates[group.Candidates.Count - 1].DefinitionId);
            }

            return lines;
        }

        /// <summary>
        /// A definition is a candidate only if it is enabled, of type SNG, has exactly one variable
        /// id, that variable has at least one value label, and the id ends in digits that fit in an
        /// int. The lazy prefix leaves every trailing digit to the suffix: "Q1_12" gives prefix
        /// "Q1_" and suffix 12, and "Q12" gives "Q" and 12.
        /// </summary>
        private JobBlockCandidate TryBuildJobBlockCandidate(defAT definition)
        {
            if (definition == null || !definition.enabled || definition.type != "SNG" || definition.varsIdAT == null || definition.varsIdAT.Count != 1)
            {
                return null;
            }

            varAT variable = varsAT.Find(x => x.name.Equals(definition.varsIdAT[0], StringComparison.OrdinalIgnoreCase));
            if (variable == null || variable.valueLabels == null || variable.valueLabels.Count == 0)
            {
                return null;
            }

            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(definition.id ?? string.Empty, @"^(.*?)(\d+)$");
            if (!match.Success)
            {
                return null;
            }

            int suffix;
            if (!int.TryParse(match.Groups[2].Value, out suffix))
            {
                return null;
            }

            return new JobBlockCandidate
            {
                DefinitionId = definition.id.Replace(".", "_"),
                Prefix = match.Groups[1].Value,
                Suffix = suffix,
                ValueLabelSignature = BuildValueLabelSignature(variable)
            };
        }

        /// <summary>
        /// Returns true only while a run is open and this definition's id, with dots as
        /// underscores, is the run's prefix, then a number, then an optional "_" or "-", one of the
        /// listed keywords and anything after it, with the number at least the last member's
        /// suffix. For a run ending at Q1_2, "Q1_2other" and "Q1_3_spec" pass, but "Q1_1other" and
        /// "Q2x" do not.
        /// </summary>
        private bool IsIgnorableJobBlockGap(defAT definition, List<JobBlockCandidate> currentBlock)
        {
            if (definition == null || currentBlock == null || currentBlock.Count == 0 || string.IsNullOrWhiteSpace(definition.id))
            {
                return false;
            }

            JobBlockCandidate previous = currentBlock[currentBlock.Count - 1];
            if (previous == null || string.IsNullOrWhiteSpace(previous.Prefix))
            {
                return false;
            }

            string variableName = definition.id.Replace(".", "_");
            if (!variableName.StartsWith(previous.Prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(
                variableName,
                @"^" + System.Text.RegularExpressions.Regex.Escape(previous.Prefix) + @"(\d+)(?:[_\-]?(?:other|oth|open|text|txt|spec|specify|jakie|jaka|jaki|inna|inne|inny).*)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
            );

            if (!match.Success)
            {
                return false;
            }

            int suffix;
            if (!int.TryParse(match.Groups[1].Value, out suffix))
            {
                return false;
            }

            return suffix >= previous.Suffix;
        }

        /// <summary>
        /// Suffixes need not be consecutive; a candidate joins when its prefix matches ignoring
        /// case and its value-label signature matches exactly.
        /// </summary>
        private static bool CanAppendToMtotBlock(JobBlockCandidate previous, JobBlockCandidate current)
        {
            return previous != null &&
                current != null &&
                string.Equals(previous.Prefix, current.Prefix, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(previous.ValueLabelSignature, current.ValueLabelSignature, StringComparison.Ordinal);
        }

        /// <summary>
        /// Copies the candidates because the caller clears and reuses the same list for the next
        /// run; runs of fewer than two are dropped.
        /// </summary>
        private static void FlushJobBlockGroup(List<JobBlockGroup> groups, List<JobBlockCandidate> block)
        {
            if (groups == null || block == null || block.Count < 2)
            {
                return;
            }

            JobBlockGroup group = new JobBlockGroup();
            group.Candidates.AddRange(block);
            groups.Add(group);
        }

        /// <summary>
        /// Inserts one merged line per group before the first table line of its first variable,
        /// e.g. "cr Q1_1/kh/cr Q1_2/kh/cr Q1_3"; the per-variable lines stay. Each group looks up
        /// its index again after earlier inserts. If no matching line exists, the group gets no
        /// merged line, but its mtot line is still emitted.
        /// </summary>
        private static void InsertBlockQuestionTableLines(List<string> tableLines, List<JobBlockGroup> groups)
        {
            if (tableLines == null || groups == null || groups.Count == 0)
            {
                return;
            }

            foreach (JobBlockGroup group in groups.AsEnumerable().Reverse())
            {
                if (group == null || group.Candidates.Count < 2)
                {
                    continue;
                }

                string firstVariable = group.Candidates[0].DefinitionId;
                int firstTableLineIndex = tableLines.FindIndex(line => IsJobTableLineForVariable(line, firstVariable));
                if (firstTableLineIndex < 0)
                {
                    continue;
                }

                string mergedTableLine = "cr " + string.Join("/kh/cr ", group.Candidates.Select(candidate => candidate.DefinitionId));
                tableLines.Insert(firstTableLineIndex, mergedTableLine);
            }
        }

        /// <summary>
        /// Matches lines such as "?3 Q1_1" or "**?3 Q1_1", ignoring case and surrounding spaces.
        /// The end anchor requires the whole name, so "Q1_1" does not match a line for "Q1_10".
        /// </summary>
        private static bool IsJobTableLineForVariable(string line, string variableName)
        {
            if (string.IsNullOrWhiteSpace(line) || string.IsNullOrWhiteSpace(variableName))
            {
                return false;
            }

            return System.Text.RegularExpressions.Regex.IsMatch(
                line,
                @"^\s*(?:\*\*)?\?3\s+" + System.Text.RegularExpressions.Regex.Escape(variableName) + @"\s*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
            );
        }

        /// <summary>
        /// Joins key=label pairs sorted by key with "|", e.g. "1=Yes|2=No", with keys formatted in
        /// the invariant culture and null labels as empty. Sorting makes the same labels in a
        /// different order compare equal. A null variable or label list gives an empty string.
        /// </summary>
        private static string BuildValueLabelSignature(varAT variable)
        {
            if (variable == null || variable.valueLabels == null)
            {
                return string.Empty;
            }

            return string.Join(
                "|",
                variable.valueLabels
                    .OrderBy(label => label.key)
                    .Select(label => label.key.ToString(CultureInfo.InvariantCulture) + "=" + (label.label ?? string.Empty))
            );
        }

        /// <summary>
        /// Each {{...}} placeholder is replaced everywhere it occurs; empty line lists leave an
        /// empty line where the placeholder stood. After line endings are normalised and trailing
        /// whitespace trimmed, exactly one newline ends the text.
        /// </summary>
        private string BuildJobTextFromTemplate(string datasetName, string jobName, string firstVariable, List<string> tableLines, List<string> mtotLines)
        {
            string template = LoadJobTemplateText();
            string tableLinesText = string.Join(Environment.NewLine, tableLines ?? new List<string>()).TrimEnd();
            string mtotLinesText = string.Join(Environment.NewLine, mtotLines ?? new List<string>()).TrimEnd();

            string jobText = template
                .Replace("{{DATASET_NAME}}", datasetName ?? string.Empty)
                .Replace("{{JOB_NAME}}", jobName ?? string.Empty)
                .Replace("{{FIRST_HEADER_VARIABLE}}", firstVariable ?? string.Empty)
                .Replace("{{MTOT_LINES}}", mtotLinesText)
                .Replace("{{TABLE_LINES}}", tableLinesText);

            return NormalizeJobTemplateLineEndings(jobText).TrimEnd() + Environment.NewLine;
        }

        /// <summary>
        /// A template file named SPSSConnectorJob.template in a Templates folder beside the
        /// assembly takes precedence and is read with the legacy code page; otherwise the built-in
        /// template is used.
        /// </summary>
        private static string LoadJobTemplateText()
        {
            string assemblyDir = Path.GetDirectoryName(typeof(SPSSConnectorClass).Assembly.Location) ?? string.Empty;
            string templatePath = Path.Combine(assemblyDir, "Templates", "SPSSConnectorJob.template");

            if (File.Exists(templatePath))
            {
                return File.ReadAllText(templatePath, LegacyTextEncoding);
            }

            return GetDefaultJobTemplateText();
        }

        /// <summary>
        /// Only the {{...}} placeholders are filled by this class; tokens such as ?0, ?1 and ?2 and
        /// the "**" lines are written out unchanged as part of the job text.
        /// </summary>
        private static string GetDefaultJobTemplateText()
        {
            return string.Join(Environment.NewLine, new[]
            {
                "DE {{DATASET_NAME}}",
                "",
                "** sample of macro definitions for table header",
                "** cross with average statistics under table turned OFF",
                "MACRO CROFF",
                "#HBT",
                "CR {{FIRST_HEADER_VARIABLE}}*?0/#hp/hp",
                "HBT",
                "MACEND",
                "",
                "** cross with average statistics under table turned ON",
                "MACRO CRON",
                "RM.2",
                "!CROFF ?0",
                "#RM",
                "MACEND",
                "",
                "",
                "MACRO mtot",
                "*TOTAL_?0 : ?0",
                "!C 1=1: ?0",
                "MACEND",
                "",
                "MACRO TOT",
                "#hp",
                "cr total_?0*?0",
                "hp",
                "MACEND",
                "",
                "DEFVAR",
                "{{MTOT_LINES}}",
                "END",
                "",
                "** set percentage decimal precision to 2",
                "DP.2",
                "** turn on significance tests",
                "SIGZ",
                "",
                "** tables",
                "",
                "** TABLEEXPORT FORMAT=Excel; TYPE=Open; SHEET=SingleSheet; SIG=OnlyColors",
                "** TABLEEXPORT FORMAT=Excel; TYPE=Save; FILE=out_tables; SHEET=SingleSheet; SIG=OnlyColors",
                "",
                "MACRO TABS",
                "",
                "?2 TABLEEXPORT FORMAT=Excel; TYPE=Save; FILE=\"{{JOB_NAME}}_TAB?0\"; SHEET=SingleSheet; SIG=ColorsAndSigns",
                "",
                "da",
                "gw waga",
                "",
                "?1",
                "",
                "{{TABLE_LINES}}",
                "",
                "",
                "#TABLEEXPORT",
                "MACEND",
                "",
                "!TABS \"1\",\"\",\"\",\"CROFF\"",
                "!TABS \"1p\",\"#da\",\"\",\"CROFF\""
            });
        }

        /// <summary>
        /// CRLF is replaced first so it is not turned into two line breaks; then lone CR and LF all
        /// become Environment.NewLine, e.g. "a\r\nb\rc" gives three lines.
        /// </summary>
        private static string NormalizeJobTemplateLineEndings(string text)
        {
            return (text ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Replace("\n", Environment.NewLine);
        }




        /// <summary> save SPSS VAR import definition.
        /// </summary>
        /// <paramref name="outFile"> Full path to VAR file </paramref>
        /// <paramref name="saveColumns"> If true column references persists else they are cleared </paramref>
        public void saveVAR(string outFile, bool saveColumns)
        {
            //write out VAR file

            List<string> temp = new List<string>();

            // Each definition writes its own lines using the variables and the current column map,
            // and saveColumns decides whether column references are kept.
            foreach (defAT myDefAT in defsAT)
                myDefAT.saveVAR(temp, varsAT, spssColumns, spssCafes, saveColumns);

            File.WriteAllLines(outFile, temp, LegacyTextEncoding);
        }

        /// <summary> Sets column references in XML 
        /// </summary>
        public void setColumns()
        {
            // Normalising first makes the layout match what saveDAT writes, since both walk varsAT
            // in order and skip unused entries.
            NormalizeVariableMetadata();

            // Columns are 1-based and each used variable takes the next fieldWidth columns. For
            // example, A (width 3, 0 decimals), B unused and C (width 8, 2 decimals) give
            // A={1,3,0}, C={4,8,2} and spssColumnsCount 11. Each entry holds start, width and
            // decimal places.
            int ordinal = 1;
            foreach (varAT myVariable in varsAT)
            {
                if (myVariable.used == true)
                {
                    spssColumns[myVariable.name] = new int[] { ordinal, myVariable.fieldWidth, myVariable.decimalPlaces };
                    ordinal = ordinal + myVariable.fieldWidth;
                }
            }

            spssColumnsCount = ordinal - 1;
        }

        /// <summary> Tests VAR file and parse list of SPSS column definitions 
        /// </summary>
        /// <paramref name="sVarFileName"> Full path to VAR file </paramref>
        /// <returns> Error code</returns>
        public bool testVAR(string sVarFileName, string sVarContents, Helpers.VarModes mode = Helpers.VarModes.file)
        {
            bool found = true;
            _resultTest.Clear();
            // Columns are rebuilt from the current varsAT, so "found" reflects the present
            // metadata.
            setColumns();


            //first reading of file
            string[] lines = new string[0];
            switch (mode)
            {
                case Helpers.VarModes.file:
                    lines = File.ReadAllLines(sVarFileName);
                    break;

                case Helpers.VarModes.text:
                    lines = SplitVarLines(sVarContents);
                    break;
            }
            string sTemp, sVarList;
            bool bMulti = false;

            for (int i = 0; i < lines.Length; i++)
            {
                // The line is upper-cased, so collected names are upper-case; spssColumns ignores
                // case, so lookups still succeed.
                sTemp = lines[i].Trim().ToUpper();
                if (!sTemp.StartsWith("**"))
                {
                    if (sTemp.StartsWith("*"))
                    {
                        // The keyword may appear anywhere in a "*" line, not only at its start.
                        if (sTemp.IndexOf("*MV", StringComparison.CurrentCultureIgnoreCase) >= 0
                          || sTemp.IndexOf("*MULTI", StringComparison.CurrentCultureIgnoreCase) >= 0)
                        {
                            if (sTemp.IndexOf("[SPSS:", StringComparison.CurrentCultureIgnoreCase) >= 0)
                            {
                                sVarList = extractSPSSVarText(sTemp);
                                string[] _variables = extractSPSSVarName(sVarList).Split(',');
                                for (int iv = 0; iv < _variables.Length; iv++)
                                {
                                    _resultTest.Add(_variables[iv]);
                                    if (spssColumns.ContainsKey(_variables[iv]) == false)
                                    {
                                        found = false;
                                    }
                                }
                            }
                            else
                            {
                                // A header without a placeholder opens a block; the plain lines
                                // after it supply the block's variables.
                                bMulti = true;
                            }
                        }
                        else
                        {
                            // Any other "*" line ends a block opened earlier.
                            bMulti = false;
                            if (sTemp.IndexOf("[SPSS:", StringComparison.CurrentCultureIgnoreCase) >= 0)
                            {
                                sVarList = extractSPSSVarText(sTemp);
                                string[] _variables = extractSPSSVarName(sVarList).Split(',');
                                if (_variables.Length > 1)
                                {
                                    MessageBox.Show(
                                        string.Format("Too many variables declared for not multi choice question!\r\nOnly one variable allowed.\r\n\r\nVAR file line {0}, \"{1}\"", (i + 1).ToString(), lines[i]),
                                        "SPSS Connector error",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Hand);
                                    _resultTest.Clear();
                                    _resultTest.Add("!ERR");
                                    return false;
                                }
                                _resultTest.Add(_variables[0]);
                                if (spssColumns.ContainsKey(_variables[0]) == false)
                                {
                                    found = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (sTemp.IndexOf("[SPSS:", StringComparison.CurrentCultureIgnoreCase) >= 0)
                        {
                            // A placeholder on a plain line is valid only inside a block opened by
                            // an *MV or *MULTI header.
                            if (bMulti == true)
                            {
                                sVarList = extractSPSSVarText(sTemp);
                                string[] _variables = extractSPSSVarName(sVarList).Split(',');
                                for (int iv = 0; iv < _variables.Length; iv++)
                                {
                                    _resultTest.Add(_variables[iv]);
                                    if (spssColumns.ContainsKey(_variables[iv]) == false)
                                    {
                                        found = false;
                                    }
                                }
                            }
                            else
                            {
                                MessageBox.Show(
                                    string.Format("Variable definition out of dichotomic multi choice question not allowed!\r\n\r\nVAR file line {0}, \"{1}\"", (i + 1).ToString(), lines[i]),
                                    "SPSS Connector error",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Hand);
                                _resultTest.Clear();
                                _resultTest.Add("!ERR");
                                return false;
                            }
                        }
                    }
                }
            }

            return found;
        }

        /// <summary> Exports VAR file to spss 
        /// </summary>
        /// <paramref name="sVarFileName"> Full path to VAR file </paramref>
        /// <returns> List of SPSS column definitions</returns>
        public List<string> parseVAR(string sVarFileName, string sVarContents, Helpers.VarModes mode = Helpers.VarModes.file)
        {
            if (savName == string.Empty)
            {
                // Without a stored name, the .sav file is expected beside the VAR file under the
                // same base name, e.g. "survey.var" gives "survey.sav".
                this.savName = Path.GetFileNameWithoutExtension(sVarFileName) + ".sav";
            }

            string sFullPathSAV = Path.GetDirectoryName(sVarFileName) + "\\" + savName;

            // saveDAT changes this extension to .dat, so the data file is written beside the VAR
            // file as "<name>.dat".
            string datFileName = Path.ChangeExtension(sVarFileName, ".tmp");

            // When the .sav is missing, the stored date is used, so only unknown variables can
            // trigger a rebuild.
            string sOriginalSavDate = savDate;
            if (File.Exists(sFullPathSAV))
            {
                sOriginalSavDate = extractSPSSSavDate(sFullPathSAV);
            }

            // A rebuild is needed when a placeholder names a variable with no column, or when the
            // .sav header stamp differs from the one stored at the last conversion.
            if (this.testVAR(sVarFileName, sVarContents, mode) == false || savDate != sOriginalSavDate)
            {
                if (this._resultTest.Count > 0 && this._resultTest[0] == "!ERR")
                {
                    _result.Clear();
                    return _result;
                }
                else if (this._resultTest.Count > 0)
				{
					Dictionary<string, Variable> actualVariables = new Dictionary<string, Variable>(StringComparer.InvariantCultureIgnoreCase);

					using (var file = new FileStream(sFullPathSAV, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 20 * 1024, FileOptions.SequentialScan))
					{
						using (SpssReader dataset = new SpssReader(file))
						{
							foreach (Variable actualVariable in dataset.Variables)
							{
								actualVariables[actualVariable.Name] = actualVariable;
							}

							foreach (string variableName in this._result)
							{
								if (!actualVariables.ContainsKey(variableName))
								{
									MessageBox.Show(
										string.Format("Variable {0} not found in SPSS Data file", variableName),
										"SPSS Connector error",
										MessageBoxButtons.OK,
										MessageBoxIcon.Hand);
									this._result.Clear();
									return this._result;
								}
							}

							// varsAT is rebuilt in the order names first appear in the VAR text.
							// Blank names, repeats (ignoring case) and names not in the .sav are
							// skipped, so the column layout follows the VAR file.
							this._result.Clear();
							varsAT.Clear();
							HashSet<string> seenNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
							foreach (string variableName in this._resultTest)
							{
								string normalizedName = (variableName ?? string.Empty).Trim();
								if (normalizedName.Length == 0 || !seenNames.Add(normalizedName))
								{
									continue;
								}

								if (!actualVariables.ContainsKey(normalizedName))
								{
									continue;
								}

								varsAT.Add(new varAT(actualVariables[normalizedName], true));
							}

							MessageBox.Show(
								String.Format("SPSS data file ({0}) was updated or some new variables was found in variable defintions.\r\n\r\nData file will be converted automatically.", Path.GetFileName(sFullPathSAV)),
								"SPSS Connector error",
								MessageBoxButtons.OK,
								MessageBoxIcon.Asterisk);

							// Regenerates the data file, then stores the new stamp and fingerprint
							// and saves the XML beside the VAR file, so the next run sees this
							// state as current.
							saveDAT(sFullPathSAV, datFileName, (IProgress<int>)null);
							savDate = sOriginalSavDate;
							savFingerprint = buildSAVFingerprint(sFullPathSAV);
							this.saveXML(Path.ChangeExtension(sVarFileName, ".xml"));
						}
					}
				}
			}

            //set column references
            setColumns();

            //second reading of file
            string[] lines = new string[0];
            switch (mode)
            {
                case Helpers.VarModes.file:
                    lines = File.ReadAllLines(sVarFileName);
                    break;

                case Helpers.VarModes.text:
                    lines = SplitVarLines(sVarContents);
                    break;
            }
            string sTemp;
            string sVarList;
            int minimum, maximum;
            bool bMulti = false;

            minimum = maximum = 0;

            for (int i = 0; i < lines.Length; i++)
            {
                sTemp = lines[i].Trim().ToUpper();
                if (!sTemp.StartsWith("**"))
                {
                    if (sTemp.StartsWith("*"))
                    {
                        if (sTemp.IndexOf("*MV", StringComparison.CurrentCultureIgnoreCase) >= 0
                         || sTemp.IndexOf("*MULTI", StringComparison.CurrentCultureIgnoreCase) >= 0)
                        {
                            //counters and macros
                            if (sTemp.IndexOf("[SPSS:", StringComparison.CurrentCultureIgnoreCase) >= 0)
                            {
                                // Compact multi form: the placeholder becomes " startLspanSwidth",
                                // where span runs from the lowest start to the highest end and
                                // width is the first variable's. For example, A={10,1}, B={11,1},
                                // C={12,1} give " 10L3S1". The zero tests act as "not set yet",
                                // which works because columns start at 1.
                                int iLower, iHigher;
                                iLower = iHigher = 0;
                                sVarList = extractSPSSVarText(sTemp);
                                string[] _variables = extractSPSSVarName(sVarList).Split(',');
                                for (int iv = 0; iv < _variables.Length; iv++)
                                {
                                    if (spssColumns.ContainsKey(_variables[iv]) == true)
                                    {
                                        iLower = (iLower == 0) ? spssColumns[_variables[iv]][0] : Math.Min(iLower, spssColumns[_variables[iv]][0]);
                                        iHigher = (iHigher == 0) ? spssColumns[_variables[iv]][0] + spssColumns[_variables[iv]][1] - 1 : Math.Max(iHigher, spssColumns[_variables[iv]][0] + spssColumns[_variables[iv]][1] - 1);
                                    }
                                    else
                                    {
                                        MessageBox.Show(
                                            string.Format("Variable {0} not found in SPSS Connector file!\r\n\r\nVAR file line {1}, \"{2}\"", _variables[iv], (i + 1).ToString(), lines[i]),
                                            "SPSS Connector error",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Hand);
                                        return _result;
                                    }
                                }
                                string sRep = string.Format("{0}L{1}S{2}", iLower.ToString(), (iHigher - iLower + 1).ToString(), spssColumns[_variables[0]][1].ToString());
                                lines[i] = ReplaceEx(lines[i], sVarList, string.Format(" {0}", sRep));
                            }
                            else
                            {
                                // Block form: scans the following lines up to the next single "*"
                                // line, skipping "**" lines, and takes the lowest start and
                                // highest end column of their variables. For example, A={20,2} and
                                // B={22,2} give 20-23, which is written after the header keyword.
                                bMulti = true;
                                minimum = maximum = 0;
                                for (int iv = i + 1; iv < lines.Length; iv++)
                                {
                                    sTemp = lines[iv].Trim().ToUpper();
                                    if (!sTemp.StartsWith("**"))
                                    {
                                        if (sTemp.StartsWith("*"))
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            if (sTemp.IndexOf("[SPSS:", StringComparison.CurrentCultureIgnoreCase) >= 0)
                                            {
                                                sVarList = extractSPSSVarText(sTemp);
                                                string[] _variables = extractSPSSVarName(sVarList).Split(',');
                                                for (int _ivar = 0; _ivar < _variables.Length; _ivar++)
                                                {
                                                    if (spssColumns.ContainsKey(_variables[_ivar]) == true)
                                                    {
                                                        minimum = (minimum == 0) ? spssColumns[_variables[_ivar]][0] : Math.Min(minimum, spssColumns[_variables[_ivar]][0]);
                                                        maximum = (maximum == 0) ? spssColumns[_variables[_ivar]][0] + spssColumns[_variables[_ivar]][1] - 1 : Math.Max(maximum, spssColumns[_variables[_ivar]][0] + spssColumns[_variables[_ivar]][1] - 1);
                                                    }
                                                    else
                                                    {
                                                        MessageBox.Show(
                                                            string.Format("Variable {0} not found in SPSS Connector file!\r\n\r\nVAR file line {1}, \"{2}\"", _variables[_ivar], (iv + 1).ToString(), lines[iv]),
                                                            "SPSS Connector error",
                                                            MessageBoxButtons.OK,
                                                            MessageBoxIcon.Hand);
                                                        return _result;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                if (minimum > 0 && maximum >= minimum)
                                {
                                    if (sTemp.IndexOf("*MV", StringComparison.CurrentCultureIgnoreCase) >= 0)
                                    {
                                        lines[i] = ReplaceEx(lines[i], "*MV", string.Format("*MV {0}-{1}", minimum.ToString(), maximum.ToString()));
                                    }
                                    else
                                    {
                                        lines[i] = ReplaceEx(lines[i], "*MULTI", string.Format("*MULTI {0}-{1}", minimum.ToString(), maximum.ToString()));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Single variable: "[SPSS:X]" with {5,4,0} becomes "5L4", and with
                            // {5,6,2} becomes "5L4.2"; the integer part is the width minus the
                            // decimals.
                            bMulti = false;
                            if (sTemp.IndexOf("[SPSS:", StringComparison.CurrentCultureIgnoreCase) >= 0)
                            {
                                sVarList = extractSPSSVarText(sTemp);
                                string[] _variables = extractSPSSVarName(sVarList).Split(',');
                                if (_variables.Length > 1)
                                {
                                    MessageBox.Show(
                                        string.Format("Too many variables declared for not multi choice question!\r\nOnly one variable allowed.\r\n\r\nVAR file line {0}, \"{1}\"", (i + 1).ToString(), lines[i]),
                                        "SPSS Connector error",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Hand);
                                    return _result;
                                }
                                if (spssColumns.ContainsKey(_variables[0]) == true)
                                {
                                    string sRep = (spssColumns[_variables[0]][2] == 0) ? string.Format("{0}L{1}", spssColumns[_variables[0]][0].ToString(), spssColumns[_variables[0]][1].ToString()) : string.Format("{0}L{1}.{2}", spssColumns[_variables[0]][0].ToString(), (spssColumns[_variables[0]][1] - spssColumns[_variables[0]][2]).ToString(), spssColumns[_variables[0]][2].ToString());
                                    lines[i] = ReplaceEx(lines[i], sVarList, sRep);
                                }
                                else
                                {
                                    MessageBox.Show(
                                        string.Format("Variable {0} not found in SPSS Connector file!\r\n\r\nVAR file line {1}, \"{2}\"", _variables[0], (i + 1).ToString(), lines[i]),
                                        "SPSS Connector error",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Hand);
                                    return _result;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (sTemp.IndexOf("[SPSS:", StringComparison.CurrentCultureIgnoreCase) >= 0)
                        {
                            if (bMulti == true)
                            {
                                // Inside a block, each variable becomes the 1-based position of
                                // its last column within the block: start + width - minimum. With
                                // minimum 20, A={20,2} gives 2 and B={22,2} gives 4, so the line
                                // reads "2,4".
                                sVarList = extractSPSSVarText(sTemp);
                                string[] _variables = extractSPSSVarName(sVarList).Split(',');
                                string _vari = string.Empty;
                                for (int iv = 0; iv < _variables.Length; iv++)
                                {
                                    if (spssColumns.ContainsKey(_variables[iv]) == true)
                                    {
                                        _vari = _vari + "," + (spssColumns[_variables[iv]][0] + spssColumns[_variables[iv]][1] - minimum).ToString();
                                    }
                                    else
                                    {
                                        MessageBox.Show(
                                            string.Format("Variable {0} not found in SPSS Connector file!\r\n\r\nVAR file line {1}, \"{2}\"", _variables[iv], (i + 1).ToString(), lines[i]),
                                            "SPSS Connector error",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Hand);
                                        return _result;
                                    }
                                }
                                // Removes the leading comma added before the first value.
                                _vari = _vari.Substring(1);
                                lines[i] = ReplaceEx(lines[i], sVarList, _vari);
                            }
                            else
                            {
                                MessageBox.Show(
                                    string.Format("Variable definition out of dichotomic multi choice question not allowed!\r\n\r\nVAR file line {0}, \"{1}\"", (i + 1).ToString(), lines[i]),
                                    "SPSS Connector error",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Hand);
                                return _result;
                            }
                        }
                    }
                }
            }

            switch (mode)
            {
                case Helpers.VarModes.file:
                    // Overwriting the file removes the placeholders, so a later run finds none to
                    // replace; text mode leaves the VAR file untouched and returns the same pair.
                    File.WriteAllLines(sVarFileName, lines);
                    _result.Add(sVarFileName);
                    _result.Add(String.Join(Environment.NewLine, lines));
                    break;

                case Helpers.VarModes.text:
                    _result.Add(sVarFileName);
                    _result.Add(String.Join(Environment.NewLine, lines));
                    break;
            }

            return _result;
        }

        /// <summary>
        /// Wraps the bar in Progress&lt;int&gt;, which runs its callback on the synchronization
        /// context captured when it was created, so it should be created on the bar's UI thread.
        /// Each value is clamped to the bar's range before it is shown.
        /// </summary>
        public void saveDAT(string sSAVFileName, string sOutFileName, ProgressBar progressBarControl)
        {
            IProgress<int> progress = null;
            if (progressBarControl != null)
            {
                progress = new Progress<int>(percent =>
                {
                    progressBarControl.Value = Math.Min(progressBarControl.Maximum, Math.Max(progressBarControl.Minimum, percent));
                    progressBarControl.Refresh();
                });
            }

            this.saveDAT(sSAVFileName, sOutFileName, progress);
        }

        /// <summary>
        /// Writes one fixed-width line per record to sOutFileName with a .dat extension, holding
        /// the used varsAT entries in order, each padded to its fieldWidth, matching the layout
        /// from setColumns. Text values are trimmed, left-aligned and cut to width. Numbers are
        /// formatted in the invariant culture with the set decimals and right-aligned. Nulls,
        /// values that cannot be converted and formatting errors give blanks.
        /// </summary>
        public void saveDAT(string sSAVFileName, string sOutFileName, IProgress<int> progress)
        {
            NormalizeVariableMetadata();

            Dictionary<string, Variable> actualVariables = new Dictionary<string, Variable>(StringComparer.InvariantCultureIgnoreCase);

            using (var file = new FileStream(sSAVFileName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan))
            {
                SpssReader dataset = new SpssReader(file);

                foreach (Variable actualVariable in dataset.Variables)
                {
                    actualVariables[actualVariable.Name] = actualVariable;
                }

                int recordLenght = 0;
                foreach (varAT variable in varsAT)
                {
                    if (variable.used == true)
                        recordLenght = recordLenght + variable.fieldWidth;
                }

                // The total width of the used variables is the exact length of each line, so it
                // sets the builder's capacity.
                StringBuilder sb = new StringBuilder(recordLenght);
                int declaredRecordCount = GetDeclaredRecordCount(dataset);
                int processedRecords = 0;
                int lastProgress = -1;

                using (StreamWriter export = new StreamWriter(Path.ChangeExtension(sOutFileName, ".dat"), false, LegacyTextEncoding, 1024 * 1024))
                {
                    foreach (Record record in dataset.Records)
                    {
                        sb.Clear();
                        processedRecords++;

                        object varActual = string.Empty;
                        foreach (varAT variable in varsAT)
                        {
                            string valActual;

                            if (variable.used == true)
                            {
                                // This lookup is outside the try block, so a used variable missing
                                // from the .sav stops the export with an exception instead of
                                // writing blanks.
                                Variable actualVariable = actualVariables[variable.name];
                                varActual = record.GetValue(actualVariable);

                                if (varActual == null)
                                {
                                    sb.Append(new string(' ', variable.fieldWidth));
                                }
                                else
                                {
                                    try
                                    {
                                        if (string.Equals(variable.type, "Text", StringComparison.OrdinalIgnoreCase))
                                        {

                                            valActual = varActual.ToString();

                                            valActual = valActual.Trim();
                                            if (valActual.Length > variable.fieldWidth)
                                            {
                                                valActual = valActual.Substring(0, variable.fieldWidth);
                                            }
                                            else
                                            {
                                                valActual += new string(' ', variable.fieldWidth - valActual.Length);
                                            }
                                        }
                                        else
                                        {
                                            double numericValue;
                                            if (!TryConvertSpssValueToDouble(varActual, out numericValue))
                                            {
                                                sb.Append(new string(' ', variable.fieldWidth));
                                                // Blanks stand in for the value, and the loop moves
                                                // straight on to the next variable.
                                                continue;
                                            }

                                            // For example, 3.14159 with width 6 and 2 decimals
                                            // gives "3.14", padded to "  3.14". An over-long
                                            // result keeps its leftmost characters.
                                            valActual = (variable.decimalPlaces > 0)
                                                ? numericValue.ToString("0." + new string('0', variable.decimalPlaces), CultureInfo.InvariantCulture)
                                                : numericValue.ToString("0", CultureInfo.InvariantCulture);

                                            if (valActual.Length > variable.fieldWidth)
                                            {
                                                valActual = valActual.Substring(0, variable.fieldWidth);
                                            }
                                            else
                                            {
                                                valActual = new string(' ', variable.fieldWidth - valActual.Length) + valActual;
                                            }
                                        }

                                        sb.Append(valActual);
                                    }
                                    catch (Exception)
                                    {
                                        sb.Append(new string(' ', variable.fieldWidth));
                                    }
                                }
                            }
                        }

                        export.WriteLine(sb.ToString());

                        // Progress is reported only when the whole percentage changes, so there
                        // are at most about 101 reports. With an unknown record count there are no
                        // reports until the final 100.
                        if (declaredRecordCount > 0)
                        {
                            double percentage = (processedRecords / (double)declaredRecordCount) * 100.0;
                            int percentInt = Math.Min(100, Math.Max(0, Convert.ToInt32(percentage)));
                            if (percentInt != lastProgress)
                            {
                                lastProgress = percentInt;
                                if (progress != null)
                                {
                                    progress.Report(percentInt);
                                }
                            }
                        }
                    }
                }

                if (progress != null)
                {
                    progress.Report(100);
                }

                // The reader is disposed here while the outer using closes the file stream.
                dataset.Dispose();
            }
        }

        /// <summary>
        /// Tries IConvertible in the invariant culture first, then parses the text in the invariant
        /// culture and then in the current culture. For example, "3,5" fails the invariant parse,
        /// because Float does not allow thousands separators, but gives 3.5 under a comma-decimal
        /// culture. Conversion exceptions are swallowed so the string route can still run.
        /// </summary>
        private static bool TryConvertSpssValueToDouble(object value, out double result)
        {
            result = 0.0;
            if (value == null)
            {
                return false;
            }

            if (value is IConvertible)
            {
                try
                {
                    result = ((IConvertible)value).ToDouble(CultureInfo.InvariantCulture);
                    return true;
                }
                catch
                {
                }
            }

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
            }

            return true;
        }

        /// <summary>
        /// Reads the case count declared in the .sav header through the reader's non-public members
        /// via reflection. A member that is absent, a non-int value, a count of zero or less, or
        /// any exception all give -1, which saveDAT takes as "count unknown".
        /// </summary>
        private static int GetDeclaredRecordCount(SpssReader dataset)
        {
			if (dataset == null)
			{
				return -1;
			}

			try
			{
				object fileReader = typeof(SpssReader).GetField("_fileReader", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(dataset);
				object metadata = fileReader?.GetType().GetProperty("MetaData")?.GetValue(fileReader, null);
				object header = metadata?.GetType().GetProperty("HeaderRecord")?.GetValue(metadata, null);
				object casesCount = header?.GetType().GetProperty("CasesCount")?.GetValue(header, null);
				if (casesCount is int)
				{
					int declaredRecordCount = (int)casesCount;
					return declaredRecordCount > 0 ? declaredRecordCount : -1;
				}
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// File name of the .sav, relative to the VAR file's folder; parseVAR fills it in when it
        /// is empty.
        /// </summary>
        public string savName = string.Empty;
        /// <summary>
        /// Header stamp from extractSPSSSavDate at the last conversion; parseVAR compares it with
        /// the current file.
        /// </summary>
        public string savDate = string.Empty;
        public string savFingerprint = string.Empty;
        /// <summary>
        /// The order of entries, together with their used flags, fixes the column layout and the
        /// data file's field order.
        /// </summary>
        public List<varAT> varsAT = new List<varAT>();
        public List<defAT> defsAT = new List<defAT>();
        /// <summary>
        /// Maps a variable name, ignoring case, to {start column (1-based), width, decimal places},
        /// filled by setColumns. XmlSerializer cannot serialise dictionaries, so this must stay
        /// ignored.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, int[]> spssColumns = new Dictionary<string, int[]>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Looked up without regard to case and passed to each definition when the VAR file is
        /// saved.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, string> spssCafes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Returned by parseVAR as the same list instance this object keeps using, so callers see
        /// it change on the next call.
        /// </summary>
        [XmlIgnore]
        List<string> _result = new List<string>();
        /// <summary>
        /// Variable names collected by testVAR in line order, or just "!ERR" after a structural
        /// error.
        /// </summary>
        [XmlIgnore]
        List<string> _resultTest = new List<string>();
    }
}
