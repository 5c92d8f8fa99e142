/*
 * Turns accepted auto-tune scale decisions into script lines, parses the model's replies, and
 * backs parts of the variable tree and frequency grid. Aggregation walks the accepted decisions
 * and maps each one to its block and that block's box ranges. It splits each variable name into a
 * prefix and a numeric suffix and counts valid 1–99 responses in the loaded `_spssDataset`.
 * Families that agree on all of these values become aggregate blocks, keyed by the family's
 * highest block index. Without a loaded dataset, aggregation and base counts return empty or zero
 * results. The nested classes hold tree nodes, grid rows, syntax labels and a per-variable
 * frequency accumulator.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Aurora.App.CommandHandlers;
using SpssLib.DataReader;
using SpssLib.SpssDataset;
using SpssVariable = SpssLib.SpssDataset.Variable;

namespace SPSSConnector;

public sealed partial class Form1 : Form
{
    /// <summary>
    /// Maps a block's scale kind to fixed subgroup lines of the form "range: NAME (codes)": two
    /// lines for 4- and 5-point scales, four for 7- and 10-point scales, three for NPS, and nothing
    /// for any other kind. The NPS branch that tests `ScaleStart == 0` must stay ahead of the
    /// general NPS branch. Any other start, such as 1, gets codes shifted up by one: 1-7, 8-9,
    /// 10-11 instead of 0-6, 7-8, 9-10.
    /// </summary>
    private static IEnumerable<string> BuildHeadlessAutoTuneSgLines(AutoTuneVarBlock block)
    {
        if (block.CandidateKind == AutoTuneScaleKind.Scale4)
        {
            yield return "1-2: BOTTOM2BOX (1+2)";
            yield return "3-4: TOP2BOX (3+4)";
        }
        else if (block.CandidateKind == AutoTuneScaleKind.Scale5)
        {
            yield return "1-2: BOTTOM2BOX (1+2)";
            yield return "4-5: TOP2BOX (4+5)";
        }
        else if (block.CandidateKind == AutoTuneScaleKind.Scale7)
        {
            yield return "1-2: BOTTOM2BOX (1+2)";
            yield return "1-3: BOTTOM3BOX (1+2+3)";
            yield return "6-7: TOP2BOX (6+7)";
            yield return "5-7: TOP3BOX (5+6+7)";
        }
        else if (block.CandidateKind == AutoTuneScaleKind.Scale10)
        {
            yield return "1-2: BOTTOM2BOX (1+2)";
            yield return "1-3: BOTTOM3BOX (1+2+3)";
            yield return "9-10: TOP2BOX (9+10)";
            yield return "8-10: TOP3BOX (8+9+10)";
        }
        else if (block.CandidateKind == AutoTuneScaleKind.Nps && block.ScaleStart == 0)
        {
            yield return "0-6: DETRACTORS (0+1+2+3+4+5+6)";
            yield return "7-8: PASSIVES (7+8)";
            yield return "9-10: PROMOTERS (9+10)";
        }
        else if (block.CandidateKind == AutoTuneScaleKind.Nps)
        {
            yield return "1-7: DETRACTORS (1+2+3+4+5+6+7)";
            yield return "8-9: PASSIVES (8+9)";
            yield return "10-11: PROMOTERS (10+11)";
        }

    }

    /// <summary>
    /// Returns aggregate lines keyed by the block index after which they belong. Example: Q1_1,
    /// Q1_2 and Q1_3 are all accepted as Scale5 with equal valid counts. They form group "Q1_",
    /// whose prefix becomes "Q1", and emit Q1_TOP2BOX (range 4-5) and Q1_BOTTOM2BOX (range 1-2)
    /// under the largest of their block indexes.
    /// </summary>
    private Dictionary<int, List<string>> BuildHeadlessAutoTuneAggregateLinesByLastBlock(
        List<AutoTuneVarBlock> blocks,
        Dictionary<int, AutoTuneVarDecision> acceptedDecisions)
    {
        var aggregateLinesByLastBlock = new Dictionary<int, List<string>>();
        // Base counts read `_spssDataset`, so with no dataset or nothing accepted the result is an
        // empty dictionary, never null.
        if (blocks == null || acceptedDecisions == null || acceptedDecisions.Count == 0 || _spssDataset == null)
        {
            return aggregateLinesByLastBlock;
        }

        var candidates = new List<AutoTuneAggregateCandidate>();
        foreach (var kvp in acceptedDecisions)
        {
            // Decision keys outside the block list are skipped rather than causing an index error.
            AutoTuneVarBlock block = kvp.Key >= 0 && kvp.Key < blocks.Count ? blocks[kvp.Key] : null;
            if (block == null || string.IsNullOrWhiteSpace(block.SpssName) ||
                !TryGetHeadlessAutoTuneAggregateRanges(block, out string topRange, out string bottomRange, out string top3Range, out string bottom3Range))
            {
                continue;
            }

            // The lazy prefix and trailing digits split "Q12_3" into prefix "Q12_" and suffix 3. A
            // name without trailing digits, such as "AGE", cannot join a family and is skipped.
            Match match = Regex.Match(block.SpssName, @"^(.*?)(\d+)$");
            if (!match.Success || !int.TryParse(match.Groups[2].Value, out int suffixNumber))
            {
                continue;
            }

            // Drops variables that are missing from the dataset or have no response in 1..99.
            int baseCount = GetSpssVariableBaseCount(block.SpssName);
            if (baseCount <= 0)
            {
                continue;
            }

            candidates.Add(new AutoTuneAggregateCandidate
            {
                BlockIndex = kvp.Key,
                VarName = block.SpssName,
                Label = string.IsNullOrWhiteSpace(block.QuestionText) ? block.SpssName : block.QuestionText,
                GroupPrefix = match.Groups[1].Value,
                SuffixNumber = suffixNumber,
                BaseCount = baseCount,
                TopRange = topRange,
                BottomRange = bottomRange,
                Top3Range = top3Range,
                Bottom3Range = bottom3Range
            });
        }

        // Prefix grouping ignores case, so "q1_" and "Q1_" land in one family.
        foreach (IGrouping<string, AutoTuneAggregateCandidate> group in candidates.GroupBy(candidate => candidate.GroupPrefix, StringComparer.OrdinalIgnoreCase))
        {
            // Ordering by the numeric suffix puts item 2 before item 10, which string order would
            // not. The name breaks ties.
            var orderedVariables = group
                .OrderBy(candidate => candidate.SuffixNumber)
                .ThenBy(candidate => candidate.VarName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Only aggregate groups with two or more items
            if (orderedVariables.Count < 2)
            {
                continue;
            }

            // Every member must share the valid count and all four ranges. Mixing a Scale5 item
            // with a Scale7 item, or items with unequal base counts, drops the whole family. Null
            // three-box ranges compare as empty.
            if (orderedVariables.Select(candidate => candidate.BaseCount).Distinct().Count() != 1 ||
                orderedVariables.Select(candidate => candidate.TopRange).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1 ||
                orderedVariables.Select(candidate => candidate.BottomRange).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1 ||
                orderedVariables.Select(candidate => candidate.Top3Range ?? string.Empty).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1 ||
                orderedVariables.Select(candidate => candidate.Bottom3Range ?? string.Empty).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
            {
                continue;
            }

            // Keying by the highest block index, not by the order of the suffixes, lets the caller
            // place the aggregate after the family's last block.
            int lastBlockIndex = orderedVariables.Max(candidate => candidate.BlockIndex);
            string groupPrefix = BuildHeadlessAutoTuneAggregatePrefix(group.Key);
            var aggregateLines = new List<string>();
            aggregateLines.AddRange(BuildHeadlessAutoTuneAggregateBlock(
                groupPrefix + "_TOP2BOX",
                groupPrefix + ".TOP2BOX",
                orderedVariables,
                orderedVariables[0].TopRange));
            aggregateLines.AddRange(BuildHeadlessAutoTuneAggregateBlock(
                groupPrefix + "_BOTTOM2BOX",
                groupPrefix + ".BOTTOM2BOX",
                orderedVariables,
                orderedVariables[0].BottomRange));
            // Both three-box ranges are set only for Scale7 and Scale10, so 4- and 5-point
            // families get just the two-box aggregates.
            if (!string.IsNullOrWhiteSpace(orderedVariables[0].Top3Range) && !string.IsNullOrWhiteSpace(orderedVariables[0].Bottom3Range))
            {
                aggregateLines.AddRange(BuildHeadlessAutoTuneAggregateBlock(
                    groupPrefix + "_TOP3BOX",
                    groupPrefix + ".TOP3BOX",
                    orderedVariables,
                    orderedVariables[0].Top3Range));
                aggregateLines.AddRange(BuildHeadlessAutoTuneAggregateBlock(
                    groupPrefix + "_BOTTOM3BOX",
                    groupPrefix + ".BOTTOM3BOX",
                    orderedVariables,
                    orderedVariables[0].Bottom3Range));
            }

            if (!aggregateLinesByLastBlock.ContainsKey(lastBlockIndex))
            {
                aggregateLinesByLastBlock[lastBlockIndex] = new List<string>();
            }

            aggregateLinesByLastBlock[lastBlockIndex].AddRange(aggregateLines);
        }

        return aggregateLinesByLastBlock;
    }

    /// <summary>
    /// Only the four point scales yield ranges. NPS and None return false, so NPS blocks never join
    /// an aggregate. The outs are reset first, so a false result, or the unused three-box ranges
    /// for 4- and 5-point scales, leave empty strings.
    /// </summary>
    private static bool TryGetHeadlessAutoTuneAggregateRanges(
        AutoTuneVarBlock block,
        out string topRange,
        out string bottomRange,
        out string top3Range,
        out string bottom3Range)
    {
        topRange = string.Empty;
        bottomRange = string.Empty;
        top3Range = string.Empty;
        bottom3Range = string.Empty;

        if (block == null)
        {
            return false;
        }

        if (block.CandidateKind == AutoTuneScaleKind.Scale4)
        {
            bottomRange = "1-2";
            topRange = "3-4";
            return true;
        }

        if (block.CandidateKind == AutoTuneScaleKind.Scale5)
        {
            bottomRange = "1-2";
            topRange = "4-5";
            return true;
        }

        if (block.CandidateKind == AutoTuneScaleKind.Scale7)
        {
            bottomRange = "1-2";
            topRange = "6-7";
            bottom3Range = "1-3";
            top3Range = "5-7";
            return true;
        }

        if (block.CandidateKind == AutoTuneScaleKind.Scale10)
        {
            bottomRange = "1-2";
            topRange = "9-10";
            bottom3Range = "1-3";
            top3Range = "8-10";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Counts records whose value converts to a number in 1..99 inclusive; null, non-numeric, 0 and
    /// codes above 99 are left out. Example: values 3, 0, 99, null, 5 give 3.
    /// </summary>
    private int GetSpssVariableBaseCount(string variableName)
    {
        SpssVariable variable = FindSpssVariable(variableName);
        if (variable == null || _spssDataset == null)
        {
            return 0;
        }

        int count = 0;
        foreach (Record record in _spssDataset.Records)
        {
            object rawValue = record.GetValue(variable);
            if (rawValue != null && TryConvertSpssValueToDouble(rawValue, out double value) && value >= 1.0 && value <= 99.0)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Linear scan that ignores case and returns the first match. It returns null for a blank name
    /// or no dataset.
    /// </summary>
    private SpssVariable FindSpssVariable(string variableName)
    {
        if (_spssDataset == null || string.IsNullOrWhiteSpace(variableName))
        {
            return null;
        }

        foreach (SpssVariable candidate in _spssDataset.Variables)
        {
            if (string.Equals(candidate.Name, variableName, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return null;
    }

    private static bool TryConvertSpssValueToDouble(object rawValue, out double value)
    {
        value = 0.0;
        if (rawValue == null)
        {
            return false;
        }

        if (rawValue is IConvertible)
        {
            try
            {
                value = Convert.ToDouble(rawValue, CultureInfo.InvariantCulture);
                return !double.IsNaN(value);
            }
            catch
            {
            }
        }

        return double.TryParse(
                   Convert.ToString(rawValue),
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out value) ||
               double.TryParse(
                   Convert.ToString(rawValue),
                   NumberStyles.Float,
                   CultureInfo.CurrentCulture,
                   out value);
    }

    /// <summary>
    /// Strips trailing separators so the generated names read cleanly: "Q1_" and "Q1." both become
    /// "Q1". Null becomes "".
    /// </summary>
    private static string BuildHeadlessAutoTuneAggregatePrefix(string groupPrefix)
    {
        return (groupPrefix ?? string.Empty).TrimEnd('_', '.', '-', ' ');
    }

    /// <summary>
    /// Emits one aggregate block: a blank line, a "*name: label" header, a fixed option line, a
    /// "fi" line on the first variable with 1-99, one "!C" line per variable with the shared range
    /// and that variable's label, and a closing blank line. It yields nothing when the name or
    /// range is blank or there are no candidates.
    /// </summary>
    private static IEnumerable<string> BuildHeadlessAutoTuneAggregateBlock(
        string variableName,
        string label,
        List<AutoTuneAggregateCandidate> candidates,
        string range)
    {
        if (string.IsNullOrWhiteSpace(variableName) || candidates == null || candidates.Count == 0)
        {
            yield break;
        }

        if (string.IsNullOrWhiteSpace(range))
        {
            yield break;
        }

        yield return string.Empty;
        yield return "*" + variableName + ": " + label;
        yield return "OPT vbt,#vba";
        yield return "fi " + candidates[0].VarName + ",1-99:";
        foreach (var candidate in candidates)
        {
            yield return "!C " + candidate.VarName + "," + range + ": " + candidate.Label;
        }
        yield return string.Empty;
    }

    /// <summary>
    /// The lowercase names returned here are the first alias each kind accepts in
    /// `ParseHeadlessAutoTuneDecision`.
    /// </summary>
    private static string AutoTuneScaleKindToString(AutoTuneScaleKind kind)
    {
        if (kind == AutoTuneScaleKind.Scale4)
        {
            return "scale_4";
        }

        if (kind == AutoTuneScaleKind.Scale5)
        {
            return "scale_5";
        }

        if (kind == AutoTuneScaleKind.Scale7)
        {
            return "scale_7";
        }

        if (kind == AutoTuneScaleKind.Scale10)
        {
            return "scale_10";
        }

        if (kind == AutoTuneScaleKind.Nps)
        {
            return "nps";
        }

        return "none";
    }

    /// <summary>
    /// Regex-based extraction rather than full JSON parsing, so the first matching property wins.
    /// Example: {"scale_type":"Likert_5","exclude_codes":[98, 99, 98]} gives Scale5 with exclude
    /// codes 98 and 99. An unknown or missing scale_type leaves Kind as None.
    /// </summary>
    private static AutoTuneVarDecision ParseHeadlessAutoTuneDecision(string json)
    {
        AutoTuneVarDecision decision = new AutoTuneVarDecision
        {
            Kind = AutoTuneScaleKind.None
        };

        // A response wrapper with a "text" property carries the model output as an escaped string,
        // so that inner text is parsed instead of the wrapper.
        string responseText = TryExtractHeadlessOpenAiText(json);
        if (!string.IsNullOrWhiteSpace(responseText))
        {
            json = responseText;
        }

        // The value is lowercased, so matching against the aliases ignores case.
        Match scaleTypeMatch = Regex.Match(json ?? string.Empty, "\"scale_type\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
        string scaleType = scaleTypeMatch.Success ? scaleTypeMatch.Groups[1].Value.ToLowerInvariant() : string.Empty;
        if (scaleType == "scale_4" || scaleType == "four_point" || scaleType == "4_point" || scaleType == "likert_4")
        {
            decision.Kind = AutoTuneScaleKind.Scale4;
        }
        else if (scaleType == "scale_5" || scaleType == "five_point" || scaleType == "5_point" || scaleType == "likert_5")
        {
            decision.Kind = AutoTuneScaleKind.Scale5;
        }
        else if (scaleType == "scale_7" || scaleType == "seven_point" || scaleType == "7_point" || scaleType == "likert_7")
        {
            decision.Kind = AutoTuneScaleKind.Scale7;
        }
        else if (scaleType == "scale_10" || scaleType == "ten_point" || scaleType == "10_point" || scaleType == "likert_10")
        {
            decision.Kind = AutoTuneScaleKind.Scale10;
        }
        else if (scaleType == "nps" || scaleType == "net_promoter_score")
        {
            decision.Kind = AutoTuneScaleKind.Nps;
        }

        Match excludeMatch = Regex.Match(json ?? string.Empty, "\"exclude_codes\"\\s*:\\s*\\[([^\\]]*)\\]", RegexOptions.IgnoreCase);
        if (excludeMatch.Success)
        {
            // Pulls every signed integer out of the array body, so non-numeric entries are ignored
            // and duplicates are added once.
            foreach (Match codeMatch in Regex.Matches(excludeMatch.Groups[1].Value, @"-?\d+"))
            {
                if (int.TryParse(codeMatch.Value, out int code) && !decision.ExcludeCodes.Contains(code))
                {
                    decision.ExcludeCodes.Add(code);
                }
            }
        }

        return decision;
    }

    /// <summary>
    /// Takes the first "text" string property. The pattern accepts escaped quotes inside the value,
    /// and `Regex.Unescape` turns backslash escapes such as \n and \" back into characters. Returns
    /// "" when no such property exists.
    /// </summary>
    private static string TryExtractHeadlessOpenAiText(string json)
    {
        Match textMatch = Regex.Match(json ?? string.Empty, "\"text\"\\s*:\\s*\"(?<text>(?:\\\\.|[^\"])*)\"", RegexOptions.Singleline);
        if (!textMatch.Success)
        {
            return string.Empty;
        }

        string escaped = textMatch.Groups["text"].Value;
        return Regex.Unescape(escaped);
    }

    /// <summary>
    /// Parses "code: text" lines with an optional minus sign and surrounding spaces. Example: " -1
    /// : Don't know" gives code -1 with text "Don't know", and the text may be empty.
    /// </summary>
    private static bool TryParseHeadlessAutoTuneAnswer(string line, out AutoTuneVarAnswer answer)
    {
        answer = null;
        Match match = Regex.Match(line ?? string.Empty, @"^\s*(-?\d+)\s*:\s*(.*)$");
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out int code))
        {
            return false;
        }

        answer = new AutoTuneVarAnswer
        {
            Code = code,
            Text = match.Groups[2].Value ?? string.Empty
        };
        return true;
    }

    /// <summary>
    /// Accepts "=alias" lines, so "= Q1a " gives "Q1a". A bare "=" or any line not starting with
    /// "=" returns false.
    /// </summary>
    private static bool TryParseHeadlessAutoTuneAlias(string line, out string alias)
    {
        alias = string.Empty;
        string trimmed = (line ?? string.Empty).Trim();
        if (!trimmed.StartsWith("=", StringComparison.Ordinal) || trimmed.Length <= 1)
        {
            return false;
        }

        alias = trimmed.Substring(1).Trim();
        return alias.Length > 0;
    }

    /// <summary>
    /// Removes leading asterisks and keeps the text up to the first space, tab or colon, so "*Q5:
    /// Satisfaction" gives "Q5". When no separator follows the name, the whole trimmed line is
    /// returned.
    /// </summary>
    private static string ParseHeadlessAutoTuneName(string declarationLine)
    {
        string trimmed = (declarationLine ?? string.Empty).TrimStart('*').Trim();
        int separatorIndex = trimmed.IndexOfAny(new[] { ' ', '\t', ':' });
        return separatorIndex > 0 ? trimmed.Substring(0, separatorIndex) : trimmed;
    }

    private static List<string> GetHeadlessAutoTuneClassifierLines(AutoTuneVarBlock block)
    {
        // Prefers `ClassifierLines`, falls back to `Lines`, and never returns null.
        return (block?.ClassifierLines ?? block?.Lines) ?? new List<string>();
    }

    /// <summary>
    /// True only when every code from start to end inclusive is present, so 1..3 needs 1, 2 and 3.
    /// A null set gives false. An empty range (start &gt; end) gives true.
    /// </summary>
    private static bool ContainsHeadlessAutoTuneCodes(HashSet<int> codes, int start, int end)
    {
        if (codes == null)
        {
            return false;
        }

        for (int code = start; code <= end; code++)
        {
            if (!codes.Contains(code))
            {
                return false;
            }
        }

        return true;
    }

    private static string CleanHeadlessAutoTuneAnswerLabel(string text)
    {
        // Removes a trailing "(n) [m]" suffix, so "Very good (5) [12]" becomes "Very good". Text
        // without that exact suffix is only trimmed.
        return Regex.Replace(text ?? string.Empty, @"\s*\(-?\d+\)\s*\[-?\d+\]\s*$", string.Empty).Trim();
    }

    /// <summary>
    /// Uses CRLF if it appears anywhere in the source, otherwise LF, so inserted lines match the
    /// file's line endings. Empty or null input gives LF.
    /// </summary>
    private static string GetAutoTuneSourceNewLine(string sourceText)
    {
        if (string.IsNullOrEmpty(sourceText))
        {
            return "\n";
        }

        return sourceText.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : "\n";
    }

    private void treeCheckAllButton_Click(object sender, EventArgs e)
    {
        // The parent is checked for a child selection, so one check covers the whole variable
        // group. Afterwards the tabs column and the tree are redrawn around the current node.
        foreach (SpssTreeNode node in GetSelectedNodes())
        {
            SpssTreeNode checkTarget = GetCheckTarget(node);
            if (checkTarget != null)
            {
                checkTarget.Checked = true;
            }
        }

        UpdateAuroraTabsColumn();
        RefreshVariableTree(GetCurrentNode());
    }

    private void treeUncheckAllButton_Click(object sender, EventArgs e)
    {
        // Mirrors the check-all handler, but clears the parent or root instead.
        foreach (SpssTreeNode node in GetSelectedNodes())
        {
            SpssTreeNode checkTarget = GetCheckTarget(node);
            if (checkTarget != null)
            {
                checkTarget.Checked = false;
            }
        }

        UpdateAuroraTabsColumn();
        RefreshVariableTree(GetCurrentNode());
    }

    private static SpssTreeNode GetCheckTarget(SpssTreeNode node)
    {
        if (node == null)
        {
            return null;
        }

        // Goes only one level up, so on deeper trees a grandchild maps to its direct parent.
        return node.Parent ?? node;
    }
    /// <summary>
    /// Visits only roots and their direct children. Each root is updated before its children
    /// because children copy their parent's text.
    /// </summary>
    private void UpdateAuroraTabsColumn()
    {
        foreach (SpssTreeNode rootNode in _rootNodes)
        {
            UpdateAuroraTabsColumnOfNode(rootNode);
            foreach (SpssTreeNode child in rootNode.Children)
            {
                UpdateAuroraTabsColumnOfNode(child);
            }
        }
    }

    /// <summary>
    /// A child copies its parent's text. An unchecked root shows "not used", and a checked root
    /// with children shows its `TypeText`. A checked leaf root shows "text" when its write format
    /// type is A, the string format, and "single" otherwise.
    /// </summary>
    private static void UpdateAuroraTabsColumnOfNode(SpssTreeNode node)
    {
        if (node.Parent != null)
        {
            node.AuroraTabsText = node.Parent.AuroraTabsText;
            return;
        }

        if (!node.Checked)
        {
            node.AuroraTabsText = "not used";
            return;
        }

        if (node.HasChildren)
        {
            node.AuroraTabsText = node.TypeText;
            return;
        }

        node.AuroraTabsText = node.Variable != null && node.Variable.WriteFormat.FormatType.ToString() == "A"
            ? "text"
            : "single";
    }

    private void simpleButton1_Click(object sender, EventArgs e)
    {
        // The guide button only runs the connector guide command.
        new SPSSConnectorGuideCommandHandler().Execute();
    }

    /// <summary>
    /// Colour palette for the flat styling: background, surfaces, sidebar, primary and hover, muted
    /// text, grid lines, header, selection, text and secondary buttons.
    /// </summary>
    private static readonly Color MetroBackgroundColor = Color.FromArgb(245, 247, 250);
    private static readonly Color MetroSurfaceColor = Color.White;
    private static readonly Color MetroSidebarColor = Color.FromArgb(248, 250, 252);
    private static readonly Color MetroSidebarAccentColor = Color.FromArgb(0, 120, 215);
    private static readonly Color MetroSidebarBorderColor = Color.FromArgb(226, 232, 240);
    private static readonly Color MetroPrimaryColor = Color.FromArgb(0, 120, 215);
    private static readonly Color MetroPrimaryHoverColor = Color.FromArgb(0, 99, 177);
    private static readonly Color MetroMutedColor = Color.FromArgb(107, 114, 128);
    private static readonly Color MetroGridLineColor = Color.FromArgb(226, 232, 240);
    private static readonly Color MetroHeaderColor = Color.FromArgb(243, 244, 246);
    private static readonly Color MetroSelectionColor = Color.FromArgb(225, 239, 255);
    private static readonly Color MetroTextColor = Color.FromArgb(23, 37, 84);
    private static readonly Color MetroSecondaryButtonColor = Color.FromArgb(241, 245, 249);
    private static readonly Color MetroSecondaryHoverColor = Color.FromArgb(226, 232, 240);

    /// <summary>
    /// Node of the variable tree. `Level` is worked out recursively from the parent chain.
    /// `IsGroup` marks a node with children but no SPSS variable. Nodes start expanded.
    /// </summary>
    private sealed class SpssTreeNode
    {
        public string Id { get; set; }
        public string TypeText { get; set; }
        public string LabelText { get; set; }
        public string OriginalLabelText { get; set; }
        public string StatisticsText { get; set; }
        public string AuroraTabsText { get; set; }
        public SpssVariable Variable { get; set; }
        public SpssTreeNode Parent { get; set; }
        public bool Checked { get; set; }
        public int Level => Parent == null ? 0 : Parent.Level + 1;
        public List<SpssTreeNode> Children { get; } = new List<SpssTreeNode>();
        public bool HasChildren => Children.Count > 0;
        public bool Expanded { get; set; } = true;
        public bool IsGroup => Variable == null && HasChildren;
    }

    /// <summary>
    /// One row of the value/frequency grid: the formatted value, its label, its count and the
    /// formatted percentage.
    /// </summary>
    private sealed class ValueGridRow
    {
        public string ValueText { get; set; }
        public string LabelText { get; set; }
        public int Count { get; set; }
        public string PercentText { get; set; }
    }

    /// <summary>
    /// Outcome of a frequency pass. Rows are keyed by variable name, ignoring case.
    /// </summary>
    private sealed class FrequencyBuildResult
    {
        public TimeSpan Elapsed { get; set; }
        public int RowsRead { get; set; }
        public int VariableCount { get; set; }
        public Dictionary<string, List<ValueGridRow>> RowsByVariable { get; set; } =
            new Dictionary<string, List<ValueGridRow>>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Labels read from SPSS syntax, keyed by variable name ignoring case. Value labels are further
    /// keyed by numeric value.
    /// </summary>
    private sealed class SpssSyntaxLabels
    {
        public Dictionary<string, string> VariableLabels { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, Dictionary<double, string>> ValueLabels { get; } =
            new Dictionary<string, Dictionary<double, string>>(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class SpssSyntaxToken
    {
        /// <summary>
        /// `Quoted` tells a quoted string literal apart from a bare word with the same text.
        /// </summary>
        public string Text { get; set; }
        public bool Quoted { get; set; }
    }

    private sealed partial class FrequencyAccumulator
    {
        /// <summary>
        /// Only one of the two count dictionaries exists, chosen by the variable type, and every
        /// later branch relies on `_isText` to pick the right one.
        /// </summary>
        private readonly SpssVariable _variable;
        private readonly bool _isText;
        private readonly Dictionary<double, int> _numericCounts;
        private readonly Dictionary<string, int> _textCounts;
        private int _totalCount;
        private int _systemMissingCount;

        public FrequencyAccumulator(SpssVariable variable)
        {
            _variable = variable;
            // Text type is detected by comparing the type's name with "Text".
            _isText = variable.Type.ToString() == "Text";
            _numericCounts = _isText ? null : new Dictionary<double, int>();
            _textCounts = _isText ? new Dictionary<string, int>(StringComparer.Ordinal) : null;
        }

        /// <summary>
        /// Null and NaN add to the system-missing count. Text values are trimmed, and empty text is
        /// counted under one placeholder key. A non-null numeric value that is not `IConvertible`
        /// is ignored entirely. `_totalCount` counts only values that were tallied, so missing
        /// values are excluded from percentage bases.
        /// </summary>
        public void Add(object rawValue)
        {
            if (rawValue == null)
            {
                _systemMissingCount++;
                return;
            }

            if (_isText)
            {
                string text = rawValue.ToString().Trim();
                if (string.IsNullOrEmpty(text))
                {
                    text = T("status.blank", "(blank)");
                }

                _textCounts.TryGetValue(text, out int textCount);
                _textCounts[text] = textCount + 1;
                _totalCount++;
                return;
            }

            if (!(rawValue is IConvertible convertible))
            {
                return;
            }

            double value = convertible.ToDouble(null);
            if (double.IsNaN(value))
            {
                _systemMissingCount++;
                return;
            }

            _numericCounts.TryGetValue(value, out int numericCount);
            _numericCounts[value] = numericCount + 1;
            _totalCount++;
        }

        /// <summary>
        /// Text and numeric variables build their rows in different ways.
        /// </summary>
        public List<ValueGridRow> ToRows()
        {
            if (!_isText)
            {
                return BuildNumericRows();
            }

            return BuildTextRows();
        }

        /// <summary>
        /// Merges labelled codes with observed values in ascending order, so a labelled code with
        /// no responses still gets a zero row. Example: labels 1, 2, 3 and observed values 1, 1, 4
        /// give rows 1(2), 2(0), 3(0), 4(1). Each percentage is taken against a total of 3 by
        /// `FormatPercent`, and the finished list is passed to `AppendSystemMissingRow`.
        /// </summary>
        private List<ValueGridRow> BuildNumericRows()
        {
            var labels = _variable.ValueLabels.OrderBy(item => item.Key).ToList();
            var values = new SortedSet<double>(labels.Select(item => item.Key));
            foreach (double value in _numericCounts.Keys)
            {
                values.Add(value);
            }

            var rows = values.Select(value =>
            {
                _numericCounts.TryGetValue(value, out int count);
                return new ValueGridRow
                {
                    ValueText = FormatNumericValue(value, _variable),
                    LabelText = ResolveValueLabel(labels, value, _variable),
                    Count = count,
                    PercentText = FormatPercent(count, _totalCount)
                };
            }).ToList();

            AppendSystemMissingRow(rows);
            return rows;
        }
    }
}
