/*
 * Handles the connector's auto-grouping of related SPSS variables into multi questions and the
 * status UI around it. BeginAutoGroupingUi and EndAutoGroupingUi bracket a detection run, the
 * timer tick animates the button in between, and SetOperationProgress shows the reported steps.
 * DetectAutoGroupCandidates splits root variables into name families by their trailing-number
 * pattern, then into runs of adjacent members. DetectAutoGroupType classifies each run from the
 * codes observed in the data and from labels, reading codes through a per-run cache, then the
 * shared frequency cache, then a full record scan. GroupNodes moves chosen nodes under a new
 * parent in _rootNodes, and the label helpers build shared question labels and optional
 * variable-id prefixes.
 */
using Aurora.Runtime;
using SpssLib.DataReader;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Linq;
using System.Windows.Forms;

namespace SPSSConnector
{
    public sealed partial class Form1 : Form
    {
        /// <summary>
        /// Returns an empty string when either number is zero or negative, so zero-count rows show
        /// a blank cell. Otherwise "P1" gives one decimal, e.g. 3 of 8 gives 0.375, shown as 37.5 %
        /// in the current culture's style.
        /// </summary>
        private static string FormatPercent(int count, int totalCount)
        {
            if (count <= 0 || totalCount <= 0)
            {
                return string.Empty;
            }

            return ((double)count / totalCount).ToString("P1");
        }

        private void UpdateFooterText()
        {
            // The footer is the current mode hint followed by the READY/Quit hint, and the mode is
            // chosen by _showValueFrequencies.
            string modeText = _showValueFrequencies
                ? T("status.frequenciesMode", "Codes show labels, counts and percentages. Press Space in Variables to show labels only.")
                : T("status.labelsMode", "Labels-only mode. Press Space in Variables tree to show counts and percentages.");

            _footerLabel.Text = modeText + " " + T("form.footerReady", "READY prepares AuroraTabs files. Quit closes the connector without writing changes.");
        }

        private void BeginAutoGroupingUi()
        {
            // The flag gates autoGroupProgressTimer_Tick, and the phase restarts at zero so each
            // run's animation starts from the same state.
            _isAutoGrouping = true;
            _autoGroupProgressPhase = 0;
            _progressBar.Style = ProgressBarStyle.Continuous;
            _progressBar.MarqueeAnimationSpeed = 0;
            _progressBar.Value = 0;
            _progressBar.Visible = true;
            _footerLabel.Text = T("status.autoGroupScanning", "Auto-group multi is scanning variables and observed codes in the background...");
            _autoGroupMultiButton.Text = T("form.autoGrouping", "Auto-grouping");
            _autoGroupMultiButton.BackColor = MetroPrimaryColor;
            _autoGroupMultiButton.ForeColor = Color.White;
            _autoGroupMultiButton.FlatAppearance.BorderColor = MetroPrimaryColor;
            _autoGroupMultiButton.Cursor = Cursors.WaitCursor;
            _autoGroupProgressTimer.Start();

            // Tree and grouping controls are locked so the tree cannot change while detection
            // runs; EndAutoGroupingUi recomputes the grouping buttons from the selection rather
            // than switching them back on here.
            _addMultiDichButton.Enabled = false;
            _addMultiSeqButton.Enabled = false;
            _removeMultiButton.Enabled = false;
            _treeCheckSelectedButton.Enabled = false;
            _treeUncheckSelectedButton.Enabled = false;
            _treeCollapseAllButton.Enabled = false;
            _treeExpandAllButton.Enabled = false;
            _acceptButton.Enabled = false;
            _variableTreeView.Enabled = false;
            _valueGrid.Enabled = false;
            UseWaitCursor = true;
        }

