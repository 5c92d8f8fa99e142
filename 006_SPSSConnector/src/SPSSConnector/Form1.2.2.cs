/*
 * Serializable data holders that copy one SPSS variable's metadata into plain public fields: its
 * upper-cased name, label, type name, write-format width and decimals, missing-value settings and
 * value labels. Every label is run through helpers.prepareLabel before it is stored, and each type
 * also keeps a parameterless constructor for serializers that create instances without arguments.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
using Aurora.Runtime;

namespace SPSSConnector
{
    /// <summary>
    /// One value label: a numeric code paired with its prepared label text.
    /// </summary>
    [Serializable]
    public class valAT
    {
        public double key;
        public string label;

        /// <summary>
        /// Empty constructor so serializers that need a parameterless constructor can create
        /// instances; fields keep their defaults.
        /// </summary>
        public valAT()
        {
        }

        public valAT(double pKey, string pLabel)
        {
            this.key = pKey;
            label = helpers.prepareLabel(pLabel);
        }

    }

    [Serializable]
    public class varAT
    {
        public bool used;
        public string name;
        public string label;
        public string type;
        public int fieldWidth;
        public int decimalPlaces;
        public string missingValueType;
        /// <summary>
        /// Always three slots, filled from the first three entries of the source variable's
        /// MissingValues.
        /// </summary>
        public double[] missingValues = new double[3];
        public List<valAT> valueLabels = new List<valAT>();

        public varAT()
        {
        }

        public varAT(SpssLib.SpssDataset.Variable varSPSS, bool varUsed)
        {
            used = varUsed;
            // The name is stored upper-cased, so it can differ in case from the name in the source
            // file.
            name = varSPSS.Name.ToUpper();
            label = helpers.prepareLabel(varSPSS.Label);
            type = varSPSS.Type.ToString();
            fieldWidth = varSPSS.WriteFormat.FieldWidth;
            decimalPlaces = varSPSS.WriteFormat.DecimalPlaces;
            missingValueType = varSPSS.MissingValueType.ToString();
            missingValues[0] = varSPSS.MissingValues[0];
            missingValues[1] = varSPSS.MissingValues[1];
            missingValues[2] = varSPSS.MissingValues[2];
            foreach (var item in varSPSS.ValueLabels)
            {
                valueLabels.Add(new valAT(item.Key, helpers.prepareLabel(item.Value)));
            }
        }

    }
}
