using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SPSSConnector
{
    public sealed partial class Form1 : Form
    {
        private sealed partial class FrequencyAccumulator
        {
            /// <summary>
            /// Rows are sorted by text key in current-culture case-insensitive order, and each
            /// percent is taken against _totalCount.
            /// </summary>
            private List<ValueGridRow> BuildTextRows()
            {
                var rows = _textCounts
                    .OrderBy(item => item.Key, StringComparer.CurrentCultureIgnoreCase)
                    .Select(item => new ValueGridRow
                    {
                        ValueText = item.Key,
                        LabelText = item.Key == T("status.blank", "(blank)") ? T("status.blank", "(blank)") : T("status.textValue", "(text value)"),
                        Count = item.Value,
                        PercentText = FormatPercent(item.Value, _totalCount)
                    })
                    .ToList();
                // Appended after sorting, so the missing row always stays last.
                AppendSystemMissingRow(rows);
                return rows;
            }

            /// <summary>
            /// Adds a single trailing row for system or user missing values, and nothing when the
            /// count is zero or below; its percent is left empty, so only the count is shown.
            /// </summary>
            private void AppendSystemMissingRow(List<ValueGridRow> rows)
            {
                if (_systemMissingCount <= 0)
                {
                    return;
                }
                rows.Add(new ValueGridRow
                {
                    ValueText = T("status.systemMissingValue", "System or User missing value"),
                    LabelText = T("status.systemMissing", "(system missing)"),
                    Count = _systemMissingCount,
                    PercentText = string.Empty
                });
            }
        }

        private enum AutoTuneScaleKind
        {
            None,
            Scale4,
            Scale5,
            Scale7,
            Scale10,
            Nps
        }

        /// <summary>
        /// Per-variable result: the chosen scale kind plus the answer codes to leave out, which
        /// starts as an empty list rather than null.
        /// </summary>
        private sealed class AutoTuneVarDecision
        {
            public AutoTuneScaleKind Kind { get; set; }
            public List<int> ExcludeCodes { get; set; } = new List<int>();
        }

        private sealed class AutoTuneVarBlock
        {
            public string Name { get; set; }
            public string SpssName { get; set; }
            public string QuestionText { get; set; }
            public List<string> Lines { get; set; } = new List<string>();
            /// <summary>
            /// Unlike Lines and Answers, this list has no initializer and stays null until
            /// assigned.
            /// </summary>
            public List<string> ClassifierLines { get; set; }
            public List<AutoTuneVarAnswer> Answers { get; set; } = new List<AutoTuneVarAnswer>();
            public bool HasSg { get; set; }
            public bool HasCafeteriaAlias { get; set; }
            public AutoTuneScaleKind CandidateKind { get; set; }
            public int ScaleStart { get; set; }
            public int ScaleEnd { get; set; }
        }

        private sealed class AutoTuneAggregateCandidate
        {
            public int BlockIndex { get; set; }
            public string VarName { get; set; }
            public string Label { get; set; }
            public string GroupPrefix { get; set; }
            public int SuffixNumber { get; set; }
            public int BaseCount { get; set; }
            public string TopRange { get; set; }
            public string BottomRange { get; set; }
            public string Top3Range { get; set; }
            public string Bottom3Range { get; set; }
        }

        private sealed class AutoTuneVarAnswer
        {
            public int Code { get; set; }
            public string Text { get; set; }
        }

        private sealed class SpssTreeCommandEventArgs : EventArgs
        {
            public string Command { get; set; }
            public string NodeId { get; set; }
            public bool CtrlPressed { get; set; }
            public bool ShiftPressed { get; set; }
            public int ScrollTop { get; set; }
        }

        private sealed class SpssLoadProgress
        {
            public int Percent { get; set; }
            public string Step { get; set; }
            public bool Marquee { get; set; }
        }

        private sealed class SpssLoadResult
        {
            public FileStream DataStream { get; set; }
            public SpssLib.DataReader.SpssReader Dataset { get; set; }
            public string SavName { get; set; }
            public string SavDate { get; set; }
            public int VariableCount { get; set; }
            public int RecordCount { get; set; }
            public List<SpssTreeNode> RootNodes { get; set; } = new List<SpssTreeNode>();
            /// <summary>
            /// Column lookups ignore case, so names differing only in case share one entry.
            /// </summary>
            public Dictionary<string, int[]> SpssColumns { get; set; } = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class SpssOptionTreeView : UserControl
        {
            private readonly Microsoft.Web.WebView2.WinForms.WebView2 _webView;
            private readonly TextBox _fallbackTextBox;
            private bool _isReady;
            /// <summary>
            /// Latest HTML handed in; null until the first SetHtmlContent, which makes
            /// NavigatePendingIfReady skip navigation.
            /// </summary>
            private string _pendingHtml;
            /// <summary>
            /// One temp file path per control, created on first need, overwritten on later large
            /// pages and deleted on dispose.
            /// </summary>
            private string _tempHtmlPath;

            public event EventHandler<SpssTreeCommandEventArgs> CommandReceived;

            public SpssOptionTreeView()
            {
                BackColor = Color.White;
                TabStop = true;

                // Hidden until browser initialization succeeds.
                _webView = new Microsoft.Web.WebView2.WinForms.WebView2
                {
                    Dock = DockStyle.Fill,
                    Visible = false,
                    DefaultBackgroundColor = Color.White
                };
                // Subscribed before any page loads, so custom-scheme clicks are intercepted from
                // the first render.
                _webView.NavigationStarting += WebView_NavigationStarting;

                _fallbackTextBox = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.None,
                    BackColor = Color.White,
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                    Visible = false
                };

                Controls.Add(_webView);
                Controls.Add(_fallbackTextBox);
                // Runs without being awaited: the constructor returns before the browser is ready,
                // and HTML set in the meantime waits in _pendingHtml.
                InitializeBrowserAsync();
            }

            /// <summary>
            /// Null becomes an empty page rather than being ignored. Each call replaces the pending
            /// HTML, so before the browser is ready only the last call's content is shown.
            /// </summary>
            public void SetHtmlContent(string html)
            {
                _pendingHtml = html ?? string.Empty;
                NavigatePendingIfReady();
            }

            /// <summary>
            /// Unhooks the navigation handler before disposing the browser, then removes the temp
            /// HTML file; both happen only for an explicit dispose.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    if (_webView != null)
                    {
                        _webView.NavigationStarting -= WebView_NavigationStarting;
                        _webView.Dispose();
                    }
                    TryDeleteTempHtml();
                }
                base.Dispose(disposing);
            }

            /// <summary>
            /// Exceptions are caught here because an async void method gives the caller no task to
            /// observe them on; on failure the text box shows the message instead.
            /// </summary>
            private async void InitializeBrowserAsync()
            {
                try
                {
                    var environment = await WebView2EnvironmentProvider.GetEnvironmentAsync();
                    await _webView.EnsureCoreWebView2Async(environment);
                    if (_webView.CoreWebView2 != null)
                    {
                        _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                        _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                        _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                        _webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
                    }
                    // Marked ready only after initialization; if CoreWebView2 is still null, the
                    // guard in NavigatePendingIfReady keeps navigation from running.
                    _isReady = true;
                    _webView.Visible = true;
                    _fallbackTextBox.Visible = false;
                    NavigatePendingIfReady();
                }
                catch (Exception ex)
                {
                    _fallbackTextBox.Text = "WebView2 option tree could not be initialized." + Environment.NewLine + Environment.NewLine + ex.Message;
                    _fallbackTextBox.Visible = true;
                    _webView.Visible = false;
                }
            }

            private void NavigatePendingIfReady()
            {
                // All three must hold: initialization finished, a live core browser, and some HTML
                // to show.
                if (!_isReady || _webView.CoreWebView2 == null || _pendingHtml == null)
                {
                    return;
                }

                try
                {
                    NavigateHtml(_pendingHtml);
                }
                catch (Exception ex)
                {
                    _fallbackTextBox.Text = "WebView2 option tree could not render the variable list." + Environment.NewLine + Environment.NewLine + ex.Message;
                    _fallbackTextBox.Visible = true;
                    _webView.Visible = false;
                }
            }

            private void NavigateHtml(string html)
            {
                // The limit is measured in string characters, not bytes. Example: a
                // 1,500,000-character page skips NavigateToString and loads from a file URI.
                if ((html ?? string.Empty).Length > 1000000)
                {
                    string path = EnsureTempHtmlFile(html);
                    _webView.CoreWebView2.Navigate(new Uri(path).AbsoluteUri);
                    return;
                }

                try
                {
                    _webView.CoreWebView2.NavigateToString(html ?? string.Empty);
                }
                catch
                {
                    string path = EnsureTempHtmlFile(html);
                    _webView.CoreWebView2.Navigate(new Uri(path).AbsoluteUri);
                }
            }

            private string EnsureTempHtmlFile(string html)
            {
                // Files go in a fixed subfolder of the system temp directory; CreateDirectory does
                // nothing if it already exists.
                string directory = Path.Combine(Path.GetTempPath(), "AuroraSpssTreePreview");
                Directory.CreateDirectory(directory);
                if (string.IsNullOrEmpty(_tempHtmlPath))
                {
                    // GUID format "N" gives 32 hex digits without hyphens, so each control gets
                    // its own file name.
                    _tempHtmlPath = Path.Combine(directory, "preview_" + Guid.NewGuid().ToString("N") + ".html");
                }
                // Written as UTF-8 with a byte-order mark, replacing any earlier content at the
                // same path.
                File.WriteAllText(_tempHtmlPath, html ?? string.Empty, new UTF8Encoding(true));
                return _tempHtmlPath;
            }

            private void TryDeleteTempHtml()
            {
                try
                {
                    // Any failure is swallowed so disposal continues even if the file is locked or
                    // already gone.
                    if (!string.IsNullOrEmpty(_tempHtmlPath) && File.Exists(_tempHtmlPath))
                    {
                        File.Delete(_tempHtmlPath);
                    }
                }
                catch
                {
                }
            }

            private void WebView_NavigationStarting(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
            {
                if (string.IsNullOrEmpty(e.Uri) || !e.Uri.StartsWith("aurora-spss://", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Cancelling keeps the current page in place, so the link acts as a command
                // instead of loading a new page.
                e.Cancel = true;
                Uri uri = new Uri(e.Uri);
                Dictionary<string, string> query = ParseQuery(uri.Query);
                var args = new SpssTreeCommandEventArgs
                {
                    Command = uri.Host,
                    NodeId = query.ContainsKey("id") ? Uri.UnescapeDataString(query["id"]) : string.Empty,
                    CtrlPressed = query.ContainsKey("ctrl") && query["ctrl"] == "1",
                    ShiftPressed = query.ContainsKey("shift") && query["shift"] == "1",
                    ScrollTop = query.ContainsKey("scroll") && int.TryParse(query["scroll"], out int scroll) ? Math.Max(scroll, 0) : 0
                };
                // Copied to a local first so an unsubscribe between the null check and the call
                // cannot leave a null delegate.
                var handler = CommandReceived;
                if (handler != null)
                {
                    handler(this, args);
                }
            }

            /// <summary>
            /// Splits a query string into a case-insensitive map without unescaping values.
            /// Example: "?id=x&amp;ctrl=1&amp;ctrl=0&amp;flag" gives id "x", ctrl "0" (later
            /// duplicates win) and flag "" (a key without '=').
            /// </summary>
            private static Dictionary<string, string> ParseQuery(string query)
            {
                var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (string.IsNullOrEmpty(query))
                {
                    return result;
                }
                string[] pairs = query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string pair in pairs)
                {
                    // Splitting at most once keeps any further '=' characters inside the value.
                    string[] parts = pair.Split(new[] { '=' }, 2);
                    string key = parts[0];
                    string value = parts.Length > 1 ? parts[1] : string.Empty;
                    result[key] = value;
                }
                return result;
            }
        }

        private sealed class AutoGroupCandidate
        {
            public int StartIndex { get; set; }
            public int Count { get; set; }
            public string GroupType { get; set; }
            /// <summary>
            /// Has no initializer, so it is null until assigned.
            /// </summary>
            public List<SpssTreeNode> Nodes { get; set; }
        }

        private sealed class VariablePatternInfo
        {
            public string Prefix { get; set; }
            public int SuffixNumber { get; set; }
        }

        /// <summary>
        /// Pairs a tree node with an index and its parsed prefix and numeric suffix.
        /// </summary>
        private sealed class PatternNodeEntry
        {
            public SpssTreeNode Node { get; set; }
            public int Index { get; set; }
            public VariablePatternInfo Pattern { get; set; }
        }
    }
}
