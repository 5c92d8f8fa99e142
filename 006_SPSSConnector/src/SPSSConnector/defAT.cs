using System;
using System.Collections.Generic;
using System.Linq;
using Aurora.Runtime;

namespace SPSSConnector
{
    /// <summary>
    /// This class represents one Aurora-Aplikator variable (AT). 
    /// AT consists of one or more SPSS variables (some types of AT needs more then one variable - MVS, SNGOPT etc.).
    /// There are some methods in this class for working with AT when js -> spss form of data.
    /// </summary>
    [Serializable]
    public class defAT
    {
        /// <summary>
        /// ID of AT (serial number in questionnaire for this script).
        /// </summary>
        public string id;
        /// <summary>
        /// Type of AT (SNG, SNGOPT, TEX, MVM, MVS etc.).
        /// </summary>
        public string type;
        /// <summary>
        /// Label of AT.
        /// </summary>
        public string label;
        /// <summary>
        /// Enabled flag of AT. If false then is not obvious in export.
        /// </summary>
        public Boolean enabled;
        /// <summary>
        /// List of id of variables corresponding with this AT.
        /// </summary>
        public List<string> varsIdAT = new List<string>();

        public defAT() { }

        /// <summary>
        /// Constructor for AT.
        /// </summary>
        /// <param name="id">ID of AT.</param>
        /// <param name="label">Label of AT.</param>
        /// <param name="type">Type of AT.</param>
        /// <param name="enabled">Enabled flag of AT. If false then is not obvious in export.</param>
        /// <param name="vars">List of id of variables corresponding with this AT.</param>
        public defAT(string id,string label,string type,Boolean enabled,List<string> vars)
        {
            this.id = id;
            // The label is prepared once here, so the saveVAR branches use the prepared form.
            this.label = helpers.prepareLabel(label);
            this.type = type;
            this.enabled = enabled;
            this.varsIdAT = vars;
        }

