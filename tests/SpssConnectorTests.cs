/*
 * Tests the connector's headless plug-in actions called through PluginManager by name. Each call
 * returns a list of strings, and for buildSavValueProfile and ensureDAT the first string is "OK"
 * or "ERR". Project prepares a folder by reading the SAV with SpssReader and driving
 * SPSSConnectorClass directly to write the XML and VAR that the actions then consume. Every
 * variable except id is enabled there. The form tests reuse Project and Data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Aurora.Runtime.PluginManager;
using SpssLib.DataReader;
using SpssLib.SpssDataset;
using SPSSConnector;
using Xunit;

namespace Aurora.Tests
{
    /// <summary>The SPSS connector's headless actions on real .sav files made by pspp (tests/data/survey.sps).</summary>
    public class SpssConnectorTests
    {
        /// <summary>
        /// JavaScriptSerializer turns JSON objects into Dictionary&lt;string, object&gt;, arrays
        /// into ArrayList and whole numbers into int. The casts and the Assert.Equal(6, ...) below
        /// rely on that.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        internal static string Data(string name) => Path.Combine(Processes.BaseDirectory, "data", name);

        private static List<string> Call(string action, params string[] pars)
        {
            return PluginManager.Instance.PerformPluginAction("SPSSConnector", action, pars);
        }

        /// <summary>A folder with the SAV and the connector's XML and VAR for it, written by the connector itself.</summary>
        internal static string Project(string savName = "survey.sav")
        {
            string directory = Processes.NewTempDirectory();
            string sav = Path.Combine(directory, "survey.sav");
            // Whatever source SAV is named, the copy is always survey.sav, which the connector's
            // XML and VAR refer to.
            File.Copy(Data(savName), sav);
            var connector = new SPSSConnectorClass { savName = "survey.sav" };
            using (var reader = new SpssReader(File.OpenRead(sav)))
            {
                foreach (Variable variable in reader.Variables)
                {
                    // id is the only variable disabled, so actions working from the VAR leave it
                    // out.
                    connector.varsAT.Add(new varAT(variable, variable.Name != "id"));
                    // Text variables get type TEXT and all others SNG. Each definition lists only
                    // its own variable.
                    var definition = new defAT { id = variable.Name, label = variable.Label, type = variable.Type == DataType.Text ? "TEXT" : "SNG", enabled = variable.Name != "id" };
                    definition.varsIdAT.Add(variable.Name);
                    connector.defsAT.Add(definition);
                }
            }
            // The date and fingerprint describe this copy, which ensureDAT compares against when
            // it decides whether the DAT is current.
            connector.savDate = connector.extractSPSSSavDate(sav);
            connector.savFingerprint = connector.buildSAVFingerprint(sav);
            connector.setColumns();
            connector.saveXML(Path.Combine(directory, "survey.xml"));
            connector.saveVAR(Path.Combine(directory, "survey.var"), true);
            return directory;
        }

        [Fact]
        public void BuildSavValueProfileCountsTheUsedVariables()
        {
            string directory = Project();
            // File.Exists does not follow MONO_IOMAP's case mapping, so the XML is named as written.
            var reply = Call("buildSavValueProfile", Path.Combine(directory, "survey.var"), Path.Combine(directory, "survey.xml"));
            Assert.True(reply[0] == "OK", string.Join("|", reply));
            var profile = Json.Deserialize<Dictionary<string, object>>(reply[1]);
            // The SAV has six cases.
            Assert.Equal(6, profile["RowCount"]);
            var variables = ((System.Collections.ArrayList)profile["Variables"]).Cast<Dictionary<string, object>>().ToList();
            // The disabled id is not profiled.
            Assert.DoesNotContain(variables, v => (string)v["Name"] == "ID");
            var q53 = variables.Single(v => string.Equals((string)v["Name"], "q5_3", StringComparison.OrdinalIgnoreCase));
            var observed = (Dictionary<string, object>)q53["ObservedValues"];
            Assert.Equal(1, observed["3"]);
            // 9 is user-missing, so it is not counted.
            Assert.False(observed.ContainsKey("9"));
            Assert.Equal("Hard to say", ((Dictionary<string, object>)q53["ValueLabels"])["9"]);
            Assert.Contains("9", ((System.Collections.ArrayList)q53["MissingValues"]).Cast<string>());

            // With no paths the action answers ERR.
            Assert.Equal("ERR", Call("buildSavValueProfile")[0]);
        }

        [Fact]
        public void EnsureDatBuildsKeepsAndRebuildsTheDat()
        {
            string directory = Project();
            string var = Path.Combine(directory, "survey.var"), dat = Path.Combine(directory, "survey.dat");

            var built = Call("ensureDAT", var, dat);
            Assert.Equal("OK", built[0]);
            Assert.Equal(dat, built[1]);
            var rows = File.ReadAllLines(dat);
            Assert.Equal(6, rows.Length);
            // DAT rows are fixed-width, so the first and last rows have the same length.
            Assert.Equal(rows[0].Length, rows[5].Length);
            // Case 4 has the user-missing code 9 in age_group and q5_1: their fields stay blank.
            Assert.StartsWith("2  32", rows[3]);

            // Nothing changed since the last build, so the reply adds "current".
            Assert.Equal(new[] { "OK", dat, "current" }, Call("ensureDAT", var, dat));

            File.Copy(Data("survey_plain.sav"), Path.Combine(directory, "survey.sav"), true);
            // Pushes the write time a minute ahead so the replaced SAV no longer matches what was
            // recorded, and a rebuild follows.
            File.SetLastWriteTimeUtc(Path.Combine(directory, "survey.sav"), DateTime.UtcNow.AddMinutes(1));
            var rebuilt = Call("ensureDAT", var, dat);
            Assert.Equal("OK", rebuilt[0]);
            Assert.NotEqual("current", rebuilt.ElementAtOrDefault(2));
            // The uncompressed copy of the same data gives the same DAT.
            Assert.Equal(rows, File.ReadAllLines(dat));
        }

        [Fact]
        public void EnsureDatNeedsBothPathsAndTheSav()
        {
            // A single path is refused with this exact message.
            Assert.Equal(new[] { "ERR", "ensureDAT requires VAR and DAT paths." }, Call("ensureDAT", "only.var"));

            string directory = Project();
            File.Delete(Path.Combine(directory, "survey.sav"));
            var missing = Call("ensureDAT", Path.Combine(directory, "survey.var"), Path.Combine(directory, "survey.dat"));
            Assert.Equal("ERR", missing[0]);
            Assert.StartsWith("SAV file not found: ", missing[1]);
        }

        [Fact]
        public void ProcessVarParsesVarTextAgainstTheConnectorXml()
        {
            string directory = Project();
            string var = Path.Combine(directory, "survey.var");
            // Called with the VAR path and its text, the action echoes the path first and the
            // parsed text second.
            var reply = Call("processVAR", var, File.ReadAllText(var));
            Assert.Equal(var, reply[0]);
            // Each SPSS reference becomes the variable's DAT columns.
            Assert.Contains("*q5_1 3L1 3L1: Satisfaction: price", reply[1]);
            // A numeric variable with decimals gets a column width and decimal count, here 7.2.
            Assert.Contains("*satisfaction_overall 26L7.2 26L7.2: Overall satisfaction (mean)", reply[1]);
            // Without the text argument the action returns an empty list.
            Assert.Empty(Call("processVAR", var));
        }
    }
}
