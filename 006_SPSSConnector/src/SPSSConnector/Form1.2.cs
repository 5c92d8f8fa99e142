using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SpssLib.SpssDataset;
using SpssLib.DataReader;
using Aurora;
using Aurora.Runtime;
using System.Threading.Tasks;
using System.Net;
using System.Text;
using System.Reflection;
using System.Collections;


namespace SPSSConnector
{
    public sealed partial class Form1 : Form
    {
        /// <summary>
        /// Entry point of an import. Load failures are handled in the catch block because an async
        /// void method gives its caller nothing to await. The finally block re-enables the controls
        /// whether the load succeeds or fails.
        /// </summary>
        private async void doReadSPSS()
        {
            // Read SPSS columns
            _rootNodes.Clear();
            // The frequency cache is guarded by its lock object, so clearing it takes the same
            // lock.
            lock (_valueFrequencyCacheLock)
            {
                _valueFrequencyCache.Clear();
            }
            _allFrequenciesCached = false;
            _lastFrequencyCacheElapsed = TimeSpan.Zero;
            _valueGrid.Rows.Clear();
            // Closes any stream and reader left from an earlier file before a new one is opened,
            // and resets the record count.
            DisposeSpssReader();
            SetSpssLoadingState(true);
            SetSpssLoadProgress(new SpssLoadProgress { Percent = 0, Step = T("status.preparingImport", "Preparing SPSS import..."), Marquee = false });

            try
            {
                // The Progress instance is created here on the UI thread, so its callback,
                // SetSpssLoadProgress, runs on that thread even though reports come from the
                // worker task.
                IProgress<SpssLoadProgress> progress = new Progress<SpssLoadProgress>(SetSpssLoadProgress);
                // Copies the option into a local so the worker task reads a fixed value rather
                // than the form field.
                bool addVariableIdToQuestionsWithoutId = _addVariableIdToQuestionsWithoutId;
                // The await resumes on the UI thread, so the assignments to form fields and
                // controls below are made from that thread.
                SpssLoadResult result = await Task.Run(() => LoadSpssDataset(
                    _savFileName,
                    addVariableIdToQuestionsWithoutId,
                    progress));

                // The form now owns the open stream and reader. They stay open for later reads of
                // records until DisposeSpssReader runs.
                _spssDataStream = result.DataStream;
                _spssDataset = result.Dataset;

                _spssConnector.savName = result.SavName;
                _spssConnector.savDate = result.SavDate;
                _spssConnector.spssColumns.Clear();
                // Copies entries into the connector's existing dictionary rather than replacing
                // it, so the connector keeps the same spssColumns instance.
                foreach (var columnDefinition in result.SpssColumns)
                {
                    _spssConnector.spssColumns[columnDefinition.Key] = columnDefinition.Value;
                }

                _rootNodes.Clear();
                _rootNodes.AddRange(result.RootNodes);
                // A newly loaded file starts with the frequency display switched off.
                _showValueFrequencies = false;

                _recordCount = result.RecordCount;
                if (_applySpsLabelsButton != null)
                {
                    _applySpsLabelsButton.Enabled = _rootNodes.Count > 0;
                }
                _savLabel.Text = F("status.loadedSav", Path.GetFileName(_savFileName))
                    + Environment.NewLine + F("status.recordsVariables", result.RecordCount, result.VariableCount)
                    + Environment.NewLine + Environment.NewLine + T("status.readHowTo", "Read how to work with SPSS Connector");
                // Auto-grouping needs at least two variables.
                _autoGroupMultiButton.Enabled = _rootNodes.Count > 1;
                SetSpssLoadProgress(new SpssLoadProgress
                {
                    Percent = 95,
                    Step = T("status.renderingVariableList", "Rendering variable list..."),
                    Marquee = false
                });

                // Runs before RefreshVariableTree, which renders the nodes' current text into the
                // HTML.
                UpdateAuroraTabsColumn();
                RefreshVariableTree();
                SetSpssLoadProgress(new SpssLoadProgress { Percent = 100, Step = T("status.fileLoaded", "SPSS file loaded."), Marquee = false });
            }
            catch (Exception ex)
            {
                // The disposal also covers failures that occur after the stream and reader were
                // stored in the fields above, for example during rendering. LoadSpssDataset
                // already disposes its own objects when it throws.
                DisposeSpssReader();
                if (_applySpsLabelsButton != null)
                {
                    _applySpsLabelsButton.Enabled = false;
                }
                _autoGroupMultiButton.Enabled = false;
                _savLabel.Text = T("status.importFailed", "SPSS import failed.") + Environment.NewLine + ex.GetType().Name + ": " + ex.Message;
                _footerLabel.Text = F("status.importFailedWithMessage", ex.Message);
                MessageBox.Show(this, ex.Message, T("dialog.importFailedTitle", "SPSS Connector import failed"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SetSpssLoadingState(false);
            }
        }

        /// <summary>
        /// Runs on the worker thread and is static, so it touches no form state. It reports
        /// progress at fixed stages: 5, 15, 25 and 35, then 35 to 65 while reading variables, then
        /// 72 to 90 while counting records, and 90 at the end. On success the returned result owns
        /// the open stream and reader. On failure both are disposed and the exception is rethrown.
        /// </summary>
        private static SpssLoadResult LoadSpssDataset(
            string savFileName,
            bool addVariableIdToQuestionsWithoutId,
            IProgress<SpssLoadProgress> progress)
        {
            FileStream dataStream = null;
            SpssReader dataset = null;
            DateTime startedAt = DateTime.Now;

            try
            {
                ReportSpssLoadProgress(progress, 5, T("status.readingMetadata", "Reading SAV file metadata..."), false);
                string savName = Path.GetFileName(savFileName);
                string savDate = new SPSSConnectorClass().extractSPSSSavDate(savFileName);

                ReportSpssLoadProgress(progress, 15, T("status.openingStream", "Opening 9GB-safe sequential stream..."), false);
                // FileShare.ReadWrite and FileShare.Delete let other processes keep the file open.
                // The 1 MiB buffer and SequentialScan suit a single forward read through a large
                // file.
                dataStream = new FileStream(
                    savFileName,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete,
                    1048576,
                    FileOptions.SequentialScan);

                // Marquee is used here because the reader's constructor gives no intermediate
                // progress.
                ReportSpssLoadProgress(progress, 25, T("status.initializingReader", "Initializing SPSS reader..."), true);
                dataset = new SpssReader(dataStream);

                ReportSpssLoadProgress(progress, 35, T("status.readingDefinitions", "Reading variable definitions..."), false);
                // A null variable collection becomes an empty list, so the loop and VariableCount
                // both see zero.
                List<Variable> variables = dataset.Variables == null
                    ? new List<Variable>()
                    : dataset.Variables.ToList();

                SpssLoadResult result = new SpssLoadResult
                {
                    DataStream = dataStream,
                    Dataset = dataset,
                    SavName = savName,
                    SavDate = savDate,
                    VariableCount = variables.Count
                };

                for (int variableIndex = 0; variableIndex < variables.Count; variableIndex++)
                {
                    Variable variable = variables[variableIndex];
                    // Null entries are skipped but are still counted in VariableCount, which was
                    // taken from the full list.
                    if (variable == null)
                    {
                        continue;
                    }

                    // Stores 0, the field width and the decimal places, keyed by variable name. A
                    // repeated name overwrites the earlier entry here, while RootNodes still
                    // receives a node for each occurrence.
                    result.SpssColumns[variable.Name] = new[] { 0, variable.WriteFormat.FieldWidth, variable.WriteFormat.DecimalPlaces };

                    // Builds the SPSS format text. For example, format type F with width 8 and 2
                    // decimals yields "F8.2".
                    string varType = string.Format(
                        "{0}{1}.{2}",
                        variable.WriteFormat.FormatType,
                        variable.WriteFormat.FieldWidth,
                        variable.WriteFormat.DecimalPlaces);

                    string originalLabelText = Aurora.Runtime.helpers.prepareLabel(variable.Label);

                    // Each node starts checked unless the name of its variable's type is "Text".
                    result.RootNodes.Add(new SpssTreeNode
                    {
                        Id = variable.Name,
                        TypeText = varType,
                        LabelText = BuildInitialQuestionLabel(variable.Name, originalLabelText, addVariableIdToQuestionsWithoutId),
                        OriginalLabelText = originalLabelText,
                        StatisticsText = string.Empty,
                        AuroraTabsText = string.Empty,
                        Variable = variable,
                        Checked = variable.Type.ToString() != "Text"
                    });

                    // Reports only for the first variable, the last variable and every 25th index.
                    // With 100 variables, index 50 gives 35 + round(51/100 × 30) = 35 + 15 = 50
                    // percent, and the last index gives 65.
                    if (variables.Count > 0 && (variableIndex == 0 || variableIndex == variables.Count - 1 || variableIndex % 25 == 0))
                    {
                        int variablePercent = 35 + (int)Math.Round(((variableIndex + 1) / (double)variables.Count) * 30f, MidpointRounding.AwayFromZero);
                        ReportSpssLoadProgress(
                            progress,
                            variablePercent,
                            F("status.readingVariables", variableIndex + 1, variables.Count, variable.Name),
                            false);
                    }
                }

                // The record count declared in the header is preferred. The records are only
                // enumerated when the header gives no positive count.
                int declaredRecordCount = GetDeclaredRecordCount(dataset);
                result.RecordCount = CountRecordsWithProgress(dataset, declaredRecordCount, progress);

                ReportSpssLoadProgress(
                    progress,
                    90,
                    F("status.finalizingModel", FormatElapsed(startedAt)),
                    false);
                // Ownership passes to the result. Clearing the locals means the catch block, which
                // disposes whatever the locals still hold, can never dispose objects the caller
                // now owns.
                dataStream = null;
                dataset = null;
                return result;
            }
            catch
            {
                // The reader is disposed before the stream it reads from. The bare throw then
                // rethrows the original exception with its stack trace.
                if (dataset != null)
                {
                    dataset.Dispose();
                }

                if (dataStream != null)
                {
                    dataStream.Dispose();
                }

                throw;
            }
        }

        /// <summary>
        /// Resolves the record count in one of three ways: 0 when there is no dataset or no record
        /// sequence, the declared header count when it is positive, and otherwise a full
        /// enumeration of the records, which reads through the whole data stream.
        /// </summary>
        private static int CountRecordsWithProgress(SpssReader dataset, int declaredRecordCount, IProgress<SpssLoadProgress> progress)
        {
            if (dataset == null || dataset.Records == null)
            {
                ReportSpssLoadProgress(progress, 90, T("status.noRespondents", "No respondent records found."), false);
                return 0;
            }

            // Returns the header count without reading a single record.
            if (declaredRecordCount > 0)
            {
                ReportSpssLoadProgress(
                    progress,
                    90,
                    F("status.respondentsFromHeader", declaredRecordCount),
                    false);
                return declaredRecordCount;
            }

            // While counting, the bar stays in marquee mode at a fixed 72 percent, because the
            // total is not known.
            ReportSpssLoadProgress(progress, 72, T("status.countingRespondents", "Counting respondents..."), true);

            int recordPosition = 0;
            int recordPercent = 72;
            int progressInterval = 10000;
            foreach (Record ignored in dataset.Records)
            {
                recordPosition++;
                // Reports every 10,000 records. With 25,000 records, reports are sent at 10,000
                // and 20,000, and then the completion report at 90 percent carries 25,000.
                if (recordPosition % progressInterval == 0)
                {
                    ReportSpssLoadProgress(progress, recordPercent, F("status.countingRespondentsRead", recordPosition), true);
                }
            }

            ReportSpssLoadProgress(progress, 90, F("status.countingRespondentsCompleted", recordPosition), false);
            return recordPosition;
        }

        /// <summary>
        /// Reads a private field of SpssReader through reflection and follows the chain MetaData,
        /// HeaderRecord, CasesCount. The null-conditional calls turn any missing member into null,
        /// and any exception also produces -1, so the caller falls back to counting the records.
        /// </summary>
        private static int GetDeclaredRecordCount(SpssReader dataset)
        {
            if (dataset == null)
            {
                return -1;
            }

            try
            {
                object fileReader = typeof(SpssReader)
                    .GetField("_fileReader", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.GetValue(dataset);
                object metadata = fileReader?.GetType()
                    .GetProperty("MetaData")
                    ?.GetValue(fileReader, null);
                object headerRecord = metadata?.GetType()
                    .GetProperty("HeaderRecord")
                    ?.GetValue(metadata, null);
                object casesCount = headerRecord?.GetType()
                    .GetProperty("CasesCount")
                    ?.GetValue(headerRecord, null);

                // Only a boxed int greater than zero counts as a declared total. Zero, negative
                // values and any other type all give -1.
                return casesCount is int && (int)casesCount > 0 ? (int)casesCount : -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// A null reporter makes this a no-op. The percent is clamped to the range 0 to 100, and a
        /// null step becomes an empty string.
        /// </summary>
        private static void ReportSpssLoadProgress(IProgress<SpssLoadProgress> progress, int percent, string step, bool marquee)
        {
            if (progress == null)
            {
                return;
            }

            progress.Report(new SpssLoadProgress
            {
                Percent = Math.Max(0, Math.Min(100, percent)),
                Step = step ?? string.Empty,
                Marquee = marquee
            });
        }

        private static string FormatElapsed(DateTime startedAt)
        {
            return FormatTimeSpan(DateTime.Now - startedAt);
        }

        /// <summary>
        /// At one minute or more, 125.4 seconds gives floor(2.09) = 2 minutes and Seconds = 5, so
        /// the result is "2m 05s". Under one minute the result is tenths of a second, such as
        /// "42.3s".
        /// </summary>
        private static string FormatTimeSpan(TimeSpan elapsed)
        {
            if (elapsed.TotalMinutes >= 1)
            {
                return string.Format("{0:0}m {1:00}s", Math.Floor(elapsed.TotalMinutes), elapsed.Seconds);
            }

            return string.Format("{0:0.0}s", elapsed.TotalSeconds);
        }

        /// <summary>
        /// Throttles UI updates. A report is applied when its percent is 0 or at least 100, when
        /// its percent differs from the last one applied, or when 180 ms have passed since the last
        /// update. Other reports are dropped. This means step text at an unchanged percent, such as
        /// the counting reports fixed at 72, appears at most about every 180 ms.
        /// </summary>
        private void SetSpssLoadProgress(SpssLoadProgress progress)
        {
            if (progress == null)
            {
                return;
            }

            DateTime now = DateTime.Now;
            bool progressChanged = progress.Percent != _lastSpssProgressPercent;
            bool shouldUpdateUi = progress.Percent <= 0
                || progress.Percent >= 100
                || progressChanged
                || (now - _lastSpssProgressUiUpdate).TotalMilliseconds >= 180;

            if (!shouldUpdateUi)
            {
                return;
            }

            _lastSpssProgressUiUpdate = now;
            _lastSpssProgressPercent = progress.Percent;
            _lastSpssProgressStep = progress.Step ?? string.Empty;

            if (_progressBar != null)
            {
                _progressBar.Visible = true;
                // In marquee mode the percent is ignored and the bar shows an indeterminate
                // animation.
                if (progress.Marquee)
                {
                    _progressBar.Style = ProgressBarStyle.Marquee;
                    _progressBar.MarqueeAnimationSpeed = 30;
                }
                else
                {
                    _progressBar.Style = ProgressBarStyle.Continuous;
                    _progressBar.MarqueeAnimationSpeed = 0;
                    // The value is clamped to the bar's Minimum and Maximum, because a ProgressBar
                    // throws when Value is set outside that range.
                    _progressBar.Value = Math.Max(_progressBar.Minimum, Math.Min(_progressBar.Maximum, progress.Percent));
                }
            }

            if (_footerLabel != null)
            {
                _footerLabel.Text = progress.Step;
            }

            if (_savLabel != null)
            {
                // Shows the file name on the first line and the current step on the second.
                _savLabel.Text = F("status.loadingSav", Path.GetFileName(_savFileName))
                    + Environment.NewLine + progress.Step;
            }
        }

        /// <summary>
        /// Switches the form between its busy and idle states. When loading ends, the bar is hidden
        /// and reset to an empty continuous bar. The ready text is written only when the footer is
        /// blank, so a step or error message left there stays visible.
        /// </summary>
        private void SetSpssLoadingState(bool isLoading)
        {
            _isLoadingSpss = isLoading;
            Cursor = isLoading ? Cursors.WaitCursor : Cursors.Default;
            SetImportControlsEnabled(!isLoading);

            if (_progressBar != null)
            {
                _progressBar.Visible = isLoading;
                if (!isLoading)
                {
                    _progressBar.Style = ProgressBarStyle.Continuous;
                    _progressBar.MarqueeAnimationSpeed = 0;
                    _progressBar.Value = 0;
                }
            }

            if (!isLoading && _footerLabel != null && string.IsNullOrWhiteSpace(_footerLabel.Text))
            {
                _footerLabel.Text = T("form.footerReady", "READY prepares AuroraTabs files. Quit closes the connector without writing changes.");
            }
        }

        /// <summary>
        /// Each control is null-checked. Several also depend on data: collapse and expand need a
        /// node with children, applying labels needs nodes and an open dataset, auto-grouping needs
        /// at least two nodes, and the auto-tune box must be visible.
        /// </summary>
        private void SetImportControlsEnabled(bool enabled)
        {
            if (_addMultiDichButton != null)
            {
                _addMultiDichButton.Enabled = enabled;
            }

            if (_addMultiSeqButton != null)
            {
                _addMultiSeqButton.Enabled = enabled;
            }

            if (_removeMultiButton != null)
            {
                _removeMultiButton.Enabled = enabled;
            }

            if (_treeCheckSelectedButton != null)
            {
                _treeCheckSelectedButton.Enabled = enabled;
            }

            if (_treeUncheckSelectedButton != null)
            {
                _treeUncheckSelectedButton.Enabled = enabled;
            }

            if (_treeCollapseAllButton != null)
            {
                _treeCollapseAllButton.Enabled = enabled && _rootNodes.Any(node => node.HasChildren);
            }

            if (_treeExpandAllButton != null)
            {
                _treeExpandAllButton.Enabled = enabled && _rootNodes.Any(node => node.HasChildren);
            }

            if (_applySpsLabelsButton != null)
            {
                _applySpsLabelsButton.Enabled = enabled && _rootNodes.Count > 0 && _spssDataset != null;
            }

            if (_autoGroupMultiButton != null)
            {
                _autoGroupMultiButton.Enabled = enabled && _rootNodes.Count > 1;
            }

            if (_autoTuneVarCheckBox != null)
            {
                _autoTuneVarCheckBox.Enabled = enabled && _autoTuneVarCheckBox.Visible;
            }

            if (_acceptButton != null)
            {
                _acceptButton.Enabled = enabled;
            }

            if (_variableTreeView != null)
            {
                _variableTreeView.Enabled = enabled;
            }

            if (_valueGrid != null)
            {
                _valueGrid.Enabled = enabled;
            }
        }

        

        /// <summary>
        /// Stops and disposes the auto-group timer, then releases the open SPSS stream when the
        /// window closes.
        /// </summary>
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            _autoGroupProgressTimer.Stop();
            _autoGroupProgressTimer.Dispose();
            DisposeSpssReader();
        }

        /// <summary>
        /// Disposes the reader before its underlying stream and nulls both fields, so a repeated
        /// call does nothing further. It also resets the record count and the frequency flags, but
        /// it does not clear the frequency cache dictionary.
        /// </summary>
        private void DisposeSpssReader()
        {
            if (_spssDataset != null)
            {
                _spssDataset.Dispose();
                _spssDataset = null;
            }

            if (_spssDataStream != null)
            {
                _spssDataStream.Dispose();
                _spssDataStream = null;
            }

            _recordCount = 0;
            _allFrequenciesCached = false;
            _lastFrequencyCacheElapsed = TimeSpan.Zero;
        }

        /// <summary>
        /// Keeps only the selected nodes that are currently visible. If none remain, it falls back
        /// to the focus node and then to the first visible node. The last item of the list is
        /// passed as the focus. The HTML is built after ApplyTreeSelection, and the buttons and
        /// value grid are refreshed after the HTML.
        /// </summary>
        private void RefreshVariableTree(SpssTreeNode focusNode = null)
        {
            HashSet<SpssTreeNode> selectedNodes = new HashSet<SpssTreeNode>(_selectedTreeNodes);
            if (focusNode != null)
            {
                selectedNodes.Add(focusNode);
            }

            List<SpssTreeNode> visibleNodes = GetVisibleNodes();
            // Filtering visibleNodes keeps the tree's display order and drops any selection hidden
            // inside a collapsed group.
            List<SpssTreeNode> normalizedSelection = visibleNodes
                .Where(selectedNodes.Contains)
                .ToList();

            if (normalizedSelection.Count == 0 && focusNode != null)
            {
                normalizedSelection.Add(focusNode);
            }
            if (normalizedSelection.Count == 0)
            {
                normalizedSelection.Add(visibleNodes.FirstOrDefault());
            }

            ApplyTreeSelection(normalizedSelection, normalizedSelection.LastOrDefault());
            _variableTreeView.SetHtmlContent(BuildVariableTreeHtml());
            UpdateButtonsFromSelection();
            RefreshValueGrid(GetCurrentNode());
        }

        /// <summary>
        /// Uses the trimmed label, or the variable id when the label is blank or whitespace.
        /// </summary>
        private static string BuildTreeNodeText(SpssTreeNode node)
        {
            if (!string.IsNullOrWhiteSpace(node.LabelText))
            {
                return node.LabelText.Trim();
            }

            return node.Id;
        }

        /// <summary>
        /// The template placeholders are {0} id, {1} SPSS format, {2} Aurora text, {3} label, {4}
        /// code list and {5} line break. A translated template may reorder them.
        /// </summary>
        private static string BuildTreeNodeTooltip(SpssTreeNode node)
        {
            return string.Format(
                T("status.variableTooltip", "Variable: {0}{5}Label: {3}{5}SPSS: {1}{5}Aurora: {2}{5}Codes: {4}"),
                node.Id,
                node.TypeText,
                node.AuroraTabsText,
                string.IsNullOrWhiteSpace(node.LabelText) ? T("status.noLabel", "(no label)") : node.LabelText,
                BuildValueLabelsTooltip(node),
                Environment.NewLine);
        }

        /// <summary>
        /// Shows at most the first four labels in ascending value order. With six labels, four are
        /// shown and the "moreLabels" suffix receives 2.
        /// </summary>
        private static string BuildValueLabelsSummary(SpssTreeNode node)
        {
            List<KeyValuePair<double, string>> displayLabels = GetDisplayValueLabels(node);
            if (displayLabels.Count == 0)
            {
                // Without labels, text variables and other variables get different placeholder
                // text.
                if (node.Variable != null && node.Variable.Type.ToString() == "Text")
                {
                    return T("status.textValues", "(text values)");
                }

                return T("status.noValueLabels", "(no value labels)");
            }

            IEnumerable<string> previewItems = displayLabels
                .Take(4)
                .Select(label => string.Format("{0} = {1}", FormatNumericValue(label.Key, GetDisplayVariable(node)), label.Value));

            string summary = string.Join("; ", previewItems);
            int remainingCount = displayLabels.Count - 4;
            if (remainingCount > 0)
            {
                summary += F("status.moreLabels", remainingCount);
            }

            return summary;
        }

        private static string BuildValueLabelsTooltip(SpssTreeNode node)
        {
            List<KeyValuePair<double, string>> displayLabels = GetDisplayValueLabels(node);
            if (displayLabels.Count == 0)
            {
                if (node.Variable != null && node.Variable.Type.ToString() == "Text")
                {
                    return T("status.textValues", "(text values)");
                }

                return T("status.noValueLabels", "(no value labels)");
            }

            SpssLib.SpssDataset.Variable variable = GetDisplayVariable(node);

            return string.Join(Environment.NewLine, displayLabels.Select(label =>
                string.Format("{0} = {1}", FormatNumericValue(label.Key, variable), label.Value)));
        }

        /// <summary>
        /// Returns a new list of the display variable's labels, sorted by numeric value. It returns
        /// an empty list when there is no display variable.
        /// </summary>
        private static List<KeyValuePair<double, string>> GetDisplayValueLabels(SpssTreeNode node)
        {
            SpssLib.SpssDataset.Variable variable = GetDisplayVariable(node);
            if (variable == null)
            {
                return new List<KeyValuePair<double, string>>();
            }

            return variable.ValueLabels
                .OrderBy(item => item.Key)
                .ToList();
        }

        /// <summary>
        /// A node with its own variable uses that variable. A group without one borrows the first
        /// child variable that has value labels, and the result is null when no child has any.
        /// </summary>
        private static SpssLib.SpssDataset.Variable GetDisplayVariable(SpssTreeNode node)
        {
            if (node == null)
            {
                return null;
            }

            if (node.Variable != null)
            {
                return node.Variable;
            }

            return node.Children
                .Select(child => child.Variable)
                .FirstOrDefault(variable => variable != null && variable.ValueLabels.Count > 0);
        }

        /// <summary>
        /// Builds a complete HTML document on each refresh: the styles, a header row of five
        /// columns, the rows, and then the script. The stored scroll offset is written before the
        /// script so the page can restore its position after it is reloaded.
        /// </summary>
        private string BuildVariableTreeHtml()
        {
            StringBuilder html = new StringBuilder();
            html.Append("<!DOCTYPE html><html><head><meta charset='utf-8'><style>")
                .Append(BuildVariableTreeCss())
                .Append("</style></head><body>")
                .Append("<div class='tree-shell'><div class='tree-surface'>")
                .Append("<div class='listview table-view'>")
                .Append("<div class='list-header'>")
                .Append("<div class='col-check'></div>")
                .Append("<div class='col-variable'>").Append(HtmlEncode(T("form.treeColumn.variable", "Variable"))).Append("</div>")
                .Append("<div class='col-question'>").Append(HtmlEncode(T("form.treeColumn.question", "Question"))).Append("</div>")
                .Append("<div class='col-codes'>").Append(HtmlEncode(T("form.treeColumn.codes", "Codes / labels"))).Append("</div>")
                .Append("<div class='col-format'>").Append(HtmlEncode(T("form.treeColumn.format", "Format"))).Append("</div>")
                .Append("</div>");

            AppendVariableTreeHtml(html, _rootNodes);

            html.Append("</div></div></div><script>")
                .Append("window.__auroraInitialScrollTop=").Append(_treeScrollTop.ToString()).Append(";")
                .Append(BuildVariableTreeScript())
                .Append("</script></body></html>");
            return html.ToString();
        }

        private void AppendVariableTreeHtml(StringBuilder html, IEnumerable<SpssTreeNode> nodes)
        {
            foreach (SpssTreeNode node in nodes)
            {
                bool isFocused = _selectedTreeNodes.Contains(node);
                // A node with no check target is rendered as unchecked.
                bool isChecked = GetCheckTarget(node)?.Checked ?? false;
                html.Append("<div class='list-row")
                    .Append(node.IsGroup ? " group" : string.Empty)
                    .Append(isFocused ? " selected" : string.Empty)
                    .Append("'>");

                html.Append("<div class='col-check'>")
                    .Append("<a class='tree-checkbox")
                    .Append(isChecked ? " checked" : string.Empty)
                    .Append("' href='aurora-spss://toggle-check?id=")
                    .Append(Uri.EscapeDataString(node.Id))
                    .Append("' onclick='return auroraTreeNav(event,this.href)'>")
                    .Append(isChecked ? "✓" : string.Empty)
                    .Append("</a></div>");

                // Indents 24 px per level. For example, a node at level 2 is padded by 48 px.
                html.Append("<div class='col-variable'>")
                    .Append("<a class='tree-label variable-cell' title='")
                    .Append(HtmlAttributeEncode(BuildTreeNodeTooltip(node)))
                    .Append("' href='aurora-spss://select?id=")
                    .Append(Uri.EscapeDataString(node.Id))
                    .Append("' onclick='return auroraTreeNav(event,this.href)' style='padding-left:")
                    .Append(node.Level * 24)
                    .Append("px'>");
                if (node.HasChildren)
                {
                    // The expander is a span, not a link, so its URL is kept in data-href and read
                    // from this.dataset.href.
                    html.Append("<span class='tree-expander")
                        .Append(node.Expanded ? " expanded" : string.Empty)
                        .Append("' data-href='aurora-spss://toggle-expand?id=")
                        .Append(Uri.EscapeDataString(node.Id))
                        .Append("' onclick='return auroraTreeNav(event,this.dataset.href)'>")
                        .Append(node.Expanded ? "−" : "+")
                        .Append("</span>");
                }
                else
                {
                    html.Append("<span class='tree-expander spacer'></span>");
                }

                html.Append("<span class='type-icon ").Append(GetTypeIconCssClass(node)).Append("'>")
                    .Append(HtmlEncode(GetTypeIconGlyph(node)))
                    .Append("</span>")
                    .Append("<span class='tree-title'>").Append(HtmlEncode(node.Id)).Append("</span>")
                    .Append("</a></div>");

                html.Append("<div class='col-question'>")
                    .Append("<a class='question-link' title='")
                    .Append(HtmlAttributeEncode(BuildTreeNodeTooltip(node)))
                    .Append("' href='aurora-spss://select?id=")
                    .Append(Uri.EscapeDataString(node.Id))
                    .Append("' onclick='return auroraTreeNav(event,this.href)'>")
                    .Append(HtmlEncode(BuildTreeNodeText(node)))
                    .Append("</a></div>");

                // The cell shows the short summary of labels, and its tooltip holds the full list.
                html.Append("<div class='col-codes' title='")
                    .Append(HtmlAttributeEncode(BuildValueLabelsTooltip(node)))
                    .Append("'>")
                    .Append(HtmlEncode(BuildValueLabelsSummary(node)))
                    .Append("</div>");

                html.Append("<div class='col-format'>").Append(HtmlEncode(node.TypeText)).Append("</div>");

                html.Append("</div>");

                if (node.HasChildren && node.Expanded)
                {
                    AppendVariableTreeHtml(html, node.Children);
                }
            }
        }

        /// <summary>
        /// Each grid-template-columns entry has to match the five cells written for the header and
        /// for every row.
        /// </summary>
        private static string BuildVariableTreeCss()
        {
            return @"
body{margin:0;background:#ffffff;font-family:'Segoe UI',sans-serif;color:#2f2f2f;}
.tree-shell{padding:10px;background:#ffffff;}
.tree-surface{border:1px solid #e3e7ec;border-radius:12px;background:#fff;padding:10px 12px 12px 12px;}
.listview{display:flex;flex-direction:column;}
.list-header,.list-row{display:grid;grid-template-columns:44px minmax(160px, 0.85fr) minmax(300px, 1.55fr) minmax(220px, 1.05fr) minmax(90px, 0.38fr);align-items:center;}
.list-header{padding:0 6px 6px 6px;border-bottom:1px solid #e8edf3;color:#7c8795;font-size:10px;font-weight:700;letter-spacing:.08em;text-transform:uppercase;}
.list-row{padding:1px 6px;border-bottom:1px solid #f1f4f8;min-height:31px;}
.list-row.selected{background:#dcecff;box-shadow:inset 0 0 0 1px #bfd8fb;}
.list-row:hover{background:#eef5ff;}
.list-row.group{background:#fcfcfd;}
.col-check,.col-variable,.col-question,.col-codes,.col-format{min-width:0;}
.col-check{display:flex;justify-content:center;}
.variable-cell,.question-link{display:flex;align-items:center;gap:8px;min-width:0;text-decoration:none;color:#2f2f2f;padding:3px 0;}
.question-link{display:block;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;}
.tree-expander{width:16px;height:16px;display:inline-flex;align-items:center;justify-content:center;border:1px solid #707070;border-radius:3px;color:#3d3d3d;font-size:12px;line-height:1;background:#fff;flex:0 0 auto;}
.tree-expander.spacer{border-color:transparent;color:transparent;}
.tree-checkbox{width:16px;height:16px;display:inline-flex;align-items:center;justify-content:center;text-decoration:none;border:2px solid #6e6e6e;border-radius:3px;color:#4a4a4a;font-size:11px;font-weight:700;background:#fff;flex:0 0 auto;}
.tree-checkbox.checked{background:#ffffff;color:#4a4a4a;}
.tree-title{font-size:13px;line-height:1.2;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;}
.col-question{font-size:12px;line-height:1.2;}
.col-codes{font-size:11px;color:#475569;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;padding-left:8px;}
.col-format{font-size:11px;color:#738091;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;padding-left:8px;}
.type-icon{width:18px;height:18px;border-radius:999px;display:inline-flex;align-items:center;justify-content:center;font-size:9px;font-weight:700;line-height:1;flex:0 0 auto;}
.type-icon.numeric{background:#e8f0ff;color:#2f6fed;}
.type-icon.text{background:#e7f8ef;color:#1d8f5f;}
.type-icon.group-dich,.type-icon.group-seq{background:#fff4e5;color:#b46a13;}
.group .tree-title{font-weight:600;}
.question-link:hover,.variable-cell:hover .tree-title{color:#111;}
";
        }

        /// <summary>
        /// auroraTreeNav copies the link URL, adds ctrl=1 and shift=1 when those keys are held,
        /// adds the current scroll offset, and navigates. It returns false so the browser's default
        /// link action is cancelled. Pressing Space anywhere on the page navigates to
        /// toggle-frequencies instead of scrolling.
        /// </summary>
        private static string BuildVariableTreeScript()
        {
            return @"
function auroraTreeNav(ev, href){
  var url = new URL(href);
  if(ev){
    if(ev.ctrlKey){url.searchParams.set('ctrl','1');}
    if(ev.shiftKey){url.searchParams.set('shift','1');}
  }
  url.searchParams.set('scroll', String(window.scrollY || document.documentElement.scrollTop || document.body.scrollTop || 0));
  window.location.href = url.toString();
  return false;
}
window.addEventListener('load', function(){
  var scrollTop = window.__auroraInitialScrollTop || 0;
  if(scrollTop > 0){
    window.scrollTo(0, scrollTop);
  }
});
document.addEventListener('keydown', function(ev){
  if(ev.code === 'Space' || ev.key === ' '){
    ev.preventDefault();
    window.location.href = 'aurora-spss://toggle-frequencies?scroll=' + encodeURIComponent(String(window.scrollY || document.documentElement.scrollTop || document.body.scrollTop || 0));
  }
});
";
        }

        /// <summary>
        /// A group whose type text is "multi dich", compared without regard to case, is treated as
        /// dichotomous, and every other group as sequential. A non-group node is "text" only when
        /// its variable's type name is "Text".
        /// </summary>
        private static string GetTypeIconCssClass(SpssTreeNode node)
        {
            if (node.IsGroup)
            {
                return string.Equals(node.TypeText, "multi dich", StringComparison.OrdinalIgnoreCase)
                    ? "group-dich"
                    : "group-seq";
            }

            return node.Variable != null && node.Variable.Type.ToString() == "Text" ? "text" : "numeric";
        }

        /// <summary>
        /// Follows the same rules as GetTypeIconCssClass and returns a short glyph for each case.
        /// </summary>
        private static string GetTypeIconGlyph(SpssTreeNode node)
        {
            if (node.IsGroup)
            {
                return string.Equals(node.TypeText, "multi dich", StringComparison.OrdinalIgnoreCase)
                    ? "MD"
                    : "MS";
            }

            return node.Variable != null && node.Variable.Type.ToString() == "Text" ? "A" : "#";
        }

        /// <summary>
        /// A null value is encoded as an empty string.
        /// </summary>
        private static string HtmlEncode(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }

        /// <summary>
        /// Attributes in this markup are single-quoted, so apostrophes are replaced with &amp;#39;
        /// to stop a value from closing its attribute.
        /// </summary>
        private static string HtmlAttributeEncode(string value)
        {
            return HtmlEncode(value).Replace("'", "&#39;");
        }

    }
}
