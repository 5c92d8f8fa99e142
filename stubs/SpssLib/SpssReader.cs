// Replacement for the SpssLib package (not served here): reads SPSS system files (.sav) as the
// system file format's public description lays them out, with only the members the SPSS connector
// calls. Handled: the file header, variable records with long-string continuations, value labels,
// missing values (user-missing values are read as missing), the long variable name, very long
// string and character encoding extension records, and data both uncompressed and
// bytecode-compressed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SpssLib.SpssDataset;

namespace SpssLib.DataReader
{
    public sealed class SpssReader : IDisposable
    {
        private const double SystemMissing = -double.MaxValue;
        private readonly Stream _stream;
        private readonly BinaryReader _reader;
        private readonly List<Variable> _variables = new List<Variable>();
        private readonly List<Record> _records = new List<Record>();

        // One entry per 8-byte element of a case: the variable it belongs to, or null for a
        // continuation of a long string.
        private readonly List<Variable> _elements = new List<Variable>();
        private Encoding _encoding = Encoding.UTF8;
        private bool _encodingGiven;
        private byte[] _longNames;
        private byte[] _veryLongStrings;
        private int _compression;
        private double _bias;
        private int _caseCount;

        public SpssReader(Stream stream)
        {
            _stream = stream;
            _reader = new BinaryReader(stream);
            ReadHeader();
            ReadDictionary();
            // This stub reads every case into memory here in the constructor, so Records can be
            // enumerated more than once, even after Dispose. SpssLib reads only the dictionary
            // here and reads the cases from the stream while Records is being enumerated.
            ReadData();
        }

        public List<Variable> Variables => _variables;

        public IEnumerable<Record> Records => _records;

        public void Dispose()
        {
            _stream.Dispose();
        }

        private void ReadHeader()
        {
            string magic = Encoding.ASCII.GetString(_reader.ReadBytes(4));
            if (magic != "$FL2")
            {
                throw new InvalidDataException("Not an SPSS system file with a supported header: " + magic);
            }

            _reader.ReadBytes(60); // product name
            int layout = _reader.ReadInt32();
            if (layout != 2 && layout != 3)
            {
                throw new InvalidDataException("Only little-endian system files are supported.");
            }

            _reader.ReadInt32(); // nominal case size
            _compression = _reader.ReadInt32();
            if (_compression != 0 && _compression != 1)
            {
                throw new InvalidDataException("Unsupported compression: " + _compression);
            }

            _reader.ReadInt32(); // weight index
            _caseCount = _reader.ReadInt32();
            _bias = _reader.ReadDouble();
            _reader.ReadBytes(9 + 8 + 64 + 3); // creation date and time, file label, padding
        }

        private void ReadDictionary()
        {
            var rawNames = new List<byte[]>();
            var rawLabels = new List<byte[]>();
            var pendingLabels = new List<KeyValuePair<double, byte[]>>();
            while (true)
            {
                int recordType = _reader.ReadInt32();
                switch (recordType)
                {
                    case 2:
                        ReadVariableRecord(rawNames, rawLabels);
                        break;
                    case 3:
                        pendingLabels = ReadValueLabels();
                        break;
                    case 4:
                        int count = _reader.ReadInt32();
                        for (int i = 0; i < count; i++)
                        {
                            Variable variable = _elements[_reader.ReadInt32() - 1];
                            if (variable != null && variable.Type == DataType.Numeric)
                            {
                                foreach (var label in pendingLabels)
                                    variable.ValueLabels[label.Key] = Decode(label.Value);
                            }
                        }
                        break;
                    case 6:
                        _reader.ReadBytes(_reader.ReadInt32() * 80);
                        break;
                    case 7:
                        ReadExtension();
                        break;
                    case 999:
                        _reader.ReadInt32();
                        // Names and labels are decoded once the encoding is known.
                        ApplyLongNames();
                        JoinVeryLongStrings(rawNames, rawLabels);
                        for (int i = 0; i < _variables.Count; i++)
                        {
                            if (_variables[i].Name == null)
                                _variables[i].Name = Decode(rawNames[i]).TrimEnd();
                            _variables[i].Label = rawLabels[i] == null ? null : Decode(rawLabels[i]);
                        }
                        return;
                    default:
                        throw new InvalidDataException("Unknown dictionary record type " + recordType + ".");
                }
            }
        }