        private void EndAutoGroupingUi()
        {
            // The timer is stopped and the flag cleared before the button text is restored, so a
            // late tick cannot overwrite the restored text.
            _autoGroupProgressTimer.Stop();
            _isAutoGrouping = false;
            _progressBar.Visible = false;
            _progressBar.Style = ProgressBarStyle.Continuous;
            _progressBar.MarqueeAnimationSpeed = 0;
            _progressBar.Value = 0;
            _autoGroupMultiButton.Text = T("form.autoGroupMulti", "Auto-group multi questions");
            _autoGroupMultiButton.BackColor = MetroSecondaryButtonColor;
            _autoGroupMultiButton.ForeColor = MetroTextColor;
            _autoGroupMultiButton.FlatAppearance.BorderColor = MetroGridLineColor;
            _autoGroupMultiButton.Cursor = Cursors.Default;
            _acceptButton.Enabled = true;
            _variableTreeView.Enabled = true;
            _valueGrid.Enabled = true;
            UseWaitCursor = false;

            // The add, remove and collapse/expand buttons get their state from the current
            // selection and tree, and the footer switches back from the scanning message to the
            // mode hint.
            UpdateButtonsFromSelection();
            UpdateFooterText();
        }

        /// <summary>
        /// A null progress report is ignored. Marquee reports animate the bar without a value,
        /// while determinate reports are clamped into the bar's range, e.g. 130 with a maximum of
        /// 100 shows 100.
        /// </summary>
        private void SetOperationProgress(SpssLoadProgress progress)
        {
            if (progress == null)
            {
                return;
            }

            if (_progressBar != null)
            {
                _progressBar.Visible = true;

                if (progress.Marquee)
                {
                    _progressBar.Style = ProgressBarStyle.Marquee;
                    _progressBar.MarqueeAnimationSpeed = 24;
                }
                else
                {
                    _progressBar.Style = ProgressBarStyle.Continuous;
                    _progressBar.MarqueeAnimationSpeed = 0;
                    _progressBar.Value = Math.Max(_progressBar.Minimum, Math.Min(_progressBar.Maximum, progress.Percent));
                }
            }

            if (_footerLabel != null)
            {
                // A null step clears the footer instead of leaving the previous step visible.
                _footerLabel.Text = progress.Step ?? string.Empty;
            }
        }

        private void autoGroupProgressTimer_Tick(object sender, EventArgs e)
        {
            if (!_isAutoGrouping)
            {
                return;
            }

            // The phase cycles 0 to 5 and gives 1, 2, 3, 1, 2, 3 dots; phases 0 to 2 use the
            // primary colour and 3 to 5 the hover colour. For example, phase 4 shows two dots on
            // the hover colour.
            _autoGroupProgressPhase = (_autoGroupProgressPhase + 1) % 6;
            int dotCount = (_autoGroupProgressPhase % 3) + 1;
            _autoGroupMultiButton.Text = T("form.autoGrouping", "Auto-grouping") + new string('.', dotCount);
            _autoGroupMultiButton.BackColor = _autoGroupProgressPhase < 3 ? MetroPrimaryColor : MetroPrimaryHoverColor;
            _autoGroupMultiButton.FlatAppearance.BorderColor = _autoGroupMultiButton.BackColor;
        }

        private void UpdateButtonsFromSelection()
        {
            // Grouping needs at least two selected nodes, all top-level variables without
            // children. Remove needs exactly one selected node that already has children. Collapse
            // and expand are enabled only when some root node is a group.
            List<SpssTreeNode> selectedNodes = GetSelectedNodes();
            bool canGroup = selectedNodes.Count > 1 &&
                selectedNodes.All(node => node.Level == 0 && node.Variable != null && !node.HasChildren);
            _addMultiDichButton.Enabled = canGroup;
            _addMultiSeqButton.Enabled = canGroup;
            _removeMultiButton.Enabled = selectedNodes.Count == 1 && selectedNodes[0].HasChildren;
            _treeCollapseAllButton.Enabled = _rootNodes.Any(node => node.HasChildren);
            _treeExpandAllButton.Enabled = _treeCollapseAllButton.Enabled;
        }

        /// <summary>
        /// Gets the prefix shared by the current tree selection for the given selector.
        /// </summary>
        private string getSelectionCommonStr(Func<SpssTreeNode, string> selector, bool upperCase)
        {
            return GetCommonStr(GetSelectedNodes(), selector, upperCase);
        }

