// Replacement for the SpssLib package's dataset types: only the members the SPSS connector calls.
using System.Collections.Generic;

namespace SpssLib.SpssDataset
{
    public enum DataType
    {
        Numeric,
        Text
    }

    /// <summary>The count of missing values as the variable record gives it; negative counts hold a range.</summary>
    public enum MissingValueType
    {
        RangeAndDiscrete = -3,
        Range = -2,
        NoMissingValues = 0,
        OneDiscreteMissingValue = 1,
        TwoDiscreteMissingValues = 2,
        ThreeDiscreteMissingValues = 3
    }

    /// <summary>Format type codes of the system file format.</summary>
    public enum FormatType
    {
        A = 1, AHEX = 2, COMMA = 3, DOLLAR = 4, F = 5, IB = 6, PIBHEX = 7, P = 8, PIB = 9, PK = 10,
        RB = 11, RBHEX = 12, Z = 15, N = 16, E = 17, DATE = 20, TIME = 21, DATETIME = 22, ADATE = 23,
        JDATE = 24, DTIME = 25, WKDAY = 26, MONTH = 27, MOYR = 28, QYR = 29, WKYR = 30, PCT = 31,
        DOT = 32, CCA = 33, CCB = 34, CCC = 35, CCD = 36, CCE = 37, EDATE = 38, SDATE = 39
    }

    public sealed class OutputFormat
    {
        public OutputFormat(FormatType formatType, int fieldWidth, int decimalPlaces)
        {
            FormatType = formatType;
            FieldWidth = fieldWidth;
            DecimalPlaces = decimalPlaces;
        }

        public FormatType FormatType { get; }

        public int FieldWidth { get; }

        public int DecimalPlaces { get; }
    }

    public sealed class Variable
    {
        public string Name { get; set; }

        public string Label { get; set; }

        public DataType Type { get; internal set; }

        public OutputFormat WriteFormat { get; internal set; }

        public MissingValueType MissingValueType { get; internal set; }

        /// <summary>Always three entries; those past the count are 0.</summary>
        public double[] MissingValues { get; } = new double[3];

        public IDictionary<double, string> ValueLabels { get; set; } = new Dictionary<double, string>();

        /// <summary>The position among the file's variables, from 0.</summary>
        public int Index { get; internal set; }

        /// <summary>The width of this variable record's string, for a very long string that of its first segment.</summary>
        internal int TextWidth { get; set; }

        /// <summary>The string's whole width in bytes.</summary>
        internal int Width { get; set; }

        /// <summary>For a later segment of a very long string, the variable that its text belongs to.</summary>
        internal Variable Owner { get; set; }

        internal string ShortName { get; set; }
    }

    public sealed class Record
    {
        private readonly object[] _values;

        internal Record(object[] values)
        {
            _values = values;
        }

        /// <summary>A double for a numeric value, null for a system- or user-missing one, a string for text.</summary>
        public object GetValue(Variable variable)
        {
            return _values[variable.Index];
        }
    }
}