        private void ReadVariableRecord(List<byte[]> rawNames, List<byte[]> rawLabels)
        {
            int type = _reader.ReadInt32();
            bool hasLabel = _reader.ReadInt32() == 1;
            int missingCount = _reader.ReadInt32();
            _reader.ReadInt32(); // print format
            int write = _reader.ReadInt32();
            byte[] name = _reader.ReadBytes(8);
            byte[] label = null;
            if (hasLabel)
            {
                int length = _reader.ReadInt32();
                label = _reader.ReadBytes(length);
                _reader.ReadBytes((4 - length % 4) % 4);
            }

            var missing = new double[Math.Abs(missingCount)];
            for (int i = 0; i < missing.Length; i++)
                missing[i] = _reader.ReadDouble();

            if (type == -1)
            {
                _elements.Add(null);
                return;
            }

            var variable = new Variable
            {
                Index = _variables.Count,
                Type = type == 0 ? DataType.Numeric : DataType.Text,
                TextWidth = type,
                Width = type,
                WriteFormat = new OutputFormat((FormatType)((write >> 16) & 0xFF), (write >> 8) & 0xFF, write & 0xFF),
                MissingValueType = (MissingValueType)missingCount,
                ShortName = Encoding.ASCII.GetString(name).TrimEnd()
            };
            Array.Copy(missing, variable.MissingValues, Math.Min(3, missing.Length));
            _variables.Add(variable);
            _elements.Add(variable);
            rawNames.Add(name);
            rawLabels.Add(label);
        }

        private List<KeyValuePair<double, byte[]>> ReadValueLabels()
        {
            var labels = new List<KeyValuePair<double, byte[]>>();
            int count = _reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                double value = _reader.ReadDouble();
                int length = _reader.ReadByte();
                labels.Add(new KeyValuePair<double, byte[]>(value, _reader.ReadBytes(length)));
                _reader.ReadBytes((8 - (length + 1) % 8) % 8);
            }

            return labels;
        }

        private void ReadExtension()
        {
            int subtype = _reader.ReadInt32();
            int size = _reader.ReadInt32();
            int count = _reader.ReadInt32();
            byte[] data = _reader.ReadBytes(size * count);
            if (subtype == 3 && !_encodingGiven && data.Length >= 32)
            {
                // Machine integer info: the eighth integer is the character code (code page).
                int codePage = BitConverter.ToInt32(data, 28);
                _encoding = GetEncoding(() => Encoding.GetEncoding(codePage == 2 || codePage == 3 ? 1252 : codePage));
            }
            else if (subtype == 20)
            {
                string name = Encoding.ASCII.GetString(data);
                _encoding = GetEncoding(() => Encoding.GetEncoding(name));
                _encodingGiven = true;
            }
            else if (subtype == 13)
            {
                _longNames = data;
            }
            else if (subtype == 14)
            {
                _veryLongStrings = data;
            }
        }

        /// <summary>"SHORT=Long name" pairs separated by tabs.</summary>
        private void ApplyLongNames()
        {
            if (_longNames != null)
            {
                foreach (string pair in Decode(_longNames).Split('\t'))
                {
                    int equals = pair.IndexOf('=');
                    if (equals <= 0)
                        continue;
                    string shortName = pair.Substring(0, equals);
                    Variable variable = _variables.FirstOrDefault(v => string.Equals(v.ShortName, shortName, StringComparison.OrdinalIgnoreCase));
                    if (variable != null)
                        variable.Name = pair.Substring(equals + 1);
                }
            }
        }

