/*
 * Drives the connector's window through FormDriver. It reads private fields by name and sends
 * selection and toggle commands. The tests cover loading a SAV, showing frequencies, grouping
 * variables into multis, checking variables, applying syntax labels, and the files written on
 * accept or left unwritten on quit. Each test gets its own folder from Sav, which also sets the
 * config-home and LLM environment variables, and Dispose clears them afterwards. The last test
 * runs processVAR in dialog mode against a folder built by SpssConnectorTests.Project.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Aurora.Tests
{
    /// <summary>
    /// The connector's window under Xvfb. Its tests share the LLM stand-in collection, so they run
    /// one at a time while they point the application-data folder and LLMInference at their own
    /// places.
    /// </summary>
    [Collection("LLM stand-in")]
    public class SpssConnectorFormTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards. Clearing the three
        /// variables Sav sets keeps a later test from reading this test's config folder or
        /// endpoint.
        /// </summary>
        public void Dispose()
        {
            foreach (string name in new[] { "XDG_CONFIG_HOME", "AURORA_LLM_ENDPOINT", "AURORA_LLM_MODEL" })
                Environment.SetEnvironmentVariable(name, null);
        }

        /// <summary>
        /// Reads a public property by reflection, so the tree node type never has to be named here.
        /// A misspelled name makes GetProperty return null, and the call then fails with a
        /// NullReferenceException.
        /// </summary>
        private static object Prop(object owner, string name) => owner.GetType().GetProperty(name).GetValue(owner);

        /// <summary>
        /// Takes a fresh list of the top-level nodes on each call. The count changes as multis are
        /// added or removed, so a list taken earlier goes stale.
        /// </summary>
        private static List<object> Nodes(FormDriver form) => ((IEnumerable)form.Field("_rootNodes")).Cast<object>().ToList();

        /// <summary>
        /// Turns each grid row into its cell values joined by "|". Convert.ToString turns a null
        /// cell into an empty string. For example, value 1, label Male and count 3 begin the row
        /// "1|Male|3".
        /// </summary>
        private static List<string> GridRows(FormDriver form) => form.Get(f => ((DataGridView)FormDriver.FieldOf(f, "_valueGrid")).Rows.Cast<DataGridViewRow>()
            .Select(row => string.Join("|", row.Cells.Cast<DataGridViewCell>().Select(cell => Convert.ToString(cell.Value)))).ToList());

        /// <summary>A SAV in a folder of its own, with the application data (and the auto-tune provider setting) beside it.</summary>
        private static string Sav(string adviceProvider)
        {
            string directory = Processes.NewTempDirectory();
            string config = Path.Combine(directory, ".config");
            Directory.CreateDirectory(Path.Combine(config, "Aurora", "Plugins", "AutoTuneVAR"));
            // The advice provider written here decides auto-tune. "LLMInference" leaves the
            // auto-tune box checked, while "NoSuchProvider" hides it and no TOP2BOX lines are
            // written.
            File.WriteAllText(Path.Combine(config, "Aurora", "Plugins", "AutoTuneVAR", "settings.json"), "{\"adviceProvider\":\"" + adviceProvider + "\"}");
            // Points the application's data and plug-in settings at this test's .config, so tests
            // do not see one another's settings.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Environment.SetEnvironmentVariable("AURORA_LLM_ENDPOINT", LlmStandIn.Url);
            Environment.SetEnvironmentVariable("AURORA_LLM_MODEL", "llama3.2");
            string sav = Path.Combine(directory, "survey.sav");
            // Works on a copy because the connector writes its .var, .job, .xml and .dat beside
            // the SAV.
            File.Copy(SpssConnectorTests.Data("survey.sav"), sav);
            return sav;
        }

        private static FormDriver OpenLoaded(string sav)
        {
            var form = new FormDriver("readSPSS", sav);
            // Both conditions must hold before the test acts, so it never works on a form that is
            // still loading.
            form.WaitUntil(f => FormDriver.FieldOf(f, "_spssDataset") != null && !(bool)FormDriver.FieldOf(f, "_isLoadingSpss"), "the SAV to load");
            return form;
        }

        [Fact]
        public void ReadSpssLoadsWorksTheTreeAndWritesTheFiles()
        {
            // An unknown provider, so this test expects no auto-tune output.
            string sav = Sav("NoSuchProvider");
            using (var form = OpenLoaded(sav))
            {
                // The status texts come from the plug-in's own string resources.
                Assert.StartsWith("Loading survey.sav...", form.Get(f => ((Label)FormDriver.FieldOf(f, "_savLabel")).Text));
                object tree = form.Field("_variableTreeView");
                // The tree is expected to fail to start its WebView2 view in this environment, so
                // the fallback text box carries the status.
                Assert.StartsWith("WebView2 option tree could not be initialized.", form.Get(f => ((TextBox)FormDriver.FieldOf(tree, "_fallbackTextBox")).Text));
                Assert.False(form.Get(f => ((CheckBox)FormDriver.FieldOf(f, "_autoTuneVarCheckBox")).Visible));
                // After loading, the first variable, id, is the current node.
                Assert.Equal("id", Prop(form.Field("_currentNode"), "Id"));

                form.Command("select", "gender");
                form.Command("toggle-frequencies", string.Empty);
                // The frequencies are waited for rather than read at once. The dataset has 3 Male
                // and 3 Female cases.
                form.WaitUntil(f => GridRows(form).Any(row => row.StartsWith("1|Male|3")), "gender's frequencies");
                Assert.Contains(GridRows(form), row => row.StartsWith("2|Female|3"));

                // Select q5_1 to q5_3 with a click and a shift-click, then group and ungroup them.
                form.Command("select", "q5_1");
                // Shift-click extends the selection from q5_1 to q5_3, so all three are grouped.
                form.Command("select", "q5_3", shift: true);
                form.Click("_addMultiSeqButton");
                List<object> nodes = Nodes(form);
                // The three grouped variables become one node: 8 - 3 + 1 = 6 top-level nodes.
                Assert.Equal(6, nodes.Count);
                object group = nodes.Single(node => (bool)Prop(node, "HasChildren"));
                Assert.Equal("multi seq", Prop(group, "TypeText"));
                // A new group starts expanded, so this toggle collapses it and expand-all opens it
                // again.
                form.Command("toggle-expand", (string)Prop(group, "Id"));
                Assert.False((bool)Prop(group, "Expanded"));
                form.Click("_treeExpandAllButton");
                Assert.True((bool)Prop(group, "Expanded"));
                form.Command("select", (string)Prop(group, "Id"));
                form.Click("_removeMultiButton");
                // Removing the multi puts its three children back at the top level, giving 8
                // again.
                Assert.Equal(8, Nodes(form).Count);

                // Ctrl-clicks build a selection that is grouped as a dichotomous multi.
                form.Command("select", "q5_1");
                // Ctrl-click adds q5_2 alone, not a range, so the dichotomous group has two
                // members.
                form.Command("select", "q5_2", ctrl: true);
                form.Click("_addMultiDichButton");
                Assert.Equal("multi dich", Prop(Nodes(form).Single(node => (bool)Prop(node, "HasChildren")), "TypeText"));
                // This group is removed too, so the later lookups and the written VAR see
                // ungrouped variables.
                form.Command("select", (string)Prop(Nodes(form).Single(node => (bool)Prop(node, "HasChildren")), "Id"));
                form.Click("_removeMultiButton");

                // A text variable starts unchecked.
                object comment = Nodes(form).Single(node => (string)Prop(node, "Id") == "comment");
                // A text variable starts unchecked.
                Assert.False((bool)Prop(comment, "Checked"));
                form.Command("toggle-check", "comment");
                // The final state is checked, which is why the VAR later contains comment with its
                // *TEXT marker.
                Assert.True((bool)Prop(comment, "Checked"));
                form.Command("select", "comment");
                form.Click("_treeUncheckSelectedButton");
                Assert.False((bool)Prop(comment, "Checked"));
                form.Click("_treeCheckSelectedButton");
                Assert.True((bool)Prop(comment, "Checked"));
                form.Command("select", "id");
                form.Click("_treeUncheckSelectedButton");

                // Labels from an SPSS syntax file replace the file's own.
                string syntax = Path.Combine(Path.GetDirectoryName(sav), "labels.sps");
                // Sets gender's variable label and value labels 1 and 2, replacing the ones stored
                // in the SAV.
                File.WriteAllText(syntax, "VARIABLE LABELS gender 'Respondent gender'.\nVALUE LABELS gender 1 'Man' 2 'Woman'.\n");
                form.ChooseFile("_applySpsLabelsButton", syntax);
                object gender = Nodes(form).Single(node => (string)Prop(node, "Id") == "gender");
                // The new label is waited for rather than read at once.
                form.WaitUntil(f => (string)Prop(gender, "LabelText") == "Respondent gender", "the syntax labels");
                Assert.Equal("Man", ((SpssLib.SpssDataset.Variable)Prop(gender, "Variable")).ValueLabels[1]);

                var console = new StringWriter();
                TextWriter saved = Console.Out;
                // Console.Out is swapped only around the click, to capture what the help button
                // prints. It is restored before the assertion.
                Console.SetOut(console);
                form.Click("_helpButton");
                Console.SetOut(saved);
                Assert.Equal("SPSS connector guide requested.", console.ToString().Trim());

                form.Click("_acceptButton");
                // On accept the form closes and returns three results. The second and third are
                // the VAR and JOB paths; backslashes are replaced so the paths match Path.Combine
                // here.
                List<string> results = form.WaitClosed();
                string directory = Path.GetDirectoryName(sav);
                Assert.Equal(3, results.Count);
                Assert.Equal(Path.Combine(directory, "survey.var"), results[1].Replace('\\', '/'));
                Assert.Equal(Path.Combine(directory, "survey.job"), results[2].Replace('\\', '/'));
                string var = File.ReadAllText(Path.Combine(directory, "survey.var"));
                // A leading * marks a written variable, followed by its SPSS source in brackets
                // and its label.
                Assert.Contains("*q5_1 [SPSS:q5_1]: Satisfaction: price", var);
                Assert.Contains("*gender [SPSS:gender]: Respondent gender\n1: Man\n2: Woman", var.Replace("\r\n", "\n"));
                Assert.True(var.Contains("*comment *TEXT [SPSS:comment]: Comment"), var);
                // id was unchecked, so it is missing from the VAR.
                Assert.DoesNotContain("[SPSS:id]", var);
                // There is no advice provider, so no net lines are added.
                Assert.DoesNotContain("TOP2BOX", var);
                Assert.Contains("?3 q5_3", File.ReadAllText(Path.Combine(directory, "survey.job")));
                Assert.True(File.Exists(Path.Combine(directory, "survey.xml")));
                // One DAT line per case, and the SAV has six cases.
                Assert.Equal(6, File.ReadAllLines(Path.Combine(directory, "survey.dat")).Length);
            }
        }

        [Fact]
        public void AutoGroupJoinsTheBatteryAndQuitWritesNothing()
        {
            string sav = Sav("NoSuchProvider");
            using (var form = OpenLoaded(sav))
            {
                form.Click("_autoGroupMultiButton");
                // Auto-grouping runs until its flag clears, so the tree is read only after that.
                form.WaitUntil(f => !(bool)FormDriver.FieldOf(f, "_isAutoGrouping"), "auto-grouping");
                object group = Nodes(form).Single(node => (bool)Prop(node, "HasChildren"));
                // The q5 battery becomes one group whose children keep their SAV order.
                Assert.Equal(new[] { "q5_1", "q5_2", "q5_3" }, ((IEnumerable)Prop(group, "Children")).Cast<object>().Select(child => (string)Prop(child, "Id")));
                form.Click("_treeCollapseAllButton");
                Assert.False((bool)Prop(group, "Expanded"));

                form.Click("_quitButton");
                // Quitting closes the form with no results.
                Assert.Empty(form.WaitClosed());
            }

            // Only the copied SAV remains, so quit wrote no VAR, JOB, XML or DAT.
            Assert.Equal(new[] { "survey.sav" }, Directory.GetFiles(Path.GetDirectoryName(sav)).Select(Path.GetFileName));
        }

        [Fact]
        public void AutoTuneAddsNetLinesAndBatteryAggregates()
        {
            // The provider that keeps auto-tune on, talking to the endpoint and model Sav puts in
            // the environment.
            string sav = Sav("LLMInference");
            using (var form = OpenLoaded(sav))
            {
                Assert.True(form.Get(f => ((CheckBox)FormDriver.FieldOf(f, "_autoTuneVarCheckBox")).Checked));
                form.Click("_acceptButton");
                form.WaitClosed();
            }

            string directory = Path.GetDirectoryName(sav);
            // The VAR is read as code page 1250, and line endings are normalized so the multi-line
            // matches hold on any platform.
            string var = File.ReadAllText(Path.Combine(directory, "survey.var"), System.Text.Encoding.GetEncoding(1250)).Replace("\r\n", "\n");
            // After the value labels, auto-tune appends the net codes: 1-2 as BOTTOM2BOX and 4-5
            // as TOP2BOX.
            Assert.Contains("9: Hard to say\n1-2: BOTTOM2BOX (1+2)\n4-5: TOP2BOX (4+5)\n", var);
            // A battery aggregate, q5_TOP2BOX, is also written. Its item line counts q5_1 with
            // codes 4-5.
            Assert.Contains("*q5_TOP2BOX: q5.TOP2BOX\nOPT vbt,#vba\nfi q5_1,1-99:\n!C q5_1,4-5: Satisfaction: price\n", var);
            Assert.Contains("*q5_BOTTOM2BOX: q5.BOTTOM2BOX", var);
            string job = File.ReadAllText(Path.Combine(directory, "survey.job"));
            // The JOB lists both aggregates right after the battery's last item, q5_3.
            Assert.Contains("?3 q5_3" + Environment.NewLine + "?3 q5_TOP2BOX" + Environment.NewLine + "?3 q5_BOTTOM2BOX", job);
        }

        [Fact]
        public void ProcessVarInDialogModeReturnsTheParse()
        {
            string directory = SpssConnectorTests.Project();
            string var = Path.Combine(directory, "survey.var");
            // Dialog mode opens the form with the VAR path and its text. The form closes itself
            // and returns the same parse as the headless call.
            using (var form = new FormDriver("processVAR", var, File.ReadAllText(var)))
            {
                List<string> results = form.WaitClosed();
                Assert.Equal(var, results[0]);
                // The SPSS reference is replaced by the variable's DAT columns.
                Assert.Contains("*q5_1 3L1 3L1: Satisfaction: price", results[1]);
            }
        }
    }
}
