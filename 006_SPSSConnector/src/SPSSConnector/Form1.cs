/*
 * Builds a WinForms dialog that either loads an SPSS .sav file for variable grouping or re-parses
 * a VAR file, chosen by the mode string given to the constructor. The constructor stores the file
 * names and builds the layout: a sidebar of action buttons, a status panel, a variable tree and a
 * read-only code grid. On Load the form reads two boolean settings, sets up the auto-tune option,
 * then takes the SPSS or VAR path depending on which file name was filled. Output lines accumulate
 * in _result, which the caller fetches through getResults once the form has closed. Plugin
 * settings come from JSON files under the user's application data folder and are picked out with
 * regular expressions rather than a JSON parser.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
using Aurora.Runtime;
using Aurora.Runtime.PluginManager;
using SpssLib.DataReader;

namespace SPSSConnector
{
	public sealed partial class Form1 : Form
	{
		private const string HeadlessAutoTuneCacheVersion = "2026-04-28.2-scale4";

		/// <summary>
		/// Set only by the constructor; an empty value means the matching mode was not requested,
		/// which is what Form1_Load tests.
		/// </summary>
		private readonly string _savFileName = string.Empty;

		private readonly string _varFileName = string.Empty;

		private readonly string _varContents = string.Empty;

		/// <summary>
		/// getResults hands out this same instance, so entries added after that call are still
		/// visible to the caller.
		/// </summary>
		private readonly List<string> _result = new List<string>();

		private readonly SPSSConnectorClass _spssConnector = new SPSSConnectorClass();

		private readonly List<SpssTreeNode> _rootNodes = new List<SpssTreeNode>();

		/// <summary>
		/// Keys compare ordinally ignoring case, so variable names differing only in letter case
		/// share one entry.
		/// </summary>
		private readonly Dictionary<string, List<ValueGridRow>> _valueFrequencyCache = new Dictionary<string, List<ValueGridRow>>(StringComparer.OrdinalIgnoreCase);

		private readonly object _valueFrequencyCacheLock = new object();

		private readonly HashSet<SpssTreeNode> _selectedTreeNodes = new HashSet<SpssTreeNode>();

		private FileStream _spssDataStream;

		private SpssReader _spssDataset;

		private int _recordCount;

		private int _valueFrequencyRequestId;

		private bool _allFrequenciesCached;

		private SpssTreeNode _selectionAnchor;

		private SpssTreeNode _currentNode;

		private int _treeScrollTop;

		private bool _showValueFrequencies = true;

		private TimeSpan _lastFrequencyCacheElapsed = TimeSpan.Zero;

		private DateTime _lastSpssProgressUiUpdate = DateTime.MinValue;

		private int _lastSpssProgressPercent = -1;

		private string _lastSpssProgressStep = string.Empty;

		private Button _addMultiDichButton;

		private Button _addMultiSeqButton;

		private Button _removeMultiButton;

		private Button _treeCheckSelectedButton;

		private Button _treeUncheckSelectedButton;

		private Button _treeCollapseAllButton;

		private Button _treeExpandAllButton;
		private Button _autoGroupMultiButton;
		private Button _applySpsLabelsButton;
		private CheckBox _autoTuneVarCheckBox;

		private Button _acceptButton;

		private Button _quitButton;

		private Button _helpButton;

		private SplitContainer _splitContainer;

		private SpssOptionTreeView _variableTreeView;
		private DataGridView _valueGrid;
		private ProgressBar _progressBar;

		private Label _savLabel;

		private Label _footerLabel;

		private Label _optionsLabel;

		private Label _titleLabel;

		private ToolTip _toolTip;
		
		/// <summary>
		/// Ticks every 220 ms once started; the interval and handler are wired in
		/// InitializeComponent.
		/// </summary>
		private Timer _autoGroupProgressTimer;

		private bool _isAutoGrouping;

		private bool _isLoadingSpss;

		private int _autoGroupProgressPhase;

		private string _autoTuneVarAdviceProvider;
		private bool _addVariableIdToQuestionsWithoutId;

		private bool _addGroupTableForBlockQuestionsToJob;

		/// <summary>
		/// Uses the key itself as the fallback text when no translation exists.
		/// </summary>
		private static string T(string key)
		{
			return PluginLocalizationService.T(typeof(Form1).Assembly, key, key);
		}

		private static string T(string key, string fallback)
		{
			return PluginLocalizationService.T(typeof(Form1).Assembly, key, fallback);
		}

		private static string F(string key, params object[] args)
		{
			return PluginLocalizationService.Format(typeof(Form1).Assembly, key, args);
		}

		/// <summary>
		/// "readSPSS" expects the .sav path in pars[0]; "processVAR" expects the VAR path in
		/// pars[0] and its contents in pars[1]. Any other mode leaves both names empty, so Load
		/// only reads settings. A shorter pars array throws IndexOutOfRangeException here.
		/// </summary>
		public Form1(string mode, string[] pars)
		{
			switch (mode)
			{
			case "readSPSS":
				_savFileName = pars[0];
				break;
			case "processVAR":
				_varFileName = pars[0];
				_varContents = pars[1];
				break;
			}
			InitializeComponent();
		}

		/// <summary>
		/// Returns the live list rather than a copy.
		/// </summary>
		public List<string> getResults()
		{
			return _result;
		}

		/// <summary>
		/// Layout is wrapped in SuspendLayout/ResumeLayout so docking is computed once. WinForms
		/// docks the most recently added control first, which is why the sidebar is added after
		/// content and statusPanel after the split container: each edge panel claims its strip
		/// before the Fill control takes the rest. Quit carries DialogResult.Cancel and no click
		/// handler, so it closes the form on its own. READY uses DialogResult.None, so only its
		/// handler decides whether to close. Collapse/expand, SPS labels and auto-group buttons
		/// start disabled.
		/// </summary>
		private void InitializeComponent()
		{
			SuspendLayout();

			_toolTip = new ToolTip();
			_autoGroupProgressTimer = new Timer();
			_autoGroupProgressTimer.Interval = 220;
			_autoGroupProgressTimer.Tick += autoGroupProgressTimer_Tick;

			BackColor = MetroBackgroundColor;
			Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point, 238);
			ForeColor = MetroTextColor;
			Padding = Padding.Empty;
			StartPosition = FormStartPosition.CenterParent;
			Text = T("form.title", "SPSS Connector");
			ClientSize = new Size(1480, 760);
			MinimizeBox = false;
			MinimumSize = new Size(1240, 720);

			Panel sidebar = new Panel
			{
				Dock = DockStyle.Left,
				Width = 156,
				BackColor = MetroSidebarColor,
				Padding = new Padding(14, 18, 14, 14),
				BorderStyle = BorderStyle.FixedSingle
			};
			Panel sidebarAccent = new Panel
			{
				Dock = DockStyle.Top,
				Height = 4,
				BackColor = MetroSidebarAccentColor
			};
			sidebar.Controls.Add(sidebarAccent);
			Panel sidebarButtons = new Panel
			{
				Dock = DockStyle.Bottom,
				Height = 96,
				BackColor = Color.Transparent
			};
			_titleLabel = new Label
			{
				Location = new Point(14, 30),
				Size = new Size(128, 48),
				Text = "SPSS",
				ForeColor = MetroTextColor,
				Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold, GraphicsUnit.Point, 238)
			};
			sidebar.Controls.Add(_titleLabel);
			_optionsLabel = new Label
			{
				Location = new Point(14, 92),
				Size = new Size(128, 18),
				Text = T("form.options", "Options:"),
				TextAlign = ContentAlignment.MiddleLeft,
				ForeColor = MetroMutedColor,
				Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point, 238)
			};
			sidebar.Controls.Add(_optionsLabel);
			Button helpButton = CreateSideButton(T("form.howTo", "How to..."), new Point(14, 124), new Size(128, 42), simpleButton1_Click);
			Button applySpsLabelsButton = CreateSideButton(T("form.loadSpsLabels", "Load SPS labels"), new Point(14, 176), new Size(128, 36), applySpsLabelsButton_Click);
			applySpsLabelsButton.Enabled = false;
			Button addDichotomicMultiButton = CreateSideButton(T("form.multiDich", "Multi Dich"), new Point(14, 220), new Size(128, 36), addMultiDichButton_Click);
			Button addSequentialMultiButton = CreateSideButton(T("form.multiSeq", "Multi Seq"), new Point(14, 264), new Size(128, 36), addMultiSeqButton_Click);
			Button removeMultiButton = CreateSideButton(T("form.ungroupMulti", "Ungroup multi"), new Point(14, 308), new Size(128, 36), remMultiButton_Click);
			Button treeCheckSelectedButton = CreateSideButton(T("form.checkSelected", "Check selected"), new Point(14, 368), new Size(128, 36), treeCheckAllButton_Click);
			Button treeUncheckSelectedButton = CreateSideButton(T("form.uncheckSelected", "Uncheck selected"), new Point(14, 412), new Size(128, 36), treeUncheckAllButton_Click);
			Button treeCollapseAllButton = CreateSideButton(T("form.collapseAll", "Collapse all"), new Point(14, 472), new Size(128, 36), treeCollapseAllButton_Click);
			Button treeExpandAllButton = CreateSideButton(T("form.expandAll", "Expand all"), new Point(14, 516), new Size(128, 36), treeExpandAllButton_Click);
			treeCollapseAllButton.Enabled = false;
			treeExpandAllButton.Enabled = false;
			Button quitButton = CreateSideButton(T("form.quit", "Quit"), new Point(0, 0), new Size(128, 40), null);
			quitButton.DialogResult = DialogResult.Cancel;
			quitButton.BackColor = Color.FromArgb(254, 242, 242);
			quitButton.ForeColor = Color.FromArgb(185, 28, 28);
			quitButton.FlatAppearance.BorderColor = Color.FromArgb(254, 202, 202);
			Button okButton = CreateSideButton(T("form.ready", "READY"), new Point(0, 48), new Size(128, 40), acceptButton_Click);
			okButton.DialogResult = DialogResult.None;
			okButton.BackColor = MetroPrimaryColor;
			okButton.FlatAppearance.BorderColor = MetroPrimaryColor;
			okButton.ForeColor = Color.White;
			_helpButton = helpButton;
			_applySpsLabelsButton = applySpsLabelsButton;
			_addMultiDichButton = addDichotomicMultiButton;
			_addMultiSeqButton = addSequentialMultiButton;
			_removeMultiButton = removeMultiButton;
			_treeCheckSelectedButton = treeCheckSelectedButton;
			_treeUncheckSelectedButton = treeUncheckSelectedButton;
			_treeCollapseAllButton = treeCollapseAllButton;
			_treeExpandAllButton = treeExpandAllButton;
			_quitButton = quitButton;
			_acceptButton = okButton;

			_savLabel = new Label
			{
				Dock = DockStyle.Fill,
				AutoSize = false,
				Font = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point, 238),
				ForeColor = MetroMutedColor,
				TextAlign = ContentAlignment.MiddleLeft,
				Padding = new Padding(16, 10, 16, 10)
			};

			_autoGroupMultiButton =
				CreateSideButton(
					T("form.autoGroupMulti", "Auto-group multi questions"),
					new Point(0, 0),
					new Size(230, 38),
					autoGroupMultiButton_Click);
			_autoGroupMultiButton.Dock = DockStyle.Right;
			_autoGroupMultiButton.Margin = Padding.Empty;
			_autoGroupMultiButton.Enabled = false;

			_autoTuneVarCheckBox = new CheckBox
			{
				Dock = DockStyle.Right,
				Width = 220,
				Text = T("form.autoTuneVar", "Auto tune VAR"),
				TextAlign = ContentAlignment.MiddleLeft,
				Padding = new Padding(10, 0, 10, 0),
				ForeColor = MetroTextColor,
				BackColor = MetroSurfaceColor,
				Visible = false,
				Enabled = false
			};

			Panel statusPanel = new Panel
			{
				Dock = DockStyle.Top,
				Height = 78,
				BackColor = MetroSurfaceColor,
				Padding = new Padding(0),
				BorderStyle = BorderStyle.FixedSingle
			};
			statusPanel.Controls.Add(_autoGroupMultiButton);
			statusPanel.Controls.Add(_autoTuneVarCheckBox);
			statusPanel.Controls.Add(_savLabel);

			_splitContainer = new SplitContainer
			{
				Dock = DockStyle.Fill,
				FixedPanel = FixedPanel.None,
				SplitterDistance = 1060,
				BackColor = MetroBackgroundColor
			};
			_splitContainer.Panel1.Padding = new Padding(0, 12, 6, 0);
			_splitContainer.Panel2.Padding = new Padding(6, 12, 0, 0);
			_splitContainer.SplitterWidth = 8;

			_variableTreeView = CreateVariableTreeView();
			_valueGrid = CreateValueGrid();
			_splitContainer.Panel1.Controls.Add(CreateGridHost(T("form.variablesTitle", "Variables"), T("form.variablesDescription", "Choose, group and prepare variables for AuroraTabs."), _variableTreeView));
			_splitContainer.Panel2.Controls.Add(CreateGridHost(T("form.codesTitle", "Codes"), T("form.codesDescription", "Inspect code labels, counts and percentages for the current variable."), _valueGrid));
			_progressBar = new ProgressBar
			{
				Dock = DockStyle.Bottom,
				Height = 6,
				Style = ProgressBarStyle.Continuous,
				Visible = false
			};
			_footerLabel = new Label
			{
				Dock = DockStyle.Bottom,
				Height = 28,
				Padding = new Padding(12, 4, 12, 6),
				Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point, 238),
				ForeColor = MetroMutedColor,
				Text = T("form.footerReady", "READY prepares AuroraTabs files. Quit closes the connector without writing changes."),
				TextAlign = ContentAlignment.MiddleLeft,
				BackColor = MetroSurfaceColor,
				BorderStyle = BorderStyle.FixedSingle
			};
			Panel content = new Panel
			{
				Dock = DockStyle.Fill,
				BackColor = MetroBackgroundColor,
				Padding = new Padding(16)
			};

			sidebar.Controls.Add(helpButton);
			sidebar.Controls.Add(applySpsLabelsButton);
			sidebar.Controls.Add(addDichotomicMultiButton);
			sidebar.Controls.Add(addSequentialMultiButton);
			sidebar.Controls.Add(removeMultiButton);
			sidebar.Controls.Add(treeCheckSelectedButton);
			sidebar.Controls.Add(treeUncheckSelectedButton);
			sidebar.Controls.Add(treeCollapseAllButton);
			sidebar.Controls.Add(treeExpandAllButton);
			sidebarButtons.Controls.Add(quitButton);
			sidebarButtons.Controls.Add(okButton);
			sidebar.Controls.Add(sidebarButtons);
			content.Controls.Add(_splitContainer);
			content.Controls.Add(_footerLabel);
			content.Controls.Add(_progressBar);
			content.Controls.Add(statusPanel);
			Controls.Add(content);
			Controls.Add(sidebar);
			Load += Form1_Load;
			_toolTip.SetToolTip(addDichotomicMultiButton, T("tooltip.multiDich", "Group as multiple dichotomic question"));
			_toolTip.SetToolTip(addSequentialMultiButton, T("tooltip.multiSeq", "Group as multiple sequential question"));
			_toolTip.SetToolTip(removeMultiButton, T("tooltip.ungroupMulti", "Ungroup selected multi question"));
			_toolTip.SetToolTip(applySpsLabelsButton, T("tooltip.loadSpsLabels", "Load VARIABLE LABELS and VALUE LABELS from an SPSS syntax (.sps) file before auto-grouping"));
			_toolTip.SetToolTip(treeCheckSelectedButton, T("tooltip.checkSelected", "Check selected rows"));
			_toolTip.SetToolTip(treeUncheckSelectedButton, T("tooltip.uncheckSelected", "Uncheck selected rows"));
			_toolTip.SetToolTip(treeCollapseAllButton, T("tooltip.collapseAll", "Collapse all grouped rows"));
			_toolTip.SetToolTip(treeExpandAllButton, T("tooltip.expandAll", "Expand all grouped rows"));
			_toolTip.SetToolTip(_autoGroupMultiButton, T("tooltip.autoGroupMulti", "Automatically detect and group multi dich / multi seq questions"));
			_toolTip.SetToolTip(_autoTuneVarCheckBox, T("tooltip.autoTuneVar", "If enabled, generated VAR is tuned in the background with the configured Auto Tune VAR advice provider."));
			_toolTip.SetToolTip(okButton, T("tooltip.accept", "Generate AuroraTabs files (.var, .xml, .job, .dat)"));
			_toolTip.SetToolTip(quitButton, T("tooltip.quit", "Cancel definitions and close"));
			_toolTip.SetToolTip(helpButton, T("tooltip.help", "Open SPSS Connector guide"));
			_toolTip.SetToolTip(_variableTreeView, T("tooltip.variableTree", "Use Ctrl/Shift to select multiple variables. Press Space to toggle frequencies for the current variable."));
			FormClosed += Form1_FormClosed;

			ResumeLayout(false);
		}

		/// <summary>
		/// Passing a null handler leaves the button with no Click subscription, as used for Quit,
		/// which relies on its DialogResult instead.
		/// </summary>
		private static Button CreateSideButton(string text, Point location, Size size, EventHandler onClick)
		{
			Button button = new Button
			{
				Location = location,
				Size = size,
				Text = text,
				Cursor = Cursors.Hand,
				UseVisualStyleBackColor = false,
				FlatStyle = FlatStyle.Flat,
				BackColor = MetroSecondaryButtonColor,
				ForeColor = MetroTextColor,
				Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold, GraphicsUnit.Point, 238),
				TextAlign = ContentAlignment.MiddleCenter
			};
			button.FlatAppearance.BorderSize = 1;
			button.FlatAppearance.BorderColor = MetroSidebarBorderColor;
			button.FlatAppearance.MouseDownBackColor = MetroSecondaryHoverColor;
			button.FlatAppearance.MouseOverBackColor = MetroSecondaryHoverColor;

			if (onClick != null)
			{
				button.Click += onClick;
			}

			return button;
		}

		private SpssOptionTreeView CreateVariableTreeView()
		{
			SpssOptionTreeView treeView = new SpssOptionTreeView
			{
				Dock = DockStyle.Fill
			};
			// All keyboard and mouse commands from the tree reach the form through this single
			// event.
			treeView.CommandReceived += VariableTreeView_CommandReceived;
			return treeView;
		}

		/// <summary>
		/// AutoGenerateColumns is off, so only the four named columns (Value, Label, Count,
		/// Percent) ever appear; their Name values are the keys used to address cells.
		/// </summary>
		private static DataGridView CreateValueGrid()
		{
			DataGridView grid = new DataGridView
			{
				Dock = DockStyle.Fill,
				AllowUserToAddRows = false,
				AllowUserToDeleteRows = false,
				AllowUserToResizeRows = false,
				ReadOnly = true,
				RowHeadersVisible = false,
				SelectionMode = DataGridViewSelectionMode.FullRowSelect,
				MultiSelect = false,
				AutoGenerateColumns = false,
				BackgroundColor = MetroSurfaceColor,
				BorderStyle = BorderStyle.None,
				EnableHeadersVisualStyles = false,
				GridColor = MetroGridLineColor,
				CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
				ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
				RowTemplate = { Height = 30 }
			};
			ApplyGridTheme(grid);
			grid.Columns.Add(new DataGridViewTextBoxColumn
			{
				Name = "Value",
				HeaderText = T("form.valueColumn.code", "Code"),
				Width = 54,
				MinimumWidth = 44,
				ReadOnly = true
			});
			grid.Columns.Add(new DataGridViewTextBoxColumn
			{
				Name = "Label",
				HeaderText = T("form.valueColumn.label", "Lab"),
				MinimumWidth = 82,
				AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
				ReadOnly = true
			});
			grid.Columns.Add(new DataGridViewTextBoxColumn
			{
				Name = "Count",
				HeaderText = T("form.valueColumn.count", "Count"),
				Width = 54,
				MinimumWidth = 48,
				ReadOnly = true
			});
			grid.Columns.Add(new DataGridViewTextBoxColumn
			{
				Name = "Percent",
				HeaderText = "%",
				Width = 54,
				MinimumWidth = 46,
				ReadOnly = true
			});
			return grid;
		}

		private static void ApplyGridTheme(DataGridView grid)
		{
			grid.ColumnHeadersDefaultCellStyle.BackColor = MetroHeaderColor;
			grid.ColumnHeadersDefaultCellStyle.ForeColor = MetroTextColor;
			grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold, GraphicsUnit.Point, 238);
			grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = MetroHeaderColor;
			grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = MetroTextColor;
			grid.ColumnHeadersHeight = 38;
			grid.DefaultCellStyle.BackColor = MetroSurfaceColor;
			grid.DefaultCellStyle.ForeColor = Color.FromArgb(30, 41, 59);
			grid.DefaultCellStyle.SelectionBackColor = MetroSelectionColor;
			grid.DefaultCellStyle.SelectionForeColor = MetroTextColor;
			grid.DefaultCellStyle.Padding = new Padding(4, 3, 4, 3);
			grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(249, 250, 251);
			grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = MetroSelectionColor;
			grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = MetroTextColor;
		}

		/// <summary>
		/// The grid is added before titleBlock so the Top-docked title block is laid out first and
		/// the grid fills the remaining space; the description and title labels inside follow the
		/// same ordering rule.
		/// </summary>
		private static Control CreateGridHost(string title, string description, Control grid)
		{
			Panel host = new Panel
			{
				Dock = DockStyle.Fill,
				BackColor = MetroSurfaceColor,
				Padding = new Padding(1),
				BorderStyle = BorderStyle.FixedSingle
			};
			Panel titleBlock = new Panel
			{
				Dock = DockStyle.Top,
				Height = 58,
				BackColor = MetroSurfaceColor,
				Padding = new Padding(16, 10, 16, 10)
			};
			Label titleLabel = new Label
			{
				Dock = DockStyle.Top,
				Height = 22,
				Text = title,
				ForeColor = MetroTextColor,
				Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold, GraphicsUnit.Point, 238)
			};
			Label descriptionLabel = new Label
			{
				Dock = DockStyle.Fill,
				Text = description,
				ForeColor = MetroMutedColor,
				Font = new Font("Segoe UI", 8.5f, FontStyle.Regular, GraphicsUnit.Point, 238)
			};
			titleBlock.Controls.Add(descriptionLabel);
			titleBlock.Controls.Add(titleLabel);
			host.Controls.Add(grid);
			host.Controls.Add(titleBlock);
			return host;
		}

		private void Form1_Load(object sender, EventArgs e)
		{
			// Both settings are read before any data is loaded so they are in place when the SPSS
			// or VAR path runs.
			_addVariableIdToQuestionsWithoutId = ReadSpssConnectorBooleanSetting("addVariableIdToQuestionsWithoutId", false);
			_addGroupTableForBlockQuestionsToJob = ReadSpssConnectorBooleanSetting("addGroupTableForBlockQuestionsToJob", false);
			InitializeAutoTuneVarOption();
			// The SPSS path wins if both names were set, though the constructor fills only one of
			// them.
			if (_savFileName != string.Empty)
			{
				doReadSPSS();
			}
			else if (_varFileName != string.Empty)
			{
				doTestVAR();
			}
		}

		private void InitializeAutoTuneVarOption()
		{
			if (_autoTuneVarCheckBox == null)
			{
				return;
			}

			// The checkbox is shown, enabled and pre-checked only when the provider passes the
			// availability check; otherwise it stays hidden and disabled.
			_autoTuneVarAdviceProvider = ResolveConfiguredAutoTuneVarAdviceProvider();
			bool available = IsAutoTuneVarAdviceProviderAvailable(_autoTuneVarAdviceProvider);
			_autoTuneVarCheckBox.Visible = available;
			_autoTuneVarCheckBox.Enabled = available;
			_autoTuneVarCheckBox.Checked = available;

			if (available)
			{
				_toolTip.SetToolTip(_autoTuneVarCheckBox, F("tooltip.autoTuneVarProvider", _autoTuneVarAdviceProvider));
			}
		}

		/// <summary>
		/// Returns "LLMInference" when the settings file is missing, unreadable, or lacks a
		/// non-blank adviceProvider. The pattern takes the first "adviceProvider" string value
		/// anywhere in the text, key matched case-insensitively, and stops at the first double
		/// quote, so escaped quotes inside the value cut it short.
		/// </summary>
		private static string ResolveConfiguredAutoTuneVarAdviceProvider()
		{
			string settingsPath = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"Aurora",
				"Plugins",
				"AutoTuneVAR",
				"settings.json");

			if (!File.Exists(settingsPath))
			{
				return "LLMInference";
			}

			try
			{
				string json = File.ReadAllText(settingsPath, Encoding.UTF8) ?? string.Empty;
				Match match = Regex.Match(json, "\"adviceProvider\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
				return match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value)
					? match.Groups[1].Value
					: "LLMInference";
			}
			catch
			{
				return "LLMInference";
			}
		}

		private static bool IsAutoTuneVarAdviceProviderAvailable(string adviceProvider)
		{
			if (string.IsNullOrWhiteSpace(adviceProvider))
			{
				return false;
			}

			try
			{
				// A provider counts as available only if the plugin manager lists it and its
				// getSettings action answers with at least two entries, the first being "OK" in
				// any case. Any exception is treated as unavailable.
				if (!PluginManager.Instance.getPluginList().Contains(adviceProvider))
				{
					return false;
				}

				List<string> response = PluginManager.Instance.PerformPluginAction(adviceProvider, "getSettings", new string[0]);
				return response != null &&
					response.Count > 1 &&
					string.Equals(response[0], "OK", StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Finds the first occurrence of the quoted name followed by true or false, ignoring case:
		/// "addVariableIdToQuestionsWithoutId": TRUE yields true. The name is escaped so regex
		/// metacharacters in it match literally. A missing file, absent key or read failure gives
		/// defaultValue.
		/// </summary>
		private static bool ReadSpssConnectorBooleanSetting(string settingName, bool defaultValue)
		{
			string settingsPath = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"Aurora",
				"Plugins",
				"SPSSConnector",
				"settings.json");

			if (!File.Exists(settingsPath))
			{
				return defaultValue;
			}

			try
			{
				string json = File.ReadAllText(settingsPath, Encoding.UTF8) ?? string.Empty;
				Match match = Regex.Match(json, "\"" + Regex.Escape(settingName) + "\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase);
				return match.Success ? string.Equals(match.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase) : defaultValue;
			}
			catch
			{
				return defaultValue;
			}
		}

		private void doTestVAR()
		{
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(SPSSConnectorClass));
			// Rewrites the XML next to the VAR file in place, renaming the root element from
			// SPSSConnector to SPSSConnectorClass, so the root matches the class the serializer is
			// built for. Text already using the new name is not changed by the replacements, but
			// the file is always written back.
			File.WriteAllText(Path.ChangeExtension(_varFileName, ".XML"), File.ReadAllText(Path.ChangeExtension(_varFileName, ".XML")).Replace("SPSSConnector xmlns", "SPSSConnectorClass xmlns").Replace("</SPSSConnector>", "</SPSSConnectorClass>"));
			SPSSConnectorClass spssConnectorClass;
			// FileShare.ReadWrite lets the file be opened even while another process holds it for
			// writing.
			using (FileStream fileStream = new FileStream(Path.ChangeExtension(_varFileName, ".XML"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				spssConnectorClass = (SPSSConnectorClass)xmlSerializer.Deserialize(fileStream);
			}
			_result.Clear();
			// Results are replaced, not appended; the form then closes straight away so the caller
			// can collect them through getResults.
			_result.AddRange(spssConnectorClass.parseVAR(_varFileName, _varContents, Helpers.VarModes.text));
			Close();
		}
	}
}