        /// <summary>
        /// Returns candidate groups in tree order, reporting progress per name family. Only runs of
        /// at least two adjacent family members that DetectAutoGroupType classifies become
        /// candidates.
        /// </summary>
        private List<AutoGroupCandidate> DetectAutoGroupCandidates(List<SpssTreeNode> rootNodes, IProgress<SpssLoadProgress> progress)
        {
            ReportSpssLoadProgress(progress, 0, T("status.autoGroupPreparing", "Auto-group: preparing candidate variable families..."), false);

            var candidates = new List<AutoGroupCandidate>();
            // Keyed by variable name without regard to case and shared across every family in this
            // run, so each variable's data is scanned at most once per detection.
            var observedCodeCache = new Dictionary<string, HashSet<double>>(StringComparer.OrdinalIgnoreCase);
            // Pairs each root node with its tree position, keeps nodes whose Id parses into a
            // prefix and number, drops Text variables, and groups by prefix ignoring case, e.g.
            // Q5_1, Q5_2 and q5_3 form one Q5_ family.
            var indexedNodes = rootNodes
                .Select((node, index) => new { Node = node, Index = index })
                .Select(item =>
                {
                    TryGetVariablePattern(item.Node, out var pattern);
                    return new PatternNodeEntry { Node = item.Node, Index = item.Index, Pattern = pattern };
                })
                .Where(item => item.Pattern != null)
                .Where(item => item.Node.Variable != null && item.Node.Variable.Type.ToString() != "Text")
                .GroupBy(item => item.Pattern.Prefix, StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (int familyIndex = 0; familyIndex < indexedNodes.Count; familyIndex++)
            {
                var family = indexedNodes[familyIndex];
                // The percent is the fraction of families already finished, e.g. the third of
                // eight families reports 25.
                int familyPercent = indexedNodes.Count == 0
                    ? 100
                    : (int)Math.Round((double)familyIndex / indexedNodes.Count * 100.0, MidpointRounding.AwayFromZero);
                ReportSpssLoadProgress(progress, familyPercent, $"Auto-group: scanning family {familyIndex + 1}/{indexedNodes.Count}: {family.Key}", false);

                // Family members are sorted by tree position first, because the clusters are built
                // from consecutive indexes.
                foreach (var cluster in SplitPatternFamilyIntoClusters(family.OrderBy(item => item.Index).ToList(), rootNodes, family.Key))
                {
                    List<SpssTreeNode> nodes = cluster.Select(item => item.Node).ToList();
                    string groupType = DetectAutoGroupType(nodes, observedCodeCache, progress, familyPercent, family.Key);
                    if (!string.IsNullOrEmpty(groupType))
                    {
                        candidates.Add(new AutoGroupCandidate
                        {
                            StartIndex = cluster.Min(item => item.Index),
                            Count = nodes.Count,
                            GroupType = groupType,
                            Nodes = nodes
                        });
                    }
                }
            }

            ReportSpssLoadProgress(progress, 100, $"Auto-group: detected {candidates.Count} candidate group(s).", false);
            // Candidates are collected family by family, so sorting by the first member's index
            // puts them back into tree order.
            return candidates.OrderBy(item => item.StartIndex).ToList();
        }

        private string DetectAutoGroupType(List<SpssTreeNode> nodes, Dictionary<string, HashSet<double>> observedCodeCache, IProgress<SpssLoadProgress> progress, int percent, string familyName)
        {
            // Text/open-end questions are excluded before any code observation is attempted.
            if (nodes.Any(node => node.Variable == null || node.Variable.Type.ToString() == "Text"))
            {
                return null;
            }

            // Evaluated once and used by both sequential checks. When it is false, the && skips
            // those checks, so no codes are read for them.
            bool canBeSequential = CanBeMultiSeqGroup(nodes);

            // multi dich: every child is a binary checkbox-like source.  We require
            // observed {0,1} codes so several nearby but unrelated yes/no variables do
            // not become a false grouped question just because their prefixes match.
            if (nodes.All(node => HasOnlyZeroOneCodes(node.Variable, observedCodeCache, progress, percent, familyName)))
            {
                return "multi dich";
            }

            // multi seq: the distinctive part of each row is the variable number,
            // and the whole family needs a readable shared question wording.
            if (canBeSequential && nodes.All(node => HasOwnSequentialCodeOnly(node, observedCodeCache, progress, percent, familyName)))
            {
                return "multi seq";
            }

            // Fallback for families without one-code-per-variable data: identical value labels on
            // every member also mark a sequential group.
            if (canBeSequential && HaveSameValueLabels(nodes))
            {
                return "multi seq";
            }

            return null;
        }

        private static bool TryGetVariablePattern(SpssTreeNode node, out VariablePatternInfo pattern)
        {
            pattern = null;
            if (node?.Variable == null || string.IsNullOrWhiteSpace(node.Id))
            {
                return false;
            }

            // The lazy prefix leaves the whole trailing digit run to the number, e.g. Q12_3 gives
            // prefix Q12_ and number 3, and Q123 gives prefix Q and number 123. Digit runs too
            // long for an int fail TryParse.
            Match match = Regex.Match(node.Id, @"^(.*?)(\d+)$");
            if (!match.Success || !int.TryParse(match.Groups[2].Value, out int suffixNumber))
            {
                return false;
            }

            // The pattern is assigned before the blank-prefix check, so a false result can still
            // leave it non-null; an Id made only of digits has an empty prefix.
            pattern = new VariablePatternInfo
            {
                Prefix = match.Groups[1].Value,
                SuffixNumber = suffixNumber
            };
            return !string.IsNullOrWhiteSpace(pattern.Prefix);
        }

        private static List<List<PatternNodeEntry>> SplitPatternFamilyIntoClusters(List<PatternNodeEntry> orderedFamily, List<SpssTreeNode> rootNodes, string familyPrefix)
        {
            // Entries join the current cluster when they sit directly after the previous one, or
            // when every node in between is an ignorable gap node. Clusters shorter than two are
            // dropped. Example: Q5_ members at 4, 5 and 7 with a Text node Q5_97a at 6 form one
            // cluster; if 6 were an unrelated numeric variable, {4,5} is kept and {7} dropped.
            var clusters = new List<List<PatternNodeEntry>>();
            List<PatternNodeEntry> current = null;

            foreach (PatternNodeEntry entry in orderedFamily)
            {
                if (current == null)
                {
                    current = new List<PatternNodeEntry> { entry };
                    continue;
                }

                int previousIndex = current[current.Count - 1].Index;
                if (entry.Index == previousIndex + 1 ||
                    IsIgnorableAutoGroupGap(rootNodes, previousIndex + 1, entry.Index - 1, familyPrefix))
                {
                    current.Add(entry);
                    continue;
                }

                if (current.Count >= 2)
                {
                    clusters.Add(current);
                }
                current = new List<PatternNodeEntry> { entry };
            }

            if (current != null && current.Count >= 2)
            {
                clusters.Add(current);
            }

            return clusters;
        }

        private static bool IsIgnorableAutoGroupGap(List<SpssTreeNode> rootNodes, int startIndex, int endIndex, string familyPrefix)
        {
            // An empty or inverted range, or one outside the list, counts as not ignorable.
            if (rootNodes == null || startIndex > endIndex)
            {
                return false;
            }

            if (startIndex < 0 || endIndex >= rootNodes.Count)
            {
                return false;
            }

            for (int index = startIndex; index <= endIndex; index++)
            {
                if (!IsIgnorableAutoGroupGapNode(rootNodes[index], familyPrefix))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsIgnorableAutoGroupGapNode(SpssTreeNode node, string familyPrefix)
        {
            // Only Text variables whose Id starts with the family prefix (ignoring case) can be
            // skipped inside a family run.
            if (node?.Variable == null || node.Variable.Type.ToString() != "Text")
            {
                return false;
            }

            string id = node.Id ?? string.Empty;
            if (string.IsNullOrWhiteSpace(familyPrefix) || !id.StartsWith(familyPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string suffix = id.Substring(familyPrefix.Length);
            // A suffix of digits followed by a non-digit, e.g. prefix Q5_ with Id Q5_97a, marks an
            // open-end companion of a numbered item.
            if (Regex.IsMatch(suffix, @"^\d+\D+", RegexOptions.CultureInvariant))
            {
                return true;
            }

            // Otherwise the labels and Id are searched in lower case for a fixed list of keywords,
            // as plain substrings, so text also matches inside longer words.
            string text = ((node.LabelText ?? string.Empty) + " " + (node.OriginalLabelText ?? string.Empty) + " " + id).ToLowerInvariant();
            return text.Contains("other") ||
                   text.Contains("specify") ||
                   text.Contains("open") ||
                   text.Contains("text") ||
                   text.Contains("inne") ||
                   text.Contains("jakie") ||
                   text.Contains("jaki") ||
                   text.Contains("wpisz");
        }

        private bool HasOnlyZeroOneCodes(SpssLib.SpssDataset.Variable variable, Dictionary<string, HashSet<double>> observedCodeCache, IProgress<SpssLoadProgress> progress, int percent, string familyName)
        {
            // An empty set returns false, so a variable with no observed numeric values never
            // makes a family multi dich.
            HashSet<double> values = GetObservedNumericCodes(variable, observedCodeCache, progress, percent, familyName);
            return values.Count > 0 && values.All(value => value == 0 || value == 1);
        }

        private bool HasOwnSequentialCodeOnly(SpssTreeNode node, Dictionary<string, HashSet<double>> observedCodeCache, IProgress<SpssLoadProgress> progress, int percent, string familyName)
        {
            if (!TryGetVariablePattern(node, out VariablePatternInfo pattern))
            {
                return false;
            }

            HashSet<double> values = GetObservedNumericCodes(node.Variable, observedCodeCache, progress, percent, familyName);
            // True only when exactly one distinct code was observed and it equals the Id's number
            // within 1e-6, e.g. Q8_4 with observed {4} passes, while {0, 4} fails.
            return values.Count == 1 && Math.Abs(values.First() - pattern.SuffixNumber) < 0.000001;
        }

        private bool HaveSameValueLabels(List<SpssTreeNode> nodes)
        {
            // Fewer than two nodes, or a first node without value labels, cannot prove a shared
            // scale.
            if (nodes.Count < 2)
            {
                return false;
            }

            List<KeyValuePair<double, string>> firstLabels = nodes[0].Variable.ValueLabels
                .OrderBy(item => item.Key)
                .ToList();
            if (firstLabels.Count == 0)
            {
                return false;
            }

            for (int index = 1; index < nodes.Count; index++)
            {
                // Labels are compared after sorting by code: codes must agree within 1e-6 and
                // texts must match exactly with ordinal comparison, treating null as empty.
                List<KeyValuePair<double, string>> labels = nodes[index].Variable.ValueLabels
                    .OrderBy(item => item.Key)
                    .ToList();
                if (firstLabels.Count != labels.Count)
                {
                    return false;
                }

                for (int labelIndex = 0; labelIndex < firstLabels.Count; labelIndex++)
                {
                    if (Math.Abs(firstLabels[labelIndex].Key - labels[labelIndex].Key) > 0.000001 ||
                        !string.Equals(firstLabels[labelIndex].Value ?? string.Empty, labels[labelIndex].Value ?? string.Empty, StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static bool CanBeMultiSeqGroup(List<SpssTreeNode> nodes)
        {
            // A sequential group needs at least two nodes, a common question wording of at least
            // eight characters, and one shared write field width below 10 across all nodes.
            if (nodes.Count < 2)
            {
                return false;
            }

            if (!HaveSharedQuestionLabelPrefix(nodes))
            {
                return false;
            }

            int fieldWidth = nodes[0].Variable.WriteFormat.FieldWidth;
            if (fieldWidth >= 10)
            {
                return false;
            }

            return nodes.All(node => node.Variable.WriteFormat.FieldWidth == fieldWidth && node.Variable.WriteFormat.FieldWidth < 10);
        }

        private static bool HaveSharedQuestionLabelPrefix(List<SpssTreeNode> nodes)
        {
            // The length is measured after GetUsableCommonQuestionPrefix has cut back to a
            // separator, so a shared partial word does not count toward the eight characters.
            return GetUsableCommonQuestionPrefix(nodes).Length >= 8;
        }

        private static string GetUsableCommonQuestionPrefix(IEnumerable<SpssTreeNode> nodes)
        {
            // Prefer original labels so that edited labels are not used as the
            // grouping source of truth.
            string commonPrefix = GetCommonStr(nodes, node => node.OriginalLabelText ?? node.LabelText, false);
            if (string.IsNullOrWhiteSpace(commonPrefix))
            {
                return string.Empty;
            }

            // Cut the prefix back to its last separator so a partial trailing word is dropped.
            string result = commonPrefix.TrimEnd();
            // Example: labels Brand awareness Alpha and Brand awareness Also share Brand awareness
            // Al, which is cut at the last space to Brand awareness. With no separator the whole
            // trimmed prefix is kept.
            int lastSeparator = result.LastIndexOfAny(new[] { ' ', '\t', '-', ':', ';', ',', '.', '?', '!', ')', ']' });
            if (lastSeparator >= 0)
            {
                // The separator is kept and trailing spaces are trimmed again, e.g. Q3 Rating:
                // remains Q3 Rating:.
                result = result.Substring(0, lastSeparator + 1).TrimEnd();
            }

            return result;
        }

        /// <summary>
        /// Lookup order is the per-run cache, then the form's frequency cache, then a scan of every
        /// record. The first two results are stored in the per-run cache. A null variable returns a
        /// new empty set that is not cached.
        /// </summary>
        private HashSet<double> GetObservedNumericCodes(SpssLib.SpssDataset.Variable variable, Dictionary<string, HashSet<double>> observedCodeCache, IProgress<SpssLoadProgress> progress, int percent, string familyName)
        {
            if (variable == null)
            {
                return new HashSet<double>();
            }

            if (observedCodeCache.TryGetValue(variable.Name, out HashSet<double> cached))
            {
                return cached;
            }

            if (TryGetObservedNumericCodesFromFrequencyCache(variable, out HashSet<double> cachedFromFrequencies))
            {
                observedCodeCache[variable.Name] = cachedFromFrequencies;
                return cachedFromFrequencies;
            }

            var values = new HashSet<double>();
            ReportSpssLoadProgress(progress, percent, $"Auto-group: reading observed codes for {variable.Name} ({familyName})...", false);

            // Only boxed double values count; nulls, non-double values and NaN are skipped. The
            // set is cached even when empty, so a variable with no data is not rescanned.
            foreach (SpssLib.SpssDataset.Record record in _spssDataset.Records)
            {
                object rawValue = record.GetValue(variable);
                if (rawValue == null || !(rawValue is double))
                {
                    continue;
                }

                double value = (double)rawValue;
                if (double.IsNaN(value))
                {
                    continue;
                }

                values.Add(value);
            }

            observedCodeCache[variable.Name] = values;
            return values;
        }

        private bool TryGetObservedNumericCodesFromFrequencyCache(SpssLib.SpssDataset.Variable variable, out HashSet<double> values)
        {
            // False for Text variables and for names not yet in the frequency cache, which sends
            // the caller to the record scan. True with an empty set when no usable rows exist.
            values = new HashSet<double>();
            if (variable == null || variable.Type.ToString() == "Text")
            {
                return false;
            }

            List<ValueGridRow> rows;
            // The lock covers only the dictionary lookup; the returned row list is read after the
            // lock is released.
            lock (_valueFrequencyCacheLock)
            {
                if (!_valueFrequencyCache.TryGetValue(variable.Name, out rows))
                {
                    return false;
                }
            }

            foreach (ValueGridRow row in rows)
            {
                // Rows with no positive count are skipped, and ValueText is parsed with
                // double.TryParse in the current culture, so rows whose text is not a number add
                // nothing.
                if (row == null || row.Count <= 0)
                {
                    continue;
                }

                double numericValue;
                // Aggregate rows and zero-count distribution rows are intentionally ignored.
                if (double.TryParse(row.ValueText, out numericValue) && !double.IsNaN(numericValue))
                {
                    values.Add(numericValue);
                }
            }

            return true;
        }

        private SpssTreeNode GroupNodes(List<SpssTreeNode> nodesToGroup, string groupType)
        {
            // The insertion point is the smallest current root index of the members, or 0 if none
            // is in the root list. It is taken before the members are removed, so members at 3, 4
            // and 5 put the group at 3.
            int insertionIndex = nodesToGroup
                .Select(node => _rootNodes.IndexOf(node))
                .Where(index => index >= 0)
                .DefaultIfEmpty(0)
                .Min();
            // The group label is the cut-back common wording of the members' original labels and
            // can be empty.
            string groupedLabel = helpers.prepareLabel(GetGroupedQuestionLabel(nodesToGroup));

            var groupNode = new SpssTreeNode
            {
                Id = GetCommonStr(nodesToGroup, node => node.Id, true),
                TypeText = groupType,
                LabelText = groupedLabel,
                OriginalLabelText = groupedLabel,
                StatisticsText = string.Empty,
                AuroraTabsText = groupType,
                Checked = true
            };

            foreach (SpssTreeNode node in nodesToGroup)
            {
                _rootNodes.Remove(node);
                // A blank original label is filled from the current label before normalising, so
                // the child label below always starts from wording as loaded.
                if (string.IsNullOrWhiteSpace(node.OriginalLabelText))
                {
                    node.OriginalLabelText = helpers.prepareLabel(node.LabelText);
                }
                node.OriginalLabelText = helpers.prepareLabel(node.OriginalLabelText);

                // Each child shows only the part of its original label that follows the group
                // label.
                string childLabel = helpers.prepareLabel(BuildGroupedChildLabel(node.OriginalLabelText, groupedLabel, node.Id));
                node.LabelText = childLabel;
                node.Parent = groupNode;
                groupNode.Children.Add(node);
            }

            _rootNodes.Insert(insertionIndex, groupNode);
            return groupNode;
        }

        private static string GetGroupedQuestionLabel(IEnumerable<SpssTreeNode> nodes)
        {
            string usablePrefix = GetUsableCommonQuestionPrefix(nodes);
            if (string.IsNullOrWhiteSpace(usablePrefix))
            {
                return string.Empty;
            }

            return usablePrefix;
        }

        /// <summary>
        /// Example: original How often do you use: Email with group How often do you use: leaves
        /// Email. If nothing remains after trimming, the child's Id is used.
        /// </summary>
        private static string BuildGroupedChildLabel(string originalLabel, string groupLabel, string fallbackId)
        {
            // Child labels keep what remains after the parent prefix, or the
            // original label when the child wording is entirely different.
            string label = originalLabel ?? string.Empty;
            string group = groupLabel ?? string.Empty;
            // The prefix test ignores case under the current culture, while TrimStart then strips
            // leading punctuation and spaces left after the cut.
            if (!string.IsNullOrWhiteSpace(group) && label.StartsWith(group, StringComparison.CurrentCultureIgnoreCase))
            {
                label = label.Substring(group.Length);
            }

            label = label.Trim();
            label = label.TrimStart('-', ':', ';', ',', '.', ')', ']', ' ');
            return !string.IsNullOrWhiteSpace(label) ? label : fallbackId;
        }

        /// <summary>
        /// The label is always normalised, and the variable id is added in front only when the
        /// form's option is on.
        /// </summary>
        private string BuildExportQuestionLabel(string variableId, string labelText)
        {
            string prepared = helpers.prepareLabel(labelText);
            if (!_addVariableIdToQuestionsWithoutId)
            {
                return prepared;
            }

            return AddVariableIdPrefixIfMissing(variableId, prepared);
        }

        private string BuildInitialQuestionLabel(string variableId, string labelText)
        {
            // Forwards the form's current option to the static overload.
            return BuildInitialQuestionLabel(variableId, labelText, _addVariableIdToQuestionsWithoutId);
        }

        private static string BuildInitialQuestionLabel(string variableId, string labelText, bool addVariableIdToQuestionsWithoutId)
        {
            string prepared = helpers.prepareLabel(labelText);
            if (!addVariableIdToQuestionsWithoutId)
            {
                return prepared;
            }

            return AddVariableIdPrefixIfMissing(variableId, prepared);
        }

        private varAT BuildExportVariable(SpssLib.SpssDataset.Variable variable, string variableId, string labelText, bool used)
        {
            var varAT = new varAT(variable, used);
            // Only with the option on is the label replaced, and labelText is prefixed here as
            // given, without prepareLabel.
            if (_addVariableIdToQuestionsWithoutId)
            {
                varAT.label = AddVariableIdPrefixIfMissing(variableId, labelText);
            }
            return varAT;
        }

        private static string AddVariableIdPrefixIfMissing(string variableId, string labelText)
        {
            // Example: Id Q5_1 and label Rate service give Q5.1 Rate service; a label already
            // starting Q5.1: or Q5_1 is returned unchanged; a blank label gives Q5.1 alone; a
            // blank Id leaves the label untouched.
            string normalizedVariableId = FormatVariableIdForQuestionLabel(variableId);
            if (string.IsNullOrWhiteSpace(normalizedVariableId))
            {
                return labelText ?? string.Empty;
            }

            string prepared = labelText ?? string.Empty;
            if (LabelStartsWithVariableId(prepared, normalizedVariableId) ||
                LabelStartsWithVariableId(prepared, variableId))
            {
                return prepared;
            }

            return string.IsNullOrWhiteSpace(prepared) ? normalizedVariableId : normalizedVariableId + " " + prepared;
        }

        private static string FormatVariableIdForQuestionLabel(string variableId)
        {
            if (string.IsNullOrWhiteSpace(variableId))
            {
                return string.Empty;
            }

            // Underscores become dots, repeated dots collapse and outer dots are trimmed, e.g.
            // _Q5__1_ becomes Q5.1.
            string formatted = variableId.Trim().Replace('_', '.');
            while (formatted.Contains(".."))
            {
                formatted = formatted.Replace("..", ".");
            }
            return formatted.Trim('.');
        }

        private static bool LabelStartsWithVariableId(string labelText, string variableId)
        {
            if (string.IsNullOrWhiteSpace(labelText) || string.IsNullOrWhiteSpace(variableId))
            {
                return false;
            }

            // The escaped Id must be followed by the end, whitespace or one of : ; - ] ) ., so Q5
            // does not match a label starting with Q50.
            string pattern = "^\\s*" + Regex.Escape(variableId.Trim()) + @"(?=$|[\s:;\-\]\)\.])";
            return Regex.IsMatch(labelText, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Returns the longest prefix shared by every selected value; a single
        /// node returns its whole value.
        /// </summary>
        private static string GetCommonStr(IEnumerable<SpssTreeNode> nodes, Func<SpssTreeNode, string> selector, bool upperCase)
        {
            // Characters are compared one by one, and the running prefix only shrinks: Q5_1, Q5_2
            // and Q5_10 give Q5_. An empty collection gives an empty string, and null selector
            // results count as empty.
            List<SpssTreeNode> selectedNodes = nodes.ToList();
            if (selectedNodes.Count == 0)
            {
                return string.Empty;
            }

            string value = selector(selectedNodes[0]) ?? string.Empty;
            if (upperCase)
            {
                value = value.ToUpperInvariant();
            }

            for (int nodeIndex = 1; nodeIndex < selectedNodes.Count; nodeIndex++)
            {
                string nextValue = selector(selectedNodes[nodeIndex]) ?? string.Empty;
                if (upperCase)
                {
                    nextValue = nextValue.ToUpperInvariant();
                }

                int prefixLength = Math.Min(value.Length, nextValue.Length);
                int sharedLength = 0;
                while (sharedLength < prefixLength && value[sharedLength] == nextValue[sharedLength])
                {
                    sharedLength++;
                }

                value = value.Substring(0, sharedLength);
            }

            return value;
        }

        private void addMultiDichButton_Click(object sender, EventArgs e)
        {
            // Uses the same type string that DetectAutoGroupType returns for binary families.
            GroupSelectedNodes("multi dich");
        }
    }
}