        /// <summary>
        /// "SHORT=00300" pairs, each ended by a NUL and a tab: a string wider than 255 bytes is stored
        /// as segments, the named variable and those that follow it, one for every 252 bytes of its
        /// width. The later segments leave the variable list and their text joins the first's.
        /// </summary>
        private void JoinVeryLongStrings(List<byte[]> rawNames, List<byte[]> rawLabels)
        {
            if (_veryLongStrings == null)
                return;

            foreach (string pair in Encoding.ASCII.GetString(_veryLongStrings).Split(new[] { '\0', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                Variable variable = equals <= 0 ? null : _variables.FirstOrDefault(v => v.ShortName == pair.Substring(0, equals));
                if (variable == null)
                    continue;
                int width = int.Parse(pair.Substring(equals + 1), System.Globalization.CultureInfo.InvariantCulture);
                int segments = (width + 251) / 252;
                for (int i = 1; i < segments; i++)
                    _variables[variable.Index + i].Owner = variable;
                _variables.RemoveRange(variable.Index + 1, segments - 1);
                rawNames.RemoveRange(variable.Index + 1, segments - 1);
                rawLabels.RemoveRange(variable.Index + 1, segments - 1);
                variable.Width = width;
                variable.WriteFormat = new OutputFormat(FormatType.A, width, 0);
                for (int i = 0; i < _variables.Count; i++)
                    _variables[i].Index = i;
            }
        }

        private Encoding GetEncoding(Func<Encoding> create)
        {
            try
            {
                return create();
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
            {
                return _encoding;
            }
        }

        private string Decode(byte[] bytes)
        {
            return _encoding.GetString(bytes);
        }

        private void ReadData()
        {
            var reader = _compression == 1 ? new Func<byte[]>(new CompressedElements(_reader, _bias).Next) : ReadRawElement;
            var textVariables = _variables.Where(v => v.Type == DataType.Text).ToList();
            for (int row = 0; _caseCount < 0 || row < _caseCount; row++)
            {
                var values = new object[_variables.Count];
                for (int element = 0; element < _elements.Count;)
                {
                    Variable variable = _elements[element];
                    byte[] first = reader();
                    if (first == null)
                    {
                        if (element == 0)
                            return;
                        throw new InvalidDataException("The data end in the middle of a case.");
                    }

                    if (variable.Type == DataType.Numeric)
                    {
                        double value = BitConverter.ToDouble(first, 0);
                        values[variable.Index] = value == SystemMissing || IsUserMissing(variable, value) ? (object)null : value;
                        element++;
                        continue;
                    }

                    // A segment of a very long string adds its bytes to the first segment's.
                    int chunks = (variable.TextWidth + 7) / 8;
                    var segment = new List<byte>(first);
                    for (int i = 1; i < chunks; i++)
                        segment.AddRange(reader());
                    Variable owner = variable.Owner ?? variable;
                    var text = values[owner.Index] as List<byte> ?? new List<byte>();
                    text.AddRange(segment.Take(variable.TextWidth));
                    values[owner.Index] = text;
                    element += chunks;
                }

                foreach (Variable variable in textVariables)
                    values[variable.Index] = Decode(((List<byte>)values[variable.Index]).Take(variable.Width).ToArray()).TrimEnd(' ', '\0');
                _records.Add(new Record(values));
            }
        }

        private static bool IsUserMissing(Variable variable, double value)
        {
            double[] missing = variable.MissingValues;
            switch (variable.MissingValueType)
            {
                case MissingValueType.Range:
                    return value >= missing[0] && value <= missing[1];
                case MissingValueType.RangeAndDiscrete:
                    return value >= missing[0] && value <= missing[1] || value == missing[2];
                default:
                    return Array.IndexOf(missing, value, 0, (int)variable.MissingValueType) >= 0;
            }
        }

        private byte[] ReadRawElement()
        {
            byte[] element = _reader.ReadBytes(8);
            return element.Length == 8 ? element : null;
        }

        /// <summary>Bytecode compression: blocks of eight command bytes, each followed by the raw elements they ask for.</summary>
        private sealed class CompressedElements
        {
            private static readonly byte[] Spaces = Encoding.ASCII.GetBytes("        ");
            private readonly BinaryReader _reader;
            private readonly double _bias;
            private byte[] _commands = new byte[0];
            private int _next;
            private bool _ended;

            public CompressedElements(BinaryReader reader, double bias)
            {
                _reader = reader;
                _bias = bias;
            }

            public byte[] Next()
            {
                while (!_ended)
                {
                    if (_next >= _commands.Length)
                    {
                        _commands = _reader.ReadBytes(8);
                        _next = 0;
                        if (_commands.Length < 8)
                        {
                            _ended = true;
                            return null;
                        }
                    }

                    byte code = _commands[_next++];
                    switch (code)
                    {
                        case 0:
                            continue;
                        case 252:
                            _ended = true;
                            return null;
                        case 253:
                            return _reader.ReadBytes(8);
                        case 254:
                            return Spaces;
                        case 255:
                            return BitConverter.GetBytes(SystemMissing);
                        default:
                            return BitConverter.GetBytes(code - _bias);
                    }
                }

                return null;
            }
        }
    }
}
