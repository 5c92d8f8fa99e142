/*
 * Handles commands from the HTML-rendered variable tree, keeps the tree's selection state, and
 * fills the value grid with either value-label rows or frequency counts for the current node.
 * Commands come in through VariableTreeView_CommandReceived, which edits node flags or the
 * selection (_selectedTreeNodes, _selectionAnchor, _currentNode), redraws the tree and calls
 * RefreshValueGrid. Frequencies are counted on thread-pool tasks, either all variables in one pass
 * over the records or one variable at a time, and kept in _valueFrequencyCache under
 * _valueFrequencyCacheLock. _valueFrequencyRequestId increases on each refresh, so a slow earlier
 * refresh cannot overwrite the grid or progress bar once a newer one has started. Multi dich
 * groups get one row per child variable, counting records where that child is nonzero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

using SpssLib;

namespace SPSSConnector
{
    public sealed partial class Form1 : Form
    {
        /// <summary>
        /// Runs every tree command. The scroll position is stored before the switch, so even an
        /// unknown command name updates _treeScrollTop.
        /// </summary>
        private void VariableTreeView_CommandReceived(
            object sender,
            SpssTreeCommandEventArgs e)
        {
            _treeScrollTop = e.ScrollTop;

            // Null for an empty or unknown id; each case checks for that itself.
            SpssTreeNode node = FindNodeById(e.NodeId);
            // A null command becomes empty and matches no case.
            string cmd = (e.Command ?? string.Empty).ToLowerInvariant();

            switch (cmd)
            {
                // A Ctrl or Shift modifier decides whether the click adds to the selection,
                // extends it, or replaces it.
                case "select":
                    HandleNodeSelection(
                        node,
                        e.CtrlPressed,
                        e.ShiftPressed);
                    break;

                case "toggle-check":
                    if (node != null)
                    {
                        // The checkbox that flips belongs to whatever GetCheckTarget returns, not
                        // necessarily the clicked node, but the redraw is keyed on the clicked
                        // node.
                        SpssTreeNode target = GetCheckTarget(node);

                        if (target != null)
                        {
                            target.Checked = !target.Checked;
                            UpdateAuroraTabsColumn();
                            RefreshVariableTree(node);
                        }
                    }
                    break;

                // Leaf nodes ignore expand commands, so Expanded is only flipped where it changes
                // what GetVisibleNodes returns.
                case "toggle-expand":
                    if (node != null && node.HasChildren)
                    {
                        node.Expanded = !node.Expanded;
                        RefreshVariableTree(node);
                    }
                    break;

                // Acts on the current node, not the clicked one. The mode only flips when that
                // node has a variable, so with a group as the current node the command does
                // nothing.
                case "toggle-frequencies":
                    SpssTreeNode currentNode = GetCurrentNode();

                    if (currentNode != null && currentNode.Variable != null)
                    {
                        _showValueFrequencies = !_showValueFrequencies;
                        RefreshValueGrid(currentNode);
                        UpdateFooterText();
                    }
                    break;
            }
        }

        /// <summary>
        /// Shift extends from the anchor to the clicked node, Ctrl toggles one node, and a plain
        /// click selects the node alone. Shift with no anchor is handled as Ctrl or a plain click.
        /// After any of these the tree HTML, the buttons and the value grid are rebuilt.
        /// </summary>
        private void HandleNodeSelection(
            SpssTreeNode clickedNode,
            bool controlPressed,
            bool shiftPressed)
        {
            // Unknown ids end here, so a bad node id leaves the selection and grid as they were.
            if (clickedNode == null)
                return;

            if (shiftPressed && _selectionAnchor != null)
            {
                // ApplyTreeSelection makes the clicked node the new anchor, so the next
                // Shift-click ranges from here, not from the first anchor.
                ApplyRangeSelection(
                    _selectionAnchor,
                    clickedNode);
            }
            else if (controlPressed)
            {
                // The anchor and current node move to the clicked node even when the Ctrl-click
                // removed it from the selection.
                ToggleTreeSelection(clickedNode);
                _selectionAnchor = clickedNode;
                _currentNode = clickedNode;
            }
            else
            {
                ApplyTreeSelection(
                    new[] { clickedNode },
                    clickedNode);

                _selectionAnchor = clickedNode;
            }

            // The whole tree HTML is rebuilt, not just the changed nodes.
            _variableTreeView.SetHtmlContent(
                BuildVariableTreeHtml());

            UpdateButtonsFromSelection();

            RefreshValueGrid(
                GetCurrentNode());
        }

        /// <summary>
        /// Depth-first search over every node, collapsed ones included, using a case-insensitive id
        /// match. If ids repeat, the first match in preorder wins.
        /// </summary>
        private SpssTreeNode FindNodeById(string nodeId)
        {
            if (string.IsNullOrEmpty(nodeId))
                return null;

            return EnumerateNodes(_rootNodes)
                .FirstOrDefault(node =>
                    string.Equals(
                        node.Id,
                        nodeId,
                        StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Preorder walk, parent before its children. The recursion nests one iterator per level,
        /// so each node costs time in proportion to its depth.
        /// </summary>
        private static IEnumerable<SpssTreeNode> EnumerateNodes(
            IEnumerable<SpssTreeNode> nodes)
        {
            foreach (SpssTreeNode node in nodes)
            {
                yield return node;

                foreach (SpssTreeNode child in EnumerateNodes(node.Children))
                    yield return child;
            }
        }

        private SpssTreeNode GetCurrentNode()
        {
            return _currentNode;
        }

        /// <summary>
        /// Returns the selection in display order. Selected nodes hidden under a collapsed parent
        /// are left out here but stay in _selectedTreeNodes.
        /// </summary>
        private List<SpssTreeNode> GetSelectedNodes()
        {
            return GetVisibleNodes()
                .Where(_selectedTreeNodes.Contains)
                .ToList();
        }

        /// <summary>
        /// Display order: roots, plus the children of expanded nodes, recursively. Range selection
        /// uses positions in this list.
        /// </summary>
        private List<SpssTreeNode> GetVisibleNodes()
        {
            List<SpssTreeNode> nodes = new List<SpssTreeNode>();

            AppendVisibleNodes(_rootNodes, nodes);

            return nodes;
        }

        private static void AppendVisibleNodes(
            IEnumerable<SpssTreeNode> sourceNodes,
            ICollection<SpssTreeNode> target)
        {
            foreach (SpssTreeNode node in sourceNodes)
            {
                target.Add(node);

                // A collapsed node's whole subtree is skipped, even if nodes deeper down are
                // marked Expanded.
                if (node.HasChildren && node.Expanded)
                {
                    AppendVisibleNodes(node.Children, target);
                }
            }
        }

        /// <summary>
        /// Replaces the selection and skips nulls. A null focusNode leaves the anchor and current
        /// node unchanged.
        /// </summary>
        private void ApplyTreeSelection(
            IEnumerable<SpssTreeNode> nodes,
            SpssTreeNode focusNode)
        {
            _selectedTreeNodes.Clear();

            foreach (SpssTreeNode node in nodes.Where(item => item != null))
            {
                _selectedTreeNodes.Add(node);
            }

            if (focusNode != null)
            {
                _selectionAnchor = focusNode;
                _currentNode = focusNode;
            }
        }

        private void ToggleTreeSelection(SpssTreeNode node)
        {
            if (node == null)
                return;

            if (_selectedTreeNodes.Contains(node))
            {
                _selectedTreeNodes.Remove(node);
            }
            else
            {
                _selectedTreeNodes.Add(node);
            }

            // Stops Ctrl-click from emptying the selection. Example: selection {A}, Ctrl-click A
            // removes it, the count drops to 0, and A is added back.
            if (_selectedTreeNodes.Count == 0)
                _selectedTreeNodes.Add(node);
        }

        /// <summary>
        /// Selects the contiguous slice of visible nodes between the two ends, in either direction.
        /// </summary>
        private void ApplyRangeSelection(
            SpssTreeNode start,
            SpssTreeNode end)
        {
            List<SpssTreeNode> visible = GetVisibleNodes();
            int startIndex = visible.IndexOf(start);
            int endIndex = visible.IndexOf(end);

            // If either end is not visible, for example because the anchor's parent was collapsed,
            // this falls back to selecting the clicked node alone.
            if (startIndex < 0 || endIndex < 0)
            {
                ApplyTreeSelection(
                    new[] { end },
                    end);
                return;
            }

            // Example: anchor at visible index 7 and click at index 3 swap to 3..7, so
            // Skip(3).Take(5) selects five nodes.
            if (startIndex > endIndex)
            {
                int temp = startIndex;
                startIndex = endIndex;
                endIndex = temp;
            }

            ApplyTreeSelection(
                visible.Skip(startIndex)
                    .Take(endIndex - startIndex + 1),
                end);
        }

        /// <summary>
        /// Clears the grid, then fills it on one of two paths. In frequency mode, group and
        /// variable nodes await background counting. Otherwise the grid gets value-label rows or
        /// group code rows. Because the method awaits, a newer call can start before this one
        /// finishes, and the request id decides which call may write to the UI.
        /// </summary>
        private async void RefreshValueGrid(SpssTreeNode node)
        {
            // 新規選択イベントで requestId を進める。
            // 直前まで走っていた古い ValueFrequency フローが
            // 完了したタイミングで ValueGrid / ProgressBar を
            // 上書きしないよう、各フェーズで 「現在の requestId と
            // 一致するか」を確認し、不一致ならフロー自体を早期終了させる。
            int requestId = ++_valueFrequencyRequestId;

            // Cleared before any await, so the old rows disappear at once, and a null node leaves
            // an empty grid.
            _valueGrid.Rows.Clear();

            if (node == null)
            {
                UpdateFooterText();
                return;
            }

            // Frequency path. The negated condition further down picks the non-frequency path, so
            // exactly one of the two runs.
            if (_showValueFrequencies
                && (node.IsGroup || node.Variable != null))
            {
                SetOperationProgress(new SpssLoadProgress
                {
                    Percent = 0,
                    Step = "Preparing frequencies...",
                    Marquee = false
                });

                try
                {
                    // Progress<T> posts reports to the context it was created on, here the UI
                    // thread, so the background tasks can report progress without touching
                    // controls directly.
                    IProgress<SpssLoadProgress> progress =
                        new Progress<SpssLoadProgress>(SetOperationProgress);

                    // The first frequency request counts every variable in one pass over the
                    // records. Later requests read from the cache.
                    if (!_allFrequenciesCached)
                    {
                        FrequencyBuildResult frequencyResult =
                            await Task.Run(() => BuildAllFrequencyCache(progress));

                        // A stale request still applies the build result, because the cache is
                        // shared and valid for whichever request is current. It only skips the
                        // grid update.
                        if (requestId != _valueFrequencyRequestId)
                        {
                            ApplyFrequencyBuildResult(frequencyResult);
                            return;
                        }

                        ApplyFrequencyBuildResult(frequencyResult);
                    }

                    // After a full build this is usually a cache lookup. Multi dich groups still
                    // count per child if a child is missing from the cache.
                    IEnumerable<ValueGridRow> rows =
                        await Task.Run(() => GetFrequencyRowsForNode(
                            node,
                            progress));

                    if (requestId != _valueFrequencyRequestId)
                    {
                        // このリクエストはもう古い → 表示は新リクエストに任せる
                        return;
                    }

                    // 結果（件数と割合）を DataGridView に流し込む。
                    foreach (ValueGridRow row in rows)
                    {
                        // A count of 0 is shown blank, so labeled values with no records have an
                        // empty count cell.
                        _valueGrid.Rows.Add(
                            row.ValueText,
                            row.LabelText,
                            row.Count == 0 ? string.Empty : row.Count.ToString(),
                            row.PercentText);
                    }
                }
                catch (Exception ex)
                {
                    // 古いリクエストならそのまま抜け、最新ならエラーを通知する。
                    if (requestId != _valueFrequencyRequestId)
                        return;

                    // Only the latest request reports an error. Stale requests fail silently.
                    MessageBox.Show(
                        this,
                        T(
                            "dialog.frequencyFailed",
                            "Frequency calculation failed.")
                        + Environment.NewLine
                        + Environment.NewLine
                        + ex.Message,
                        T(
                            "form.title",
                            "SPSS Connector"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                finally
                {
                    // このリクエストが最新で、自動グループ化や SPSS 読み込み中でない場合のみ
                    // ProgressBar を畳む。
                    if (requestId == _valueFrequencyRequestId
                        && _progressBar != null
                        && !_isAutoGrouping
                        && !_isLoadingSpss)
                    {
                        // The bar is reset only when no newer request, auto grouping or SPSS load
                        // is running, because those share the same progress bar.
                        _progressBar.Visible = false;
                        _progressBar.Style = ProgressBarStyle.Continuous;
                        _progressBar.MarqueeAnimationSpeed = 0;
                        _progressBar.Value = 0;
                    }
                }

                // A stale request leaves before UpdateFooterText, so the footer keeps the newer
                // request's text.
                if (requestId != _valueFrequencyRequestId)
                    return;           // 自分は古いリクエスト → 表示更新せず終了
            }

            // Runs when frequency mode is off, or when the node is neither a group nor a variable.
            if (!(_showValueFrequencies
                && (node.IsGroup || node.Variable != null)))
            {
                IEnumerable<ValueGridRow> dataRows;

                if (node.IsGroup)
                {
                    dataRows = GetGroupCodeRows(node);
                }
                else
                {
                    // A node that is neither a group nor a variable ends with an empty grid and
                    // only a footer update.
                    SpssLib.SpssDataset.Variable v = node.Variable;
                    if (v == null)
                    {
                        UpdateFooterText();
                        return;
                    }

                    dataRows = _showValueFrequencies
                        ? GetValueFrequencyRows(v)
                        : GetValueLabelRows(v);
                }

                foreach (ValueGridRow row in dataRows)
                {
                    _valueGrid.Rows.Add(
                        row.ValueText,
                        row.LabelText,
                        row.Count == 0 ? string.Empty : row.Count.ToString(),
                        row.PercentText);
                }
            }

            UpdateFooterText();
        }



        /// <summary>
        /// Runs on a thread-pool thread and picks rows by node kind. A null node, or one with
        /// neither a group nor a variable, gives an empty list.
        /// </summary>
        private List<ValueGridRow> GetFrequencyRowsForNode(
            SpssTreeNode node,
            IProgress<SpssLoadProgress> progress)
        {
            if (node == null)
            {
                return new List<ValueGridRow>();
            }

            if (node.IsGroup)
            {
                return GetGroupCodeRows(node, progress).ToList();
            }

            if (node.Variable != null)
            {
                return GetValueFrequencyRows(node.Variable, progress);
            }

            return new List<ValueGridRow>();
        }

        /// <summary>
        /// Counts all variables in one pass over the records, so N variables cost one scan instead
        /// of N. Without a dataset it returns a default-constructed result with nothing counted.
        /// </summary>
        private FrequencyBuildResult BuildAllFrequencyCache(
            IProgress<SpssLoadProgress> progress)
        {
            if (_spssDataset == null)
            {
                return new FrequencyBuildResult();
            }

            // The wall-clock start feeds the elapsed text in progress messages. The stopwatch
            // measures the Elapsed value returned.
            DateTime wallStart = DateTime.Now;
            Stopwatch stopwatch = Stopwatch.StartNew();
            // A list snapshot, so index i in variables and accumulators always refers to the same
            // variable.
            List<SpssLib.SpssDataset.Variable> variables =
                _spssDataset.Variables == null
                    ? new List<SpssLib.SpssDataset.Variable>()
                    : _spssDataset.Variables.ToList();

            List<FrequencyAccumulator> accumulators = variables
                .Select(variable => new FrequencyAccumulator(variable))
                .ToList();

            // A negative record count is clamped to 0, which means unknown.
            int total = Math.Max(_recordCount, 0);
            // Example: 250,000 rows gives an interval of 2,500, about 100 reports. 5,000 rows
            // gives max(100, 50) = 100. An unknown total reports every 1,000 rows.
            int progressInterval = total > 0 ? Math.Max(100, total / 100) : 1000;
            int read = 0;
            // Marquee style is requested only when the total is unknown, since no percentage can
            // be computed then.
            ReportSpssLoadProgress(
                progress,
                0,
                string.Format(
                    "Counting all frequencies: 0/{0} rows, {1} variables...",
                    total > 0 ? total.ToString() : "?",
                    variables.Count),
                total <= 0);

            foreach (SpssLib.SpssDataset.Record record in _spssDataset.Records)
            {
                read++;

                for (int i = 0; i < variables.Count; i++)
                {
                    accumulators[i].Add(record.GetValue(variables[i]));
                }

                if (read % progressInterval == 0)
                {
                    // Min stops the percentage passing 100 if more records are read than
                    // _recordCount says. Example: 2,500 of 250,000 gives 1.
                    int percent = total > 0
                        ? (int)Math.Round(
                            (double)Math.Min(read, total) / total * 100,
                            MidpointRounding.AwayFromZero)
                        : 0;

                    ReportSpssLoadProgress(
                        progress,
                        percent,
                        total > 0
                            ? string.Format(
                                "Counting all frequencies: {0}/{1} rows, {2} variables, elapsed {3}",
                                Math.Min(read, total),
                                total,
                                variables.Count,
                                FormatElapsed(wallStart))
                            : string.Format(
                                "Counting all frequencies: {0} rows, {1} variables, elapsed {2}",
                                read,
                                variables.Count,
                                FormatElapsed(wallStart)),
                        total <= 0);
                }
            }

            // Counting is done. The remaining work turns each accumulator into rows.
            ReportSpssLoadProgress(
                progress,
                100,
                "Building frequency rows...",
                false);

            // Keys match case-insensitively, so two variable names differing only in case share
            // one entry, and the later variable wins.
            Dictionary<string, List<ValueGridRow>> rowsByVariable =
                new Dictionary<string, List<ValueGridRow>>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < variables.Count; i++)
            {
                rowsByVariable[variables[i].Name] = accumulators[i].ToRows();
            }

            stopwatch.Stop();

            return new FrequencyBuildResult
            {
                RowsByVariable = rowsByVariable,
                Elapsed = stopwatch.Elapsed,
                RowsRead = read,
                VariableCount = variables.Count
            };
        }

        /// <summary>
        /// Replaces the shared cache contents under the lock, because per-variable builds on pool
        /// threads also write to it. Must run on the UI thread, since it sets the footer label
        /// directly.
        /// </summary>
        private void ApplyFrequencyBuildResult(
            FrequencyBuildResult result)
        {
            if (result == null)
            {
                return;
            }

            lock (_valueFrequencyCacheLock)
            {
                _valueFrequencyCache.Clear();

                foreach (
                    KeyValuePair<string, List<ValueGridRow>> item
                    in result.RowsByVariable)
                {
                    _valueFrequencyCache[item.Key] = item.Value;
                }
            }

            // From here on, GetValueFrequencyRows returns an empty list for cache misses instead
            // of scanning the records.
            _allFrequenciesCached = true;
            _lastFrequencyCacheElapsed = result.Elapsed;

            _footerLabel.Text =
                string.Format(
                    "All frequencies cached: {0} rows x {1} variables in {2}.",
                    result.RowsRead,
                    result.VariableCount,
                    FormatTimeSpan(result.Elapsed));
        }

        /// <summary>
        /// Overload without progress reporting, used on the non-frequency path.
        /// </summary>
        private IEnumerable<ValueGridRow> GetGroupCodeRows(
            SpssTreeNode groupNode)
        {
            return GetGroupCodeRows(
                groupNode,
                null);
        }

        private IEnumerable<ValueGridRow> GetGroupCodeRows(
            SpssTreeNode groupNode,
            IProgress<SpssLoadProgress> progress)
        {
            // A group with no children has no code rows.
            if (groupNode == null || !groupNode.HasChildren)
            {
                return Enumerable.Empty<ValueGridRow>();
            }

            // Multi dich groups are matched on the type text, ignoring case, and get one row per
            // child variable.
            if (string.Equals(
                groupNode.TypeText,
                "multi dich",
                StringComparison.OrdinalIgnoreCase))
            {
                return BuildMultiDichGroupRows(groupNode, progress);
            }

            // Other groups show the rows of the variable GetDisplayVariable returns, either labels
            // or frequencies depending on the current mode.
            SpssLib.SpssDataset.Variable v = GetDisplayVariable(groupNode);
            if (v == null)
            {
                return Enumerable.Empty<ValueGridRow>();
            }

            if (!_showValueFrequencies)
            {
                return GetValueLabelRows(v);
            }
            else
            {
                var caches = GetValueFrequencyRows(
                v,
                progress);

            return caches;
            }
        }

        /// <summary>
        /// Builds one row per child variable of a multi dich group. Each row's code comes from the
        /// variable name pattern, and its count is the number of records where that child is
        /// nonzero.
        /// </summary>
        private List<ValueGridRow> BuildMultiDichGroupRows(
            SpssTreeNode groupNode,
            IProgress<SpssLoadProgress> progress)
        {
            // The percentage denominator is all records. If the record count is unknown, the
            // records are enumerated once just to count them. With no dataset it is 0.
            int total = _recordCount > 0
                ? _recordCount
                : _spssDataset?.Records.Count() ?? 0;

            List<ValueGridRow> rows = new List<ValueGridRow>();

            // Children are ordered by variable index. Children without a variable sort last and
            // are skipped, but they still count in the progress index and total.
            var children = groupNode.Children
                .OrderBy(item => item.Variable?.Index ?? int.MaxValue)
                .ToList();

            for (int i = 0; i < children.Count; i++)
            {
                SpssTreeNode child = children[i];

                if (child.Variable == null)
                {
                    continue;
                }

                // With frequencies off, the count is 0 and shows as blank, with no percentage.
                int count = _showValueFrequencies
                    ? CountMultiDichMentions(
                        child.Variable,
                        progress,
                        i,
                        children.Count)
                    : 0;

                rows.Add(new ValueGridRow
                {
                    ValueText = BuildMultiDichCodeText(child),
                    LabelText = BuildTreeNodeText(child),
                    Count = count,
                    PercentText = _showValueFrequencies
                        ? FormatPercent(count, total)
                        : string.Empty
                });
            }

            return rows;
        }

        /// <summary>
        /// Counts records whose value converts to a number that is not NaN and is further than 1e-6
        /// from zero. Null or non-convertible values count as not mentioned. A cached frequency
        /// list for the variable is used instead of scanning when one exists.
        /// </summary>
        private int CountMultiDichMentions(
            SpssLib.SpssDataset.Variable variable,
            IProgress<SpssLoadProgress> progress,
            int variableIndex,
            int variableCount)
        {
            if (_spssDataset == null || variable == null)
            {
                return 0;
            }

            int fromCache;
            if (TryCountMultiDichMentionsFromCache(variable, out fromCache))
            {
                return fromCache;
            }

            int count = 0;
            int read = 0;
            int total = Math.Max(_recordCount, 0);
            // The interval is at least 1,000 rows. Example: 50,000 rows gives max(1000, 500) =
            // 1,000.
            int progressInterval = total > 0
                ? Math.Max(1000, total / 100)
                : 10000;

            // The start percentage is this variable's share of the whole group. Example: the
            // second of four variables (index 1) starts at 25.
            ReportSpssLoadProgress(
                progress,
                variableCount > 0 ? (int)Math.Round((double)variableIndex / variableCount * 100, MidpointRounding.AwayFromZero) : 0,
                string.Format(
                    "Counting multi dich {0}/{1}: {2}",
                    variableIndex + 1,
                    Math.Max(variableCount, 1),
                    variable.Name),
                total <= 0);

            foreach (SpssLib.SpssDataset.Record record in _spssDataset.Records)
            {
                read++;

                object rawValue = record.GetValue(variable);

                if (rawValue == null || !(rawValue is IConvertible))
                {
                    if (read % progressInterval == 0)
                    {
                        ReportMultiDichProgress(
                            progress,
                            variable.Name,
                            read,
                            total,
                            variableIndex,
                            variableCount);
                    }

                    continue;
                }

                double number = ((IConvertible)rawValue).ToDouble(null);

                // Example: 1 and -2 count as mentions, while 0 and 0.0000005 do not.
                if (!double.IsNaN(number)
                    && Math.Abs(number) > 0.000001)
                {
                    count++;
                }

                if (read % progressInterval == 0)
                {
                    ReportMultiDichProgress(
                        progress,
                        variable.Name,
                        read,
                        total,
                        variableIndex,
                        variableCount);
                }
            }

            return count;
        }

        /// <summary>
        /// Rebuilds a mention count from cached frequency rows by adding up the counts of rows
        /// whose value text parses to a nonzero number. Label-only rows with count 0 and the
        /// missing-value row, whose text does not parse, add nothing.
        /// </summary>
        private bool TryCountMultiDichMentionsFromCache(
            SpssLib.SpssDataset.Variable variable,
            out int count)
        {
            count = 0;

            if (variable == null)
            {
                return false;
            }

            List<ValueGridRow> rows;

            lock (_valueFrequencyCacheLock)
            {
                // Only the lookup is done under the lock. The list that is found is then read
                // outside it.
                if (!_valueFrequencyCache.TryGetValue(
                    variable.Name,
                    out rows))
                {
                    return false;
                }
            }

            foreach (ValueGridRow row in rows)
            {
                double number;

                if (row != null
                    && row.Count > 0
                    && double.TryParse(row.ValueText, out number)
                    && !double.IsNaN(number)
                    && Math.Abs(number) > 0.000001)
                {
                    count += row.Count;
                }
            }

            // A cache hit returns true even when the sum is 0, so no scan follows.
            return true;
        }

        /// <summary>
        /// Uses the suffix number from the variable name pattern when there is one, otherwise the
        /// node id, or an empty string for a null node.
        /// </summary>
        private static string BuildMultiDichCodeText(
            SpssTreeNode node)
        {
            VariablePatternInfo pattern;

            if (TryGetVariablePattern(node, out pattern))
            {
                return pattern.SuffixNumber.ToString();
            }

            return node?.Id ?? string.Empty;
        }

        /// <summary>
        /// Lazily yields one row per value label in ascending value order, with count 0 so the
        /// count cell stays blank.
        /// </summary>
        private IEnumerable<ValueGridRow> GetValueLabelRows(
            SpssLib.SpssDataset.Variable variable)
        {
            foreach (KeyValuePair<double, string> valueLabel in variable
                .ValueLabels
                .OrderBy(item => item.Key))
            {
                yield return new ValueGridRow
                {
                    ValueText = FormatNumericValue(
                        valueLabel.Key,
                        variable),
                    LabelText = valueLabel.Value,
                    Count = 0,
                    PercentText = string.Empty
                };
            }
        }

        private List<ValueGridRow> GetValueFrequencyRows(
            SpssLib.SpssDataset.Variable variable)
        {
            return GetValueFrequencyRows(
                variable,
                null);
        }

        /// <summary>
        /// A cache hit returns the shared cached list itself. The count is only built per variable
        /// while no full cache exists.
        /// </summary>
        private List<ValueGridRow> GetValueFrequencyRows(
            SpssLib.SpssDataset.Variable variable,
            IProgress<SpssLoadProgress> progress)
        {
            List<ValueGridRow> cached;

            lock (_valueFrequencyCacheLock)
            {
                if (_valueFrequencyCache.TryGetValue(
                    variable.Name,
                    out cached))
                {
                    return cached;
                }
            }

            // After a full build, a missing name means the variable was not counted. An empty list
            // is returned instead of a new scan.
            if (_allFrequenciesCached)
            {
                return new List<ValueGridRow>();
            }

            // The variable type is compared by its enum name, so only a type named Text gets text
            // counting.
            List<ValueGridRow> rows = variable.Type.ToString() == "Text"
                ? BuildTextFrequencyRows(
                    variable,
                    progress)
                : BuildNumericFrequencyRows(
                    variable,
                    progress);

            // Stored under the lock, because the full-cache apply step may clear the dictionary
            // from the UI thread.
            lock (_valueFrequencyCacheLock)
            {
                _valueFrequencyCache[variable.Name] = rows;
            }

            return rows;
        }

        /// <summary>
        /// Counts each distinct numeric value. Null and NaN count as missing. Non-convertible
        /// values are skipped and appear in neither the counts nor the missing total. Percentages
        /// use only non-missing values as the base.
        /// </summary>
        private List<ValueGridRow> BuildNumericFrequencyRows(
            SpssLib.SpssDataset.Variable variable,
            IProgress<SpssLoadProgress> progress)
        {
            Dictionary<double, int> counts = new Dictionary<double, int>();
            int totalCount = 0;
            int missingCount = 0;
            int read = 0;
            int total = Math.Max(_recordCount, 0);
            int progressInterval = total > 0
                ? Math.Max(1000, total / 100)
                : 10000;

            ReportFrequencyProgress(
                progress,
                variable.Name,
                read,
                total);

            foreach (SpssLib.SpssDataset.Record record in _spssDataset.Records)
            {
                read++;

                object rawValue = record.GetValue(variable);

                if (rawValue == null)
                {
                    missingCount++;

                    if (read % progressInterval == 0)
                    {
                        ReportFrequencyProgress(
                            progress,
                            variable.Name,
                            read,
                            total);
                    }

                    continue;
                }

                // These values increase read but appear in no row.
                if (!(rawValue is IConvertible))
                {
                    if (read % progressInterval == 0)
                    {
                        ReportFrequencyProgress(
                            progress,
                            variable.Name,
                            read,
                            total);
                    }

                    continue;
                }

                double number = ((IConvertible)rawValue).ToDouble(null);

                if (double.IsNaN(number))
                {
                    missingCount++;

                    if (read % progressInterval == 0)
                    {
                        ReportFrequencyProgress(
                            progress,
                            variable.Name,
                            read,
                            total);
                    }

                    continue;
                }

                int current;
                // TryGetValue leaves current at 0 for a value not seen yet, so the first
                // occurrence stores 1.
                counts.TryGetValue(number, out current);
                counts[number] = current + 1;
                totalCount++;

                if (read % progressInterval == 0)
                {
                    ReportFrequencyProgress(
                        progress,
                        variable.Name,
                        read,
                        total);
                }
            }

            ReportSpssLoadProgress(
                progress,
                100,
                string.Format(
                    "Frequencies ready for {0}.",
                    variable.Name),
                false);

            List<KeyValuePair<double, string>> labels = variable
                .ValueLabels
                .OrderBy(item => item.Key)
                .ToList();

            // All labeled values plus all observed values, sorted ascending. Example: labels {1,
            // 3} and data 1, 1, 2 give rows 1 (count 2), 2 (count 1) and 3 (count 0), each
            // percentage out of a base of 3.
            SortedSet<double> values = new SortedSet<double>(
                labels.Select(item => item.Key));

            foreach (double key in counts.Keys)
            {
                values.Add(key);
            }

            List<ValueGridRow> rows = values
                .Select(value => new ValueGridRow
                {
                    ValueText = FormatNumericValue(
                        value,
                        variable),
                    LabelText = ResolveValueLabel(
                        labels,
                        value,
                        variable),
                    Count = counts.ContainsKey(value)
                        ? counts[value]
                        : 0,
                    PercentText = FormatPercent(
                        counts.ContainsKey(value)
                            ? counts[value]
                            : 0,
                        totalCount)
                })
                .ToList();

            // The missing row goes last, with no percentage, since missing values are outside the
            // base.
            if (missingCount > 0)
            {
                rows.Add(new ValueGridRow
                {
                    ValueText = "System or User missing value",
                    LabelText = "(system missing)",
                    Count = missingCount,
                    PercentText = string.Empty
                });
            }

            return rows;
        }

        /// <summary>
        /// Finds a label by an exact key within 1e-6 first, then by equal formatted text. Example:
        /// with 0 decimals, 1.4 formats as "1" and takes the label of key 1.
        /// </summary>
        private static string ResolveValueLabel(
            List<KeyValuePair<double, string>> labels,
            double value,
            SpssLib.SpssDataset.Variable variable)
        {
            foreach (KeyValuePair<double, string> labelItem in labels)
            {
                if (Math.Abs(labelItem.Key - value) < 0.000001)
                {
                    return labelItem.Value;
                }
            }

            string formattedValue = FormatNumericValue(
                value,
                variable);

            foreach (KeyValuePair<double, string> labelItem in labels)
            {
                if (string.Equals(
                    FormatNumericValue(labelItem.Key, variable),
                    formattedValue,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return labelItem.Value;
                }
            }

            // Observed values with neither match get this fixed text.
            return "(value without label)";
        }

        /// <summary>
        /// Counts trimmed text values. Empty or whitespace-only text goes in one "(blank)" bucket,
        /// and null counts as missing.
        /// </summary>
        private List<ValueGridRow> BuildTextFrequencyRows(
            SpssLib.SpssDataset.Variable variable,
            IProgress<SpssLoadProgress> progress)
        {
            Dictionary<string, int> counts =
                new Dictionary<string, int>(StringComparer.Ordinal);

            int totalCount = 0;
            int missingCount = 0;
            int read = 0;
            int total = Math.Max(_recordCount, 0);
            int progressInterval = total > 0
                ? Math.Max(1000, total / 100)
                : 10000;

            ReportFrequencyProgress(
                progress,
                variable.Name,
                read,
                total);

            foreach (SpssLib.SpssDataset.Record record in _spssDataset.Records)
            {
                read++;

                object rawValue = record.GetValue(variable);

                if (rawValue == null)
                {
                    missingCount++;

                    if (read % progressInterval == 0)
                    {
                        ReportFrequencyProgress(
                            progress,
                            variable.Name,
                            read,
                            total);
                    }

                    continue;
                }

                // Trimming merges values that differ only in leading or trailing spaces.
                string text = rawValue.ToString().Trim();

                if (string.IsNullOrEmpty(text))
                {
                    text = "(blank)";
                }

                int current;
                // Keys compare ordinally, so "A" and "a" are counted separately, even though the
                // sort below ignores case.
                counts.TryGetValue(text, out current);
                counts[text] = current + 1;
                totalCount++;

                if (read % progressInterval == 0)
                {
                    ReportFrequencyProgress(
                        progress,
                        variable.Name,
                        read,
                        total);
                }
            }

            ReportSpssLoadProgress(
                progress,
                100,
                string.Format(
                    "Frequencies ready for {0}.",
                    variable.Name),
                false);

            // Sorted by current culture ignoring case. Every row except the blank one is labeled
            // "(text value)".
            List<ValueGridRow> rows = counts
                .OrderBy(
                    item => item.Key,
                    StringComparer.CurrentCultureIgnoreCase)
                .Select(item => new ValueGridRow
                {
                    ValueText = item.Key,
                    LabelText = item.Key == "(blank)"
                        ? "(blank)"
                        : "(text value)",
                    Count = item.Value,
                    PercentText = FormatPercent(
                        item.Value,
                        totalCount)
                })
                .ToList();

            if (missingCount > 0)
            {
                rows.Add(new ValueGridRow
                {
                    ValueText = "System or User missing value",
                    LabelText = "(system missing)",
                    Count = missingCount,
                    PercentText = string.Empty
                });
            }

            return rows;
        }

        /// <summary>
        /// Percentage of records read, clamped to 100. With an unknown total it reports 0 with
        /// marquee style and a raw read count.
        /// </summary>
        private static void ReportFrequencyProgress(
            IProgress<SpssLoadProgress> progress,
            string variableName,
            int read,
            int total)
        {
            int percent = total > 0
                ? (int)Math.Round(
                    (double)Math.Min(read, total) / total * 100,
                    MidpointRounding.AwayFromZero)
                : 0;

            ReportSpssLoadProgress(
                progress,
                percent,
                total > 0
                    ? string.Format(
                        "Counting frequencies for {0}: {1}/{2}",
                        variableName,
                        Math.Min(read, total),
                        total)
                    : string.Format(
                        "Counting frequencies for {0}: {1} read",
                        variableName,
                        read),
                total <= 0);
        }

        /// <summary>
        /// Reports progress across the whole multi dich group, not just the current variable.
        /// </summary>
        private static void ReportMultiDichProgress(
            IProgress<SpssLoadProgress> progress,
            string variableName,
            int read,
            int total,
            int variableIndex,
            int variableCount)
        {
            double localRate = total > 0
                ? (double)Math.Min(read, total) / total
                : 0;

            // Example: variable index 1 of 4, halfway through, gives (1 + 0.5) / 4 × 100 = 37.5,
            // which rounds away from zero to 38.
            int percent = variableCount > 0
                ? (int)Math.Round(
                    ((variableIndex + localRate) / variableCount) * 100,
                    MidpointRounding.AwayFromZero)
                : 0;

            ReportSpssLoadProgress(
                progress,
                percent,
                total > 0
                    ? string.Format(
                        "Counting multi dich {0}/{1}: {2} ({3}/{4})",
                        variableIndex + 1,
                        Math.Max(variableCount, 1),
                        variableName,
                        Math.Min(read, total),
                        total)
                    : string.Format(
                        "Counting multi dich {0}/{1}: {2} ({3} read)",
                        variableIndex + 1,
                        Math.Max(variableCount, 1),
                        variableName,
                        read),
                total <= 0);
        }

        /// <summary>
        /// Formats a value with as many decimals as the variable's write format, using
        /// current-culture number formatting. Example: 2 decimals turns 3 into "3.00".
        /// </summary>
        private static string FormatNumericValue(
            double value,
            SpssLib.SpssDataset.Variable variable)
        {
            if (variable.WriteFormat.DecimalPlaces > 0)
            {
                return value.ToString(
                    "0." + new string(
                        '0',
                        variable.WriteFormat.DecimalPlaces));
            }

            // With no decimals the value is rounded to a whole number, so 1.4 shows as "1".
            return value.ToString("0");
        }
    }
}
