/*
 * Handles the variable-tree commands of the connector form and the final export. Multi-question
 * groups are made in three ways: automatically from candidates detected on a worker thread over a
 * snapshot of the root nodes, by hand from a contiguous, equal-width selection, or undone by
 * splicing a group's children back into the root list. An SPSS syntax file can be imported: its
 * encoding is detected, the text is split into tokens, VARIABLE LABELS and (ADD) VALUE LABELS
 * commands are parsed, and the results are written onto dataset variables and tree nodes, which
 * invalidates the shared frequency cache. Accepting builds the export variable and definition
 * lists from the tree, then writes the XML, VAR, JOB and DAT files in that order, with the DAT
 * file written on a worker thread that reports progress.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Globalization;
using System.Windows.Forms;
using System.IO;

using System.Threading.Tasks;

using SpssLib.SpssDataset;
using SpssLib.DataReader;

using Aurora.Runtime;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics.Tracing;

namespace SPSSConnector
{
    public sealed partial class Form1 : Form
    {
        /// <summary>
        /// Runs detection off the UI thread. The guard stops re-entry while a run is in progress,
        /// and it needs a loaded dataset and at least two root nodes, because any group needs two
        /// members.
        /// </summary>
        private async void autoGroupMultiButton_Click(object sender, EventArgs e)
        {
            if (_isAutoGrouping || _spssDataset == null || _rootNodes.Count <= 1)
                return;

            // ToList copies the list, so the worker thread enumerates a fixed copy rather than
            // _rootNodes itself.
            var rootNodesSnapshot = _rootNodes.ToList();

            // Paired with EndAutoGroupingUi in the finally block, so the UI state is restored
            // whether detection succeeds, throws or finds nothing.
            BeginAutoGroupingUi();
            List<AutoGroupCandidate> candidates;

            try
            {
                // A Progress<T> created here captures the UI synchronization context, so
                // SetOperationProgress callbacks raised from the worker threads run on the UI
                // thread.
                var progress = new Progress<SpssLoadProgress>(SetOperationProgress);

                // The cache is built at most once until it is invalidated. Importing labels resets
                // _allFrequenciesCached, which forces a rebuild on the next run. The result is
                // applied after the await, back on the UI thread.
                if (!_allFrequenciesCached)
                {
                    var buildResult = await Task.Run(() =>
                        BuildAllFrequencyCache(progress));

                    ApplyFrequencyBuildResult(buildResult);
                }

                candidates = await Task.Run(() =>
                    DetectAutoGroupCandidates(rootNodesSnapshot, progress));
            }
            catch (Exception ex)
            {
                // The finally block runs only after this dialog is dismissed, so the auto-grouping
                // UI state stays in place while the error is shown. The return skips all grouping.
                MessageBox.Show(
                    T(
                        "dialog.autoGroupFailed",
                        "Automatic multi grouping failed.")
                    + Environment.NewLine
                    + Environment.NewLine
                    + ex.Message,
                    T(
                        "form.autoGroupMulti",
                        "Auto-group multi questions"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return;
            }
            finally
            {
                EndAutoGroupingUi();
            }

            if (candidates.Count == 0)
            {
                MessageBox.Show(
                    T(
                        "dialog.noAutoGroups",
                        "No matching multi-question groups were detected."),
                    T(
                        "form.autoGroupMulti",
                        "Auto-group multi questions"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return;
            }

            SpssTreeNode lastCreatedNode = null;

            // Candidates are handled from the highest StartIndex down. lastCreatedNode is set only
            // once, so the tree ends up selecting the group built from the highest-StartIndex
            // candidate that was actually grouped.
            foreach (var candidate in candidates
                .OrderByDescending(item => item.StartIndex))
            {
                // Detection ran on the snapshot, so each member is checked against the live root
                // list. Nodes no longer in _rootNodes are dropped, and a candidate left with fewer
                // than two is skipped.
                var candidateNodes = candidate.Nodes
                    .Where(node => _rootNodes.Contains(node))
                    .ToList();

                if (candidateNodes.Count < 2)
                    continue;

                // A member without a Variable makes the whole candidate be skipped, rather than
                // being grouped without that member.
                if (candidateNodes.Any(node => node.Variable == null))
                    continue;

                var node = GroupNodes(
                    candidateNodes,
                    candidate.GroupType);

                if (lastCreatedNode == null)
                    lastCreatedNode = node;
            }

            // The Aurora column and the tree are refreshed once after all groupings, and not at
            // all if no group was created.
            if (lastCreatedNode != null)
            {
                UpdateAuroraTabsColumn();
                RefreshVariableTree(lastCreatedNode);
            }
        }

        /// <summary>
        /// Checks the selection in the order GetSelectedNodes returns it. For example, variable
        /// indexes 4,5,6 with field widths 2,2,2 pass. Indexes 4,6 fail the continuity check, and
        /// widths 2,3 fail the equal-width check. A single-node selection skips the loop, and
        /// GroupSelectedNodes then ignores it.
        /// </summary>
        private void addMultiSeqButton_Click(object sender, EventArgs e)
        {
            var nodes = GetSelectedNodes();
            var firstVariable = nodes[0].Variable;
            int previousIndex = firstVariable.Index;
            int firstWidth = firstVariable.WriteFormat.FieldWidth;

            for (int i = 1; i < nodes.Count; i++)
            {
                var variable = nodes[i].Variable;

                // Each variable's Index must be exactly one more than the one before, so both gaps
                // and reversed order are rejected.
                if (previousIndex != variable.Index - 1)
                {
                    MessageBox.Show(
                        T(
                            "dialog.variablesNotContinuous",
                            "Selected variables are not in continuous order!"),
                        T(
                            "dialog.badVariableSelectionTitle",
                            "Improper variable selection"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);

                    return;
                }

                // Both the first width and the current width are checked on every pass, so any
                // width of 10 or more stops the grouping before the equal-width test runs.
                if (firstWidth >= 10 || variable.WriteFormat.FieldWidth >= 10)
                {
                    MessageBox.Show(
                        T(
                            "dialog.variableWidthTooLarge",
                            "Selected variables data field widths cannot be greater than 9!"),
                        T(
                            "dialog.badVariableSelectionTitle",
                            "Improper variable selection"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);

                    return;
                }

                if (firstWidth != variable.WriteFormat.FieldWidth)
                {
                    MessageBox.Show(
                        T(
                            "dialog.variableWidthsDiffer",
                            "Selected variables do not have the same data field widths!"),
                        T(
                            "dialog.badVariableSelectionTitle",
                            "Improper variable selection"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);

                    return;
                }

                previousIndex = variable.Index;
            }

            // The selection is read again inside GroupSelectedNodes, and the "multi seq" type is
            // passed to GroupNodes.
            GroupSelectedNodes("multi seq");
        }

        /// <summary>
        /// Empty or single selections are ignored. Otherwise the new group node is created, the
        /// Aurora column is updated, and the tree is redrawn with the group selected.
        /// </summary>
        private void GroupSelectedNodes(string groupType)
        {
            var nodes = GetSelectedNodes();
            if (nodes.Count <= 1)
                return;

            var node = GroupNodes(nodes, groupType);
            UpdateAuroraTabsColumn();
            RefreshVariableTree(node);
        }

        /// <summary>
        /// Acts only when exactly one node with children is selected. The group is removed from the
        /// root list and its children take its place, sorted by variable index. For example,
        /// children with indexes 7,5,6 come back as 5,6,7 at the group's former position.
        /// </summary>
        private void remMultiButton_Click(object sender, EventArgs e)
        {
            var nodes = GetSelectedNodes();
            if (nodes.Count != 1 || !nodes[0].HasChildren)
                return;

            var group = nodes[0];
            int groupIndex = _rootNodes.IndexOf(group);
            _rootNodes.RemoveAt(groupIndex);

            foreach (var child in group.Children)
            {
                child.Parent = null;
                // The child's original label is cleaned, falling back to its current LabelText
                // when no original was kept. Its display label is then rebuilt from its Id, so no
                // text from the group remains on it.
                child.OriginalLabelText = helpers.prepareLabel(
                    child.OriginalLabelText ?? child.LabelText);
                child.LabelText = BuildInitialQuestionLabel(
                    child.Id,
                    child.OriginalLabelText);
            }

            // Children without a Variable sort last, through int.MaxValue.
            var children = group.Children
                .OrderBy(node => node.Variable?.Index ?? int.MaxValue)
                .ToList();

            _rootNodes.InsertRange(groupIndex, children);
            UpdateAuroraTabsColumn();
            // FirstOrDefault gives null for a group with no children, so nothing specific is
            // selected.
            RefreshVariableTree(children.FirstOrDefault());
        }

        /// <summary>
        /// Imports labels from an SPSS syntax file into the loaded dataset. Reading, parsing and
        /// applying all sit inside one try, so any failure is shown as its message and the tree is
        /// left unrefreshed.
        /// </summary>
        private void applySpsLabelsButton_Click(object sender, EventArgs e)
        {
            if (_spssDataset == null || _rootNodes.Count == 0)
            {
                MessageBox.Show(
                    this,
                    T("dialog.loadSpssFirst", "Load an SPSS data file first."),
                    T("dialog.spssLabelsTitle", "SPSS labels"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return;
            }

            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = T(
                    "dialog.selectSpsSyntaxTitle",
                    "Select SPSS syntax file with labels");
                dialog.Filter = T(
                    "dialog.spsSyntaxFilter",
                    "SPSS syntax (*.sps)|*.sps|Syntax files (*.sps;*.txt)|*.sps;*.txt|All files (*.*)|*.*");
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;

                // Path.GetDirectoryName can return null or empty, and IsNullOrWhiteSpace covers
                // both. The dialog keeps its default folder unless the .sav folder exists.
                string savDirectory = string.IsNullOrWhiteSpace(_savFileName)
                    ? string.Empty
                    : Path.GetDirectoryName(_savFileName);

                if (!string.IsNullOrWhiteSpace(savDirectory)
                    && Directory.Exists(savDirectory))
                {
                    dialog.InitialDirectory = savDirectory;
                }

                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    // The file is read twice: once as bytes to choose the encoding, and once as
                    // text with it.
                    string syntax = File.ReadAllText(
                        dialog.FileName,
                        DetectSpssSyntaxEncoding(dialog.FileName));

                    var labels = ParseSpssSyntaxLabels(syntax);

                    ApplySpssSyntaxLabels(
                        labels,
                        out int variableLabelsApplied,
                        out int valueLabelsApplied);

                    UpdateAuroraTabsColumn();
                    RefreshVariableTree(GetCurrentNode());

                    // The second count is of value/label pairs applied, not of variables; three
                    // codes on two variables count as six.
                    _footerLabel.Text = string.Format(
                        T(
                            "status.appliedSpsLabels",
                            "Applied labels from {0}: {1} variable label(s), {2} value label(s)."),
                        Path.GetFileName(dialog.FileName),
                        variableLabelsApplied,
                        valueLabelsApplied);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        this,
                        ex.Message,
                        T(
                            "dialog.spsLabelsImportFailedTitle",
                            "SPSS labels import failed"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Chooses the encoding in three steps. A UTF-8 byte order mark gives UTF8. Otherwise, the
        /// whole file is decoded with a UTF-8 encoding that throws on invalid bytes; if that
        /// succeeds, including for plain ASCII or an empty file, that encoding is returned.
        /// Otherwise Encoding.Default is used.
        /// </summary>
        private static Encoding DetectSpssSyntaxEncoding(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Files shorter than three bytes yield a shorter array, which the length test sends
            // straight to the strict check.
            byte[] bom = bytes.Take(3).ToArray();

            if (bom.Length >= 3 && bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf)
                return Encoding.UTF8;

            try
            {
                var strictUtf8 = new UTF8Encoding(
                    encoderShouldEmitUTF8Identifier: false,
                    throwOnInvalidBytes: true);

                strictUtf8.GetString(bytes);
                return strictUtf8;
            }
            catch
            {
                return Encoding.Default;
            }
        }

        /// <summary>
        /// Writes parsed labels onto dataset variables, matching names case-insensitively, and
        /// updates tree nodes bound to those variables. Both counts start at zero, so callers get
        /// 0/0 when there is nothing to apply. Two dataset variables whose names differ only in
        /// case would make ToDictionary throw.
        /// </summary>
        private void ApplySpssSyntaxLabels(
            SpssSyntaxLabels labels,
            out int variableLabelsApplied,
            out int valueLabelsApplied)
        {
            variableLabelsApplied = 0;
            valueLabelsApplied = 0;

            if (labels == null || _spssDataset == null)
                return;

            var datasetVariables = _spssDataset.Variables
                .Where(variable => variable != null)
                .ToDictionary(
                    variable => variable.Name,
                    variable => variable,
                    StringComparer.OrdinalIgnoreCase);

            // Names not present in the dataset are skipped silently. Every node bound to the
            // variable found by EnumerateNodes gets the cleaned label as its original and a
            // display label rebuilt with its Id.
            foreach (var item in labels.VariableLabels)
            {
                if (!datasetVariables.TryGetValue(item.Key, out var variable))
                    continue;

                string label = helpers.prepareLabel(item.Value);
                variable.Label = label;

                foreach (var node in EnumerateNodes(_rootNodes)
                    .Where(node => node.Variable == variable))
                {
                    node.OriginalLabelText = label;
                    node.LabelText = BuildInitialQuestionLabel(node.Id, label);
                }

                variableLabelsApplied++;
            }

            // Imported value labels are merged over existing ones in a new dictionary. For
            // example, existing {1:Yes, 2:No} plus imported {2:Not, 3:DK} becomes {1:Yes, 2:Not,
            // 3:DK}, and the counter rises by 2. Entries with no pairs are skipped.
            foreach (var variableItem in labels.ValueLabels)
            {
                if (!datasetVariables.TryGetValue(variableItem.Key, out var variable))
                    continue;

                if (variableItem.Value == null || variableItem.Value.Count == 0)
                    continue;

                var mergedLabels = variable.ValueLabels == null
                    ? new Dictionary<double, string>()
                    : new Dictionary<double, string>(variable.ValueLabels);

                foreach (var valueItem in variableItem.Value)
                {
                    mergedLabels[valueItem.Key] = helpers.prepareLabel(valueItem.Value);
                    valueLabelsApplied++;
                }

                variable.ValueLabels = mergedLabels;
            }

            // The cache is cleared under the lock its other users take. The reset flag makes the
            // next auto-grouping rebuild it. This happens even when no label matched.
            lock (_valueFrequencyCacheLock)
                _valueFrequencyCache.Clear();

            _allFrequenciesCached = false;
            _lastFrequencyCacheElapsed = TimeSpan.Zero;
            RefreshValueGrid(GetCurrentNode());
        }

        /// <summary>
        /// Scans the tokens for command starts: VAR or VARIABLE followed by LAB, LABEL or LABELS;
        /// VAL or VALUE followed by one of those; or ADD VALUE LABELS. Each sub-parser leaves index
        /// past the command's closing period. Any other token is stepped over one at a time, so the
        /// loop always advances.
        /// </summary>
        private static SpssSyntaxLabels ParseSpssSyntaxLabels(string syntax)
        {
            var labels = new SpssSyntaxLabels();
            var tokens = TokenizeSpssSyntax(syntax ?? string.Empty);
            int index = 0;

            while (index < tokens.Count)
            {
                string token = UpperToken(tokens[index]);

                // Keyword lookahead goes through GetTokenText, which uppercases and trims, so
                // quoted and bare keywords match alike.
                if (IsVariableCommandToken(token)
                    && IsLabelCommandToken(GetTokenText(tokens, index + 1)))
                {
                    index += 2;
                    ParseSpssVariableLabels(tokens, ref index, labels);
                    continue;
                }

                if (IsValueCommandToken(token)
                    && IsLabelCommandToken(GetTokenText(tokens, index + 1)))
                {
                    index += 2;
                    ParseSpssValueLabels(tokens, ref index, labels);
                    continue;
                }

                if (token == "ADD"
                    && IsValueCommandToken(GetTokenText(tokens, index + 1))
                    && IsLabelCommandToken(GetTokenText(tokens, index + 2)))
                {
                    index += 3;
                    ParseSpssValueLabels(tokens, ref index, labels);
                    continue;
                }

                index++;
            }

            return labels;
        }

        /// <summary>
        /// Reads name/label pairs until a period. Slashes between pairs are skipped. For example,
        /// q1 'Age' / q2 'Sex' . gives q1 -&gt; Age and q2 -&gt; Sex. A name left without a label
        /// before the period is dropped. A later pair for the same name replaces an earlier one.
        /// </summary>
        private static void ParseSpssVariableLabels(
            List<SpssSyntaxToken> tokens,
            ref int index,
            SpssSyntaxLabels labels)
        {
            while (index < tokens.Count && tokens[index].Text != ".")
            {
                if (tokens[index].Text == "/")
                {
                    index++;
                    continue;
                }

                string variableName = tokens[index++].Text;

                if (index >= tokens.Count || tokens[index].Text == ".")
                    break;

                string label = tokens[index++].Text;

                if (!string.IsNullOrWhiteSpace(variableName)
                    && !string.IsNullOrWhiteSpace(label))
                {
                    labels.VariableLabels[variableName] = label;
                }
            }

            SkipSpssCommandTerminator(tokens, ref index);
        }

        /// <summary>
        /// Each slash-separated segment starts with a list of names, which ends at the first
        /// numeric token, and then holds value/label pairs. For example, q1 q2 1 'Yes' 2 'No' / q3
        /// 1 'Low' . gives q1 and q2 {1:Yes, 2:No} and q3 {1:Low}.
        /// </summary>
        private static void ParseSpssValueLabels(
            List<SpssSyntaxToken> tokens,
            ref int index,
            SpssSyntaxLabels labels)
        {
            while (index < tokens.Count && tokens[index].Text != ".")
            {
                if (tokens[index].Text == "/")
                {
                    index++;
                    continue;
                }

                var variableNames = new List<string>();

                while (index < tokens.Count
                    && tokens[index].Text != "."
                    && tokens[index].Text != "/"
                    && !TryParseSpssNumericToken(tokens[index].Text, out _))
                {
                    variableNames.Add(tokens[index++].Text);
                }

                var valueLabels = new Dictionary<double, string>();

                while (index < tokens.Count
                    && tokens[index].Text != "."
                    && tokens[index].Text != "/")
                {
                    // A non-numeric token where a value is expected is skipped, so the pairing
                    // re-aligns on the next number.
                    if (!TryParseSpssNumericToken(tokens[index].Text, out double value))
                    {
                        index++;
                        continue;
                    }

                    index++;

                    // A value with no label before the segment ends is dropped.
                    if (index >= tokens.Count
                        || tokens[index].Text == "."
                        || tokens[index].Text == "/")
                    {
                        break;
                    }

                    valueLabels[value] = tokens[index++].Text;
                }

                // The segment's labels are merged into each named variable, so repeated commands
                // for one variable add to its labels, and a later label for the same code wins. A
                // segment with no names parses its pairs but stores nothing.
                foreach (string variableName in variableNames
                    .Where(name => !string.IsNullOrWhiteSpace(name)))
                {
                    if (!labels.ValueLabels.TryGetValue(
                        variableName,
                        out var mergedLabels))
                    {
                        mergedLabels = new Dictionary<double, string>();
                        labels.ValueLabels[variableName] = mergedLabels;
                    }

                    foreach (var item in valueLabels)
                        mergedLabels[item.Key] = item.Value;
                }
            }

            SkipSpssCommandTerminator(tokens, ref index);
        }

        /// <summary>
        /// Splits the text into tokens. Whitespace separates tokens; a slash or a period is a token
        /// of its own; quoted strings become one token without their quotes. A doubled quote inside
        /// a string is kept as one quote, so 'It''s' becomes It's. A string without a closing quote
        /// runs to the end of the text.
        /// </summary>
        private static List<SpssSyntaxToken> TokenizeSpssSyntax(string syntax)
        {
            var tokens = new List<SpssSyntaxToken>();
            int i = 0;

            while (i < syntax.Length)
            {
                char ch = syntax[i];

                if (char.IsWhiteSpace(ch))
                {
                    i++;
                    continue;
                }

                if (ch == '/' || ch == '.')
                {
                    tokens.Add(new SpssSyntaxToken
                    {
                        Text = ch.ToString(),
                        Quoted = false
                    });

                    i++;
                    continue;
                }

                if (ch == '\'' || ch == '"')
                {
                    char quote = ch;
                    var value = new StringBuilder();
                    i++;

                    while (i < syntax.Length)
                    {
                        ch = syntax[i++];

                        if (ch == quote)
                        {
                            if (i < syntax.Length && syntax[i] == quote)
                            {
                                value.Append(quote);
                                i++;
                                continue;
                            }

                            break;
                        }

                        value.Append(ch);
                    }

                    tokens.Add(new SpssSyntaxToken
                    {
                        Text = value.ToString(),
                        Quoted = true
                    });

                    continue;
                }

                var bareToken = new StringBuilder();

                // A bare token ends at whitespace, a slash or a period. A quote inside it does not
                // end it.
                while (i < syntax.Length)
                {
                    ch = syntax[i];

                    if (char.IsWhiteSpace(ch) || ch == '/' || ch == '.')
                        break;

                    bareToken.Append(ch);
                    i++;
                }

                if (bareToken.Length > 0)
                {
                    tokens.Add(new SpssSyntaxToken
                    {
                        Text = bareToken.ToString(),
                        Quoted = false
                    });
                }
                else
                {
                    i++;
                }
            }

            return tokens;
        }

        /// <summary>
        /// Tries the invariant culture first and then the current culture. With NumberStyles.Float
        /// and no thousands flag, "2,5" fails the invariant parse but gives 2.5 under a culture
        /// that uses a comma as its decimal separator. "1e3" gives 1000.
        /// </summary>
        private static bool TryParseSpssNumericToken(string text, out double value)
        {
            return double.TryParse(
                       text,
                       NumberStyles.Float,
                       CultureInfo.InvariantCulture,
                       out value)
                || double.TryParse(
                       text,
                       NumberStyles.Float,
                       CultureInfo.CurrentCulture,
                       out value);
        }

        /// <summary>
        /// Accepts the full and short forms, ignoring case.
        /// </summary>
        private static bool IsVariableCommandToken(string token)
        {
            return string.Equals(token, "VAR", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "VARIABLE", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsValueCommandToken(string token)
        {
            return string.Equals(token, "VAL", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "VALUE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// LAB, LABEL and LABELS all count, so both the VARIABLE LABELS and the VALUE LABELS forms
        /// are matched.
        /// </summary>
        private static bool IsLabelCommandToken(string token)
        {
            return string.Equals(token, "LAB", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "LABEL", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "LABELS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An index out of range gives an empty string, so lookahead past the last token never
        /// throws and never matches a keyword.
        /// </summary>
        private static string GetTokenText(List<SpssSyntaxToken> tokens, int index)
        {
            if (index < 0 || index >= tokens.Count)
                return string.Empty;

            return UpperToken(tokens[index]);
        }

        /// <summary>
        /// A null token or null text is treated as empty, so the comparisons always get a string.
        /// </summary>
        private static string UpperToken(SpssSyntaxToken token)
        {
            return (token?.Text ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Consumes at most one period, and does nothing at the end of the token list.
        /// </summary>
        private static void SkipSpssCommandTerminator(
            List<SpssSyntaxToken> tokens,
            ref int index)
        {
            if (index < tokens.Count && tokens[index].Text == ".")
                index++;
        }

        /// <summary>
        /// Only root nodes with children are collapsed. Nested expansion state is not touched.
        /// </summary>
        private void treeCollapseAllButton_Click(object sender, EventArgs e)
        {
            foreach (var node in _rootNodes.Where(node => node.HasChildren))
                node.Expanded = false;

            RefreshVariableTree(null);
        }
        private void treeExpandAllButton_Click(object sender, EventArgs e)
        {
            foreach (var node in _rootNodes.Where(node => node.HasChildren))
                node.Expanded = true;

            RefreshVariableTree(null);
        }
        /// <summary>
        /// Builds the export model from the root nodes and writes the output files. Controls are
        /// disabled for the whole run. The finally block re-enables them only if the form is not
        /// disposed, since the Close call after success can leave it disposed.
        /// </summary>
        private async void acceptButton_Click(object sender, EventArgs e)
        {
            _acceptButton.Enabled = false;
            _quitButton.Enabled = false;
            _autoTuneVarCheckBox.Enabled = false;
            UseWaitCursor = true;
            _progressBar.Value = 0;
            try
            {
                _spssConnector.varsAT.Clear();
                _spssConnector.defsAT.Clear();
                // Holds every node Id, children included, with dots turned into underscores and
                // compared case-insensitively. Generated copy ids therefore cannot clash with any
                // definition id, and each new copy id is added to the set.
                var usedDefinitionIds = new HashSet<string>(
                    EnumerateNodes(_rootNodes)
                        .Select(node => (node.Id ?? string.Empty).Replace(".", "_"))
                        .Where(id => !string.IsNullOrWhiteSpace(id)),
                    StringComparer.OrdinalIgnoreCase);

                foreach (var node in _rootNodes)
                {
                    // A single-variable root node gives one export variable and one definition.
                    // The definition is TEXT when the variable's type name is "Text" and SNG
                    // otherwise.
                    if (node.Variable != null)
                    {
                        string definitionId = node.Id.Replace(".", "_");
                        _spssConnector.varsAT.Add(BuildExportVariable(
                            node.Variable,
                            node.Id,
                            node.LabelText,
                            node.Checked));
                        var def = new defAT
                        {
                            id = definitionId,
                            label = BuildExportQuestionLabel(node.Id, node.LabelText),
                            type = node.Variable.Type.ToString() != "Text" ? "SNG" : "TEXT",
                            enabled = node.Checked
                        };
                        def.varsIdAT.Add(node.Id);
                        _spssConnector.defsAT.Add(def);

                        // A checked text variable whose non-blank values are all numeric also gets
                        // an always-enabled SNGOPT definition with an empty label over the same
                        // variable. For example, q5_1 gets q5_1x, or q5_1xx if q5_1x is already
                        // used.
                        if (node.Checked && IsTextVariableWithNumericCodes(node.Variable))
                        {
                            string numericCopyId = BuildUniqueTextNumericCopyId(
                                definitionId,
                                usedDefinitionIds);

                            var numericCopy = new defAT
                            {
                                id = numericCopyId,
                                label = string.Empty,
                                type = "SNGOPT",
                                enabled = true
                            };

                            numericCopy.varsIdAT.Add(node.Id);
                            _spssConnector.defsAT.Add(numericCopy);
                        }
                    }
                    else if (node.HasChildren)
                    {
                        var def = new defAT
                        {
                            id = node.Id.Replace(".", "_"),
                            label = BuildExportQuestionLabel(node.Id, node.LabelText),
                            type = node.TypeText == "multi dich" ? "MVM" : "MVS",
                            enabled = node.Checked
                        };
                        foreach (var child in node.Children)
                        {
                            _spssConnector.varsAT.Add(BuildExportVariable(
                                child.Variable,
                                child.Id,
                                child.LabelText,
                                node.Checked));
                            def.varsIdAT.Add(child.Id);
                        }
                        _spssConnector.defsAT.Add(def);
                    }
                }

                // Every output shares this base. For example, data\wave 1.v2.sav gives
                // data\wave_1_v2.tmp for the XML, and ChangeExtension then gives wave_1_v2.var and
                // wave_1_v2.job. Only the .var and .job paths are added to _result.
                string outputFileName = Path.GetDirectoryName(_savFileName) + "\\"
                    + Path.GetFileNameWithoutExtension(_savFileName).Replace(".", "_").Replace(" ", "_")
                    + ".tmp";

                _footerLabel.Text = T("status.writingXmlVar", "Writing XML and VAR files...");
                _spssConnector.addGroupTableForBlockQuestionsToJob =
                    _addGroupTableForBlockQuestionsToJob;
                // The fingerprint is set on the connector before any file is saved.
                _spssConnector.savFingerprint = _spssConnector.buildSAVFingerprint(_savFileName);
                _spssConnector.saveXML(outputFileName);
                _spssConnector.setColumns();
                _result.Clear();
                _result.Add(T("status.converterOutputFiles", "SPSS Converter Output Files"));
                string varOutputPath = Path.ChangeExtension(outputFileName, ".var");
                _spssConnector.saveVAR(varOutputPath, false);

                // Read once, so auto-tuning the VAR file and adding aggregates to the JOB file are
                // both done or both skipped.
                bool autoTuneAfterWrite = _autoTuneVarCheckBox != null
                    && _autoTuneVarCheckBox.Visible
                    && _autoTuneVarCheckBox.Checked;

                // Auto-tuning is awaited after the VAR file is saved and before the JOB file is
                // written. The aggregate variables are added only after the JOB file exists.
                if (autoTuneAfterWrite)
                    await AutoTuneGeneratedVarFileAsync(varOutputPath);

                _result.Add(varOutputPath);
                string jobOutputPath = Path.ChangeExtension(outputFileName, ".job");
                _spssConnector.saveJOB(jobOutputPath);

                if (autoTuneAfterWrite)
                    AddAutoTuneAggregateVariablesToJob(jobOutputPath, varOutputPath);

                _result.Add(jobOutputPath);

                _footerLabel.Text = T("status.writingDat", "Writing DAT file...");
                var datStopwatch = Stopwatch.StartNew();
                // Created on the UI thread, so the progress reports from saveDAT on the worker
                // thread update the bar and footer there. Values are clamped to the bar's range;
                // for example, 105 becomes Maximum when it is 100.
                IProgress<int> datProgress = new Progress<int>(percent =>
                {
                    _progressBar.Value = Math.Min(
                        _progressBar.Maximum,
                        Math.Max(_progressBar.Minimum, percent));
                    _footerLabel.Text = string.Format(
                        T(
                            "status.writingDatProgress",
                            "Writing DAT file... {0}% ({1})"),
                        percent,
                        FormatTimeSpan(datStopwatch.Elapsed));
                });

                // The DAT file is written from the .sav path and the .tmp base on a worker thread,
                // keeping the form responsive.
                await Task.Run(() =>
                {
                    _spssConnector.saveDAT(_savFileName, outputFileName, datProgress);
                });

                datStopwatch.Stop();
                _footerLabel.Text = F(
                    "status.datWritten",
                    FormatTimeSpan(datStopwatch.Elapsed));
                // The dialog result is set to OK only after every file has been written. An
                // exception earlier leaves it unchanged.
                DialogResult = DialogResult.OK;
                Close();
            }
            finally
            {
                UseWaitCursor = false;
                if (!IsDisposed)
                {
                    _acceptButton.Enabled = true;
                    _quitButton.Enabled = true;
                    _autoTuneVarCheckBox.Enabled = _autoTuneVarCheckBox.Visible;
                }
            }
        }

        /// <summary>
        /// Scans every record of the dataset. It returns false for non-text variables, when no
        /// dataset is loaded, as soon as any non-blank value fails to parse as a number under both
        /// the invariant and the current culture, or when every value is blank. For example, "1",
        /// "2", "" gives true, while "1", "A" gives false.
        /// </summary>
        private bool IsTextVariableWithNumericCodes(Variable variable)
        {
            if (variable == null
                || variable.Type.ToString() != "Text"
                || _spssDataset == null)
            {
                return false;
            }

            bool hasNonEmptyValue = false;

            foreach (var record in _spssDataset.Records)
            {
                object rawValue = record.GetValue(variable);

                if (rawValue == null)
                    continue;

                string value = rawValue.ToString().Trim();

                if (value.Length == 0)
                    continue;

                hasNonEmptyValue = true;

                if (!double.TryParse(
                        value,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out _)
                    && !double.TryParse(
                        value,
                        NumberStyles.Float,
                        CultureInfo.CurrentCulture,
                        out _))
                {
                    return false;
                }
            }

            return hasNonEmptyValue;
        }

        /// <summary>
        /// Appends "x" until the id is unused, then registers it, so repeated calls on one set
        /// never return the same id. A null base gives "x" or a longer run of x's.
        /// </summary>
        private static string BuildUniqueTextNumericCopyId(
            string baseId,
            HashSet<string> usedDefinitionIds)
        {
            string candidate = (baseId ?? string.Empty) + "x";

            while (usedDefinitionIds.Contains(candidate))
                candidate += "x";

            usedDefinitionIds.Add(candidate);
            return candidate;
        }
    }
}