        /// <summary>
        /// Method for saving JOB part of Aurora script.
        /// </summary>
        /// <param name="linesList">Lines (part of script).</param>
        public void saveJOB(List<string> linesList, List<varAT> varsATx)
        {
            // Disabled questions are left out of the job section entirely.
            if (!this.enabled) return;

            switch (this.type)
            {

                case "SNG":
                    // A single question whose variable has no value labels is a filling-text
                    // question. Its job reference gets the extra "**" prefix.
                    if (varsATx.Find(x => x.name.Equals(varsIdAT[0], StringComparison.OrdinalIgnoreCase)).valueLabels.Count == 0) //filling text
                    {
                        // Dots in the id are replaced by underscores. The same form is used as the
                        // label-set reference in saveVAR.
                        linesList.Add("**?3 " + this.id.Replace(".", "_"));
                        break;
                    }
                        linesList.Add("?3 " + this.id.Replace(".", "_"));                    
                    break;
                case "TEK":
                case "TEXT":
                    linesList.Add("?3 " + this.id.Replace(".", "_"));
                    break;
                case "SNGOPT":
                    linesList.Add("?3 " + this.id.Replace(".", "_"));
                    break;
                case "MVM":
                    linesList.Add("?3 " + this.id.Replace(".", "_"));
                    break;
                case "MVS":
                    linesList.Add("?3 " + this.id.Replace(".", "_"));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Method that saves defined AT to Aurora script in VAR part. Depending on kind of export (to blueprint, to script),
        /// it saves definitions of columns, value labels etc.
        /// </summary>
        /// <param name="linesList">List of lines (commands).</param>
        /// <param name="varsATx">List of variables in defined AT.</param>
        /// <param name="spssColumns">List of columns of this AT (with columns).</param>
        /// <param name="spssCafes">List of definition of value labels.</param>
        /// <param name="saveColumns">Bool if passed to method. If true then are saved definitions of value labels + columns based on arguments in spssColumns. If false there are only value labels (without columns).</param>
        public void saveVAR(List<string> linesList, List<varAT> varsATx, System.Collections.Generic.Dictionary<string, int[]> spssColumns
            , System.Collections.Generic.Dictionary<string,string> spssCafes, Boolean saveColumns)
        {
            // A disabled question writes nothing, matching saveJOB.
            if (!this.enabled) return;

            int startPos = 0, endPos = 0;

            switch (type)
            {
                case "SNG":
                    if (saveColumns){
                        // Index 0 is the start column, 1 the width and 2 the decimals. With
                        // decimals, the integer part is the width minus the decimals, so start 10,
                        // width 8, decimals 2 gives "10L6.2".
                        if (spssColumns[this.varsIdAT[0]][2] == 0)
                            linesList.Add(string.Format("*{0} {3} [SPSS:{1}]: {2}", id, varsIdAT[0], label, spssColumns[varsIdAT[0]][0].ToString() + "L" + spssColumns[varsIdAT[0]][1].ToString()));
                        else
                            linesList.Add(string.Format("*{0} {3} [SPSS:{1}]: {2}", id, varsIdAT[0], label, spssColumns[varsIdAT[0]][0].ToString() + "L" + (spssColumns[varsIdAT[0]][1] - spssColumns[varsIdAT[0]][2]).ToString() + "." + spssColumns[varsIdAT[0]][2].ToString()));
                    }
                    else
                        linesList.Add(string.Format("*{0} [SPSS:{1}]: {2}", id, varsIdAT[0], label));
                    
                    // The labels are joined with newline separators and no trailing separator, so
                    // the same set always yields the same key.
                    string evalSNG = string.Empty;
                    varAT sngVarAT = varsATx.Find(x => x.name.Equals(varsIdAT[0], StringComparison.OrdinalIgnoreCase));
                    foreach (valAT valX in sngVarAT.valueLabels) 
                        evalSNG += evalSNG == string.Empty ? string.Format("{0}: {1}", valX.key.ToString(), valX.label) : "\n" + string.Format("{0}: {1}", valX.key.ToString(), valX.label);

                    // A question without value labels writes no label block and registers nothing.
                    if (evalSNG != string.Empty)
                    {
                        // The whole label text, with entries joined by newlines, is the key. A
                        // later question with an identical label set writes "=" and the id of the
                        // first question that wrote it, instead of repeating the labels.
                        if (spssCafes.ContainsKey(evalSNG))
                            linesList.Add(string.Format("={0}", spssCafes[evalSNG]));
                        else
                        {
                            // The set must be registered under this id before the labels are
                            // written, so that later questions can refer to it. The id uses the
                            // same dot-to-underscore form as the job reference.
                            spssCafes[evalSNG] = id.Replace(".","_");

                            foreach (valAT valX in sngVarAT.valueLabels)
                                linesList.Add(string.Format("{0}: {1}", valX.key.ToString(), valX.label)); //"eval"
                        }
                    }
                    break;
                case "TEK":
                case "TEXT":
                    if (saveColumns)
                        linesList.Add(string.Format("*{0} *TEXT {3} [SPSS:{1}]: {2}", id, varsIdAT[0], label, spssColumns[varsIdAT[0]][0].ToString() + "L" + spssColumns[varsIdAT[0]][1].ToString()));
                    else
                        linesList.Add(string.Format("*{0} *TEXT [SPSS:{1}]: {2}", id, varsIdAT[0], label));

                    break;
                case "SNGOPT":
                    if (saveColumns){
                        if (spssColumns[this.varsIdAT[0]][2] == 0)
                            linesList.Add(string.Format("*{0} {2} [SPSS:{1}]: {3}", id, varsIdAT[0], spssColumns[varsIdAT[0]][0].ToString() + "L" + spssColumns[varsIdAT[0]][1].ToString(), label));
                            else
                            linesList.Add(string.Format("*{0} {2} [SPSS:{1}]: {3}", id, varsIdAT[0], spssColumns[varsIdAT[0]][0].ToString() + "L" + (spssColumns[varsIdAT[0]][1] - spssColumns[varsIdAT[0]][2]).ToString() + "." + spssColumns[varsIdAT[0]][2].ToString(), label));
                    }
                    else
                        linesList.Add(string.Format("*{0} [SPSS:{1}]: {2}", id, varsIdAT[0], label));

                    // Every single-with-option question gets this same fixed option line after its
                    // definition.
                    linesList.Add("OPT rm.2,rf");
                    break;
                case "MVM":
                    if (saveColumns){
                        // The label is prepared again so the prefix test below compares it against
                        // variable labels prepared the same way.
                        string labelx = helpers.prepareLabel(this.label);
                        // The start and end are reset before the span is computed from the
                        // variables.
                        startPos = 0; endPos = 0;
                        foreach (string varIdAT in varsIdAT)
                        {
                            // Zero means "not yet set", so a variable starting at column 0 would
                            // not count as the lowest start. For columns (10,2) and (12,2) the
                            // block starts at 10.
                            startPos = startPos == 0 ? spssColumns[varIdAT][0] : Math.Min(startPos, spssColumns[varIdAT][0]);
                            // The end is built from each variable's start plus its width minus
                            // one. For (10,2) then (12,2) this gives 11, then max(11,12)+2-1 = 13,
                            // so the block covers 10-13.
                            endPos = endPos == 0 ? spssColumns[varIdAT][0] + spssColumns[varIdAT][1] - 1 : Math.Max(endPos, spssColumns[varIdAT][0]) + spssColumns[varIdAT][1] - 1;
                        }
                        linesList.Add(string.Format("*{0} *MULTI {2}: {1}", id, helpers.prepareLabelTrimEndChar(labelx), startPos.ToString() + "-" + endPos.ToString()));

                        string labelxx;
                        foreach (string varIdAT in varsIdAT)
                        {
                            varAT tempVarAT = varsATx.Find(x => x.name.Equals(varIdAT, StringComparison.OrdinalIgnoreCase));
                            // When a variable label begins with the question label, that shared
                            // prefix is removed. Only the distinguishing part is written after the
                            // variable name.
                            labelxx = helpers.prepareLabel(tempVarAT.label);
                            // The leading number is the variable's end position relative to the
                            // block start. A variable at 12 with width 2 in a block starting at 10
                            // gives 12+2-10 = 4.
                            linesList.Add(string.Format("{2}[SPSS:{0}]: {1}", varIdAT, labelxx.StartsWith(labelx) ? labelxx.Remove(0, labelx.Length) : labelxx, (spssColumns[varIdAT][0] + spssColumns[varIdAT][1] - startPos)));
                        }
                    }
                    else{
                        string labelx = helpers.prepareLabel(label);
                        linesList.Add(string.Format("*{0} *MULTI: {1}", id, helpers.prepareLabelTrimEndChar(labelx)));
                        string labelxx;
                        foreach (string varIdAT in varsIdAT)
                        {
                            varAT tempVarAT = varsATx.Find(x => x.name.Equals(varIdAT, StringComparison.OrdinalIgnoreCase));
                            labelxx = helpers.prepareLabel(tempVarAT.label);
                            linesList.Add(string.Format("[SPSS:{0}]: {1}", varIdAT, labelxx.StartsWith(labelx) ? labelxx.Remove(0, labelx.Length) : labelxx));
                        }
                    }
                    break;
                case "MVS":
                    // The labels of all variables are merged here case-insensitively. The first
                    // label seen for a key wins, and later duplicates are ignored.
                    Dictionary<string, string> cafes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                    if (saveColumns){
                        startPos = 0; endPos = 0;
                        foreach (string varIdAT in varsIdAT)
                        {
                            startPos = startPos == 0 ? spssColumns[varIdAT][0] : Math.Min(startPos, spssColumns[varIdAT][0]);
                            endPos = endPos == 0 ? spssColumns[varIdAT][0] + spssColumns[varIdAT][1] - 1 : Math.Max(endPos, spssColumns[varIdAT][0]) + spssColumns[varIdAT][1] - 1;
                        }

                        varAT tempVarAT = varsATx.Find(x => x.name.Equals(varsIdAT[0], StringComparison.OrdinalIgnoreCase));
                        // The length is the span end-start+1, followed by the first variable's
                        // field width. A block 10-13 with field width 2 gives "10L4S2".
                        linesList.Add(string.Format("*{0} *MULTI {2}: {1}", id, helpers.prepareLabelTrimEndChar(this.label), string.Format("{0}L{1}S{2}", startPos, endPos - startPos + 1, tempVarAT.fieldWidth)));

                        // With columns, only the first variable's value labels are written. Every
                        // variable in the block is assumed to share them.
                        foreach (valAT valAT in tempVarAT.valueLabels)
                            if (!cafes.ContainsKey(valAT.ToString())) cafes.Add(valAT.ToString(), valAT.label);

                        foreach (KeyValuePair<string, string> keyVal in cafes)
                            linesList.Add(string.Format("{0}: {1}", keyVal.Key, keyVal.Value));
                    }
                    else {
                        string sVarsIDs = string.Empty;
                        foreach(string idX in  varsIdAT) sVarsIDs += "," + idX;
                        // This drops the leading comma, which expects at least one variable. An
                        // empty list makes Substring throw.
                        sVarsIDs = sVarsIDs.Substring(1);

                        linesList.Add(string.Format("*{0} *MULTI [SPSS:{2}]: {1}", id, helpers.prepareLabelTrimEndChar(this.label),sVarsIDs));
                        foreach (string varIdAT in varsIdAT)
                        {
                            varAT tempVarAT = varsATx.Find(x => x.name.Equals(varIdAT, StringComparison.OrdinalIgnoreCase));
                            foreach (valAT valAT in tempVarAT.valueLabels)
                                if (!cafes.ContainsKey(valAT.key.ToString())) cafes.Add(valAT.key.ToString(), valAT.label);
                        }
                        foreach (KeyValuePair<string, string> keyVal in cafes)
                            linesList.Add(string.Format("{0}: {1}", keyVal.Key, keyVal.Value));
                    }
                    break;
                default:
                    break;
            }
            // A blank line separates each question's definition, even for types that write nothing
            // else. Disabled questions add no blank line because they return earlier.
            linesList.Add(string.Empty);
        }
    }
}
