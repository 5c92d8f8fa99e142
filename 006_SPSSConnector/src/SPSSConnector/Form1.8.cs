/*
 * Post-processes the VAR and JOB files the connector generates so that rating questions get net
 * lines and battery aggregates. AutoTuneGeneratedVarFileAsync parses the VAR into blocks, asks the
 * plugin named by the advice provider to classify each candidate, rewrites the VAR, and stores the
 * blocks and accepted decisions in two fields. AddAutoTuneAggregateVariablesToJob then reads those
 * fields, so it has to run after that pass on the same VAR. Both methods read and write with the
 * legacy text encoding and keep each file's own line endings through SplitAutoTuneLines and
 * JoinAutoTuneLines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Aurora.Runtime.PluginManager;

namespace SPSSConnector
{
    public sealed partial class Form1
    {
        /// <summary>
        /// Block indices in the accepted decisions refer to this list, so the two fields are
        /// replaced together at the end of each pass.
        /// </summary>
        private List<AutoTuneVarBlock> _autoTuneVarBlocks = new List<AutoTuneVarBlock>();
        private Dictionary<int, AutoTuneVarDecision> _autoTuneAcceptedDecisions = new Dictionary<int, AutoTuneVarDecision>();

        /// <summary>
        /// Reads the VAR just written into question blocks, picks each single question's candidate
        /// scale from its answer codes, asks the advice provider to classify it off the UI thread,
        /// and writes the net lines into each block whose decision matches its candidate. A block
        /// that reuses another block's answers ("=ID") shares that block's decision and inherits
        /// its net lines through the alias.
        /// </summary>
        private async Task AutoTuneGeneratedVarFileAsync(string varPath)
        {
            string text = File.ReadAllText(varPath, SPSSConnectorClass.LegacyTextEncoding);
            string newLine = GetAutoTuneSourceNewLine(text);
            List<AutoTuneVarBlock> blocks = ParseAutoTuneVarBlocks(text);
            var accepted = new Dictionary<int, AutoTuneVarDecision>();
            // The provider is read once, so every block in this pass goes to the same plugin even
            // if the field changes while a call is awaited.
            string adviceProvider = _autoTuneVarAdviceProvider;

            for (int index = 0; index < blocks.Count; index++)
            {
                AutoTuneVarBlock block = blocks[index];
                // A block that already has a range line (HasSg) is left as it is, so running the
                // pass twice does not add a second set of net lines.
                if (block.CandidateKind == AutoTuneScaleKind.None || block.HasSg)
                {
                    continue;
                }

                if (block.HasCafeteriaAlias)
                {
                    // Blocks are visited in file order, so an alias inherits a decision only when
                    // its source block comes earlier; if the source comes later, the alias gets
                    // nothing.
                    int source = FindAutoTuneAliasSource(blocks, block);
                    if (source >= 0 && accepted.ContainsKey(source))
                    {
                        accepted[index] = accepted[source];
                    }

                    continue;
                }

                string blockText = string.Join("\n", GetHeadlessAutoTuneClassifierLines(block));
                List<string> response = await Task.Run(() => PluginManager.Instance.PerformPluginAction(
                    adviceProvider,
                    "classifyVarBlock",
                    new[] { blockText }));
                // A null reply, a reply with fewer than two entries, or a first entry other than
                // "OK" leaves the block unchanged.
                if (response == null || response.Count < 2 || !string.Equals(response[0], "OK", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                AutoTuneVarDecision decision = ParseHeadlessAutoTuneDecision(response[1]);
                // The classifier only confirms the candidate. For example, a 1-5 block that comes
                // back as a 7-point decision is rejected.
                if (decision.Kind == block.CandidateKind)
                {
                    accepted[index] = decision;
                }
            }

            var lines = new List<string>();
            for (int index = 0; index < blocks.Count; index++)
            {
                // Every block's lines are written back in order, including any lines before the
                // first declaration, so only the net lines are new.
                lines.AddRange(blocks[index].Lines);
                // Alias blocks get no lines of their own, because they take over the source's net
                // lines through the alias.
                if (accepted.ContainsKey(index) && !blocks[index].HasCafeteriaAlias)
                {
                    // The net lines follow the block's last answer line.
                    int lastAnswer = lines.FindLastIndex(line => TryParseHeadlessAutoTuneAnswer(line, out _));
                    lines.InsertRange(lastAnswer + 1, BuildHeadlessAutoTuneSgLines(blocks[index]));
                }
            }

            File.WriteAllText(varPath, JoinAutoTuneLines(lines, text, newLine), SPSSConnectorClass.LegacyTextEncoding);
            // Stored only after the file is written, so an exception while writing leaves the
            // previous pass's state in place.
            _autoTuneVarBlocks = blocks;
            _autoTuneAcceptedDecisions = accepted;
        }

        /// <summary>
        /// Adds the battery aggregates of the accepted blocks to the VAR, after the battery's last
        /// block, and a table line for each to the JOB, after the table line of that block.
        /// </summary>
        private void AddAutoTuneAggregateVariablesToJob(string jobPath, string varPath)
        {
            Dictionary<int, List<string>> aggregates = BuildHeadlessAutoTuneAggregateLinesByLastBlock(_autoTuneVarBlocks, _autoTuneAcceptedDecisions);
            if (aggregates.Count == 0)
            {
                return;
            }

            string varText = File.ReadAllText(varPath, SPSSConnectorClass.LegacyTextEncoding);
            List<string> varLines = SplitAutoTuneLines(varText);
            string jobText = File.ReadAllText(jobPath, SPSSConnectorClass.LegacyTextEncoding);
            List<string> jobLines = SplitAutoTuneLines(jobText);

            // Later blocks are handled first; each position is found again by name, so earlier
            // insertions do not need offset tracking.
            foreach (KeyValuePair<int, List<string>> aggregate in aggregates.OrderByDescending(item => item.Key))
            {
                string lastName = _autoTuneVarBlocks[aggregate.Key].Name;
                int declaration = varLines.FindIndex(line => line.StartsWith("*", StringComparison.Ordinal) && string.Equals(ParseHeadlessAutoTuneName(line), lastName, StringComparison.OrdinalIgnoreCase));
                // The block ends before the next declaration line; with no later declaration, or
                // no matching declaration at all, the aggregates are appended at the end of the
                // VAR.
                int end = declaration < 0 ? -1 : varLines.FindIndex(declaration + 1, line => line.StartsWith("*", StringComparison.Ordinal));
                varLines.InsertRange(end < 0 ? varLines.Count : end, aggregate.Value);

                // The JOB line names the block with dots turned into underscores, for example
                // "Q1.a" becomes "?3 Q1_a".
                string lastTable = "?3 " + lastName.Replace(".", "_");
                int table = jobLines.FindIndex(line => string.Equals(line.Trim(), lastTable, StringComparison.OrdinalIgnoreCase));
                if (table < 0)
                {
                    // When that table line is missing, the last "?3 " line in the JOB is used
                    // instead.
                    table = jobLines.FindLastIndex(line => line.TrimStart().StartsWith("?3 ", StringComparison.Ordinal));
                }

                // If the JOB has no "?3 " line at all, the VAR still gets the aggregates but the
                // JOB gets no table lines.
                if (table >= 0)
                {
                    // Only the aggregate's declaration lines (starting with "*") become table
                    // lines; the answer lines under them are VAR-only.
                    jobLines.InsertRange(table + 1, aggregate.Value
                        .Where(line => line.StartsWith("*", StringComparison.Ordinal))
                        .Select(line => "?3 " + ParseHeadlessAutoTuneName(line)));
                }
            }

            // Each file is joined with its own line ending and keeps or omits its own final line
            // break.
            File.WriteAllText(varPath, JoinAutoTuneLines(varLines, varText, GetAutoTuneSourceNewLine(varText)), SPSSConnectorClass.LegacyTextEncoding);
            File.WriteAllText(jobPath, JoinAutoTuneLines(jobLines, jobText, GetAutoTuneSourceNewLine(jobText)), SPSSConnectorClass.LegacyTextEncoding);
        }

        /// <summary>
        /// A block starts at a "*" declaration line. Only single questions mapped to one SPSS
        /// variable get a candidate: the longest run of codes from 1 (or from 0) that is 4, 5, 7 or
        /// 10 points long, or an NPS run of 0-10 or 1-11; the other codes are left to the advice
        /// provider to exclude.
        /// </summary>
        private static List<AutoTuneVarBlock> ParseAutoTuneVarBlocks(string text)
        {
            var blocks = new List<AutoTuneVarBlock>();
            foreach (string line in SplitAutoTuneLines(text))
            {
                // Text before the first declaration forms a block of its own; it never matches the
                // declaration pattern, so it is copied through unchanged.
                if (line.StartsWith("*", StringComparison.Ordinal) || blocks.Count == 0)
                {
                    blocks.Add(new AutoTuneVarBlock());
                }

                blocks[blocks.Count - 1].Lines.Add(line);
            }

            foreach (AutoTuneVarBlock block in blocks)
            {
                string declaration = block.Lines[0];
                // The declaration needs a name with no "*", whitespace or colon, an optional part
                // of digits, "L" and digits or dots, and one SPSS name in brackets. A comma, as in
                // "[SPSS:a,b]", fails the match, so that block gets no candidate.
                Match single = Regex.Match(declaration, @"^\*[^*\s:]+(?:\s+\d+L[\d.]+)?\s+\[SPSS:([^\],]+)\]:\s*(.*)$");
                if (!single.Success)
                {
                    continue;
                }

                block.Name = ParseHeadlessAutoTuneName(declaration);
                block.SpssName = single.Groups[1].Value.Trim();
                block.QuestionText = single.Groups[2].Value.Trim();
                foreach (string line in block.Lines.Skip(1))
                {
                    if (TryParseHeadlessAutoTuneAnswer(line, out AutoTuneVarAnswer answer))
                    {
                        answer.Text = CleanHeadlessAutoTuneAnswerLabel(answer.Text);
                        block.Answers.Add(answer);
                    }
                    else if (TryParseHeadlessAutoTuneAlias(line, out _))
                    {
                        block.HasCafeteriaAlias = true;
                    }
                    else if (Regex.IsMatch(line, @"^\s*-?\d+\s*-\s*-?\d+\s*:"))
                    {
                        block.HasSg = true;
                    }
                }
            }

            // An alias block takes the answer codes of the block it names.
            foreach (AutoTuneVarBlock block in blocks.Where(item => item.HasCafeteriaAlias))
            {
                int source = FindAutoTuneAliasSource(blocks, block);
                if (source >= 0)
                {
                    // The alias shares the source's list object rather than a copy, so both blocks
                    // see the same codes and get the same candidate.
                    block.Answers = blocks[source].Answers;
                }
            }

            foreach (AutoTuneVarBlock block in blocks.Where(item => item.Name != null))
            {
                var codes = new HashSet<int>(block.Answers.Select(answer => answer.Code));
                // The run counts upward from 0 when code 0 exists, otherwise from 1. Codes
                // {1,2,3,4,5,9} give 1-5, five points and Scale5, and 9 is left out. Codes {0..10}
                // or {1..11} give eleven points and Nps.
                int start = codes.Contains(0) ? 0 : 1;
                int end = start;
                while (codes.Contains(end + 1))
                {
                    end++;
                }

                // A block whose run the helper rejects gets no candidate and no scale range.
                if (!ContainsHeadlessAutoTuneCodes(codes, start, end))
                {
                    continue;
                }

                // Codes {0..5} give six points from 0, which matches no kind. The range is still
                // recorded, but CandidateKind stays None, so the block is skipped.
                int points = end - start + 1;
                block.ScaleStart = start;
                block.ScaleEnd = end;
                if (points == 11)
                {
                    block.CandidateKind = AutoTuneScaleKind.Nps;
                }
                else if (start == 1 && points == 4)
                {
                    block.CandidateKind = AutoTuneScaleKind.Scale4;
                }
                else if (start == 1 && points == 5)
                {
                    block.CandidateKind = AutoTuneScaleKind.Scale5;
                }
                else if (start == 1 && points == 7)
                {
                    block.CandidateKind = AutoTuneScaleKind.Scale7;
                }
                else if (start == 1 && points == 10)
                {
                    block.CandidateKind = AutoTuneScaleKind.Scale10;
                }
            }

            return blocks;
        }

        /// <summary>
        /// The index of the block that an alias block's "=ID" line names, or -1.
        /// </summary>
        private static int FindAutoTuneAliasSource(List<AutoTuneVarBlock> blocks, AutoTuneVarBlock block)
        {
            foreach (string line in block.Lines)
            {
                // The first alias line wins. Names are compared case-insensitively, and blocks
                // without a parsed name never match.
                if (TryParseHeadlessAutoTuneAlias(line, out string alias))
                {
                    return blocks.FindIndex(other => string.Equals(other.Name, alias, StringComparison.OrdinalIgnoreCase));
                }
            }

            return -1;
        }

        private static List<string> SplitAutoTuneLines(string text)
        {
            // CRLF is folded to LF before splitting; a lone CR stays inside its line.
            List<string> lines = text.Replace("\r\n", "\n").Split('\n').ToList();
            // The empty entry left by a final line break is dropped, so "a\nb\n" gives two lines
            // and "" gives none; JoinAutoTuneLines puts the break back.
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }

            return lines;
        }

        /// <summary>
        /// Joins with the source's own line ending, and ends with one when the source did.
        /// </summary>
        private static string JoinAutoTuneLines(List<string> lines, string sourceText, string newLine)
        {
            string text = string.Join(newLine, lines);
            // The check is on "\n", so it covers sources ending in either LF or CRLF.
            return sourceText.EndsWith("\n", StringComparison.Ordinal) ? text + newLine : text;
        }
    }
}
