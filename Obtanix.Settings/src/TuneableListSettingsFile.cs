/*
 * Reads a tab-delimited tunable configuration file into the settings held by the SettingsFile base
 * class. ReadHeader checks the format line and builds SidSpecification from the mode and option
 * lines. ReadAsync then skips to the column header row and turns each later row into a
 * ParameterDescriptor and value, which it passes to BuildSetting. An array row is followed by
 * continuation rows of current and initial points, which are joined into one space-separated
 * value. Bad rows are recorded in ParsingErrors and skipped, so they do not end the read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Settings
{
    public class TuneableListSettingsFile : SettingsFile
    {
        public const string TuneableListFileExt = ".tc";

        private const string SupportedFileFormat = "Control Assistant Tunable Configuration File Version 2.0";

        /// <summary>
        /// Codes found in the Type column; GetDataType maps each of them to a data type descriptor.
        /// </summary>
        private const string tcFileAnalogType = "A";
        private const string tcFileBooleanType = "B";
        private const string tcFileIntegerType = "I";
        private const string tcFileUnsignedIntegerType = "UI4";
        private const string tcFileTimerType = "T";
        private const string tcFileStringType = "C";
        private const string tcFileAnalogArrayType = "[a]";
        private const string tcFileStructType = "[b]";

        /// <summary>
        /// Markers in the first column of the continuation rows that follow an array row; they hold
        /// current and initial points.
        /// </summary>
        private const string tcFileCurveArrayCurrentValue = "[c]";
        private const string tcFileCurveArrayInitialValue = "[i]";

        /// <summary>
        /// Written for an absent value and treated like an empty field everywhere it is checked.
        /// </summary>
        private const string tcFileNullValue = "(null)";

        /// <summary>
        /// Rows with fewer fields are rejected before indexing. The Initial, Low and High columns
        /// are optional: a row that lacks them reads them as empty.
        /// </summary>
        private const int MinimumSettingsProperties = 6;

        /// <summary>
        /// Column positions within a settings row; column 0 holds the mode and is not read.
        /// </summary>
        private const int CategoryNameIndex = 1;
        private const int BlockNameIndex = 2;
        private const int FieldNameIndex = 3;
        private const int DataTypeIndex = 4;
        private const int ValueIndex = 5;
        private const int InitialValueIndex = 6;
        private const int MinimumValueIndex = 7;
        private const int MaximumValueIndex = 8;

        /// <summary>
        /// A row must match this exactly to count as the column header; its length of nine is also
        /// the length every row is padded to.
        /// </summary>
        private static string[] ExpectedSettingsHeaderStrings = new string[]
        {
            "Mode", "Category", "Block Name", "Field Name", "Type", "Current", "Initial", "Low", "High"
        };

        private readonly string _tcFilePath;
        private List<string> _parsingErrors = new List<string>();
        private bool _headerRead;

        public TuneableListSettingsFile(string filePath) : base(filePath)
        {
            _tcFilePath = filePath;
        }

        public IEnumerable<string> ParsingErrors => _parsingErrors;

        /// <summary>
        /// The first line must hold only the supported format text, or FormatException is thrown.
        /// The mode and option are then joined with a space. A missing mode gives an empty string,
        /// and an option line with more than one field is ignored.
        /// </summary>
        public override void ReadHeader()
        {
            string modeAndOption = null;
            using (var reader = new DelimitedTextReader(_tcFilePath, '\t'))
            {
                string[] text = reader.GetDelimitedStrings();
                if (text == null || text.Length != 1 || !text[0].Equals(SupportedFileFormat))
                {
                    throw new FormatException("File format not supported");
                }

                string[] modes = reader.GetDelimitedStrings();
                modeAndOption = (modes == null || modes.Length == 0) ? string.Empty : modes[0];
                string[] options = reader.GetDelimitedStrings();
                if (options != null && options.Length == 1)
                {
                    modeAndOption += " " + options[0];
                }
            }

            SidSpecification = modeAndOption;
            _headerRead = true;
        }

        public override int Version
        {
            get
            {
                // Reads the header on first use before asking the base class for the version.
                if (!_headerRead)
                {
                    ReadHeader();
                }

                return base.Version;
            }
        }

        /// <summary>
        /// Runs on a thread-pool task. A row with too few fields, an unknown type or a value that
        /// fails to parse adds an entry to _parsingErrors, and the loop moves on. Each pass must
        /// leave currentLine on the next unread row: plain rows read it at the end, and array rows
        /// leave the first row after their continuation rows there.
        /// </summary>
        public override async Task ReadAsync(ISidDocument sidDoc)
        {
            await Task.Run(() =>
            {
                using (var reader = new DelimitedTextReader(_tcFilePath, '\t'))
                {
                    ReadSettingsHeaderLine(reader);

                    // This will be null if we're at the end of the stream
                    string[] currentLine = reader.GetDelimitedStrings();

                    while (currentLine != null)
                    {
                        // Short rows are skipped before any column index is used.
                        if (currentLine.Length < MinimumSettingsProperties)
                        {
                            _parsingErrors.Add(string.Format(
                                "Invalid line in file at line number {0}",
                                reader.CurrentFileLine));
                            currentLine = reader.GetDelimitedStrings();
                            continue;
                        }

                        // Pads the row to nine fields so the optional Initial, Low and High
                        // columns read as null; for example, a six-field row gets three null
                        // entries.
                        Array.Resize(ref currentLine, Math.Max(currentLine.Length, ExpectedSettingsHeaderStrings.Length));
                        // Keeps the row as read so the catch block can tell whether the array
                        // loops have moved currentLine on.
                        string[] settingLine = currentLine;
                        try
                        {
                            IDataTypeDescriptor dataType = GetDataType(currentLine[DataTypeIndex], currentLine[ValueIndex]);
                            if (dataType == null)
                            {
                                _parsingErrors.Add(string.Format(
                                    "Invalid line in file at line number {0} : Type {1} not supported",
                                    reader.CurrentFileLine,
                                    currentLine[DataTypeIndex]));
                                currentLine =  reader.GetDelimitedStrings();
                                continue;
                            }

                            // An empty or "(null)" limit falls back to the data type's default
                            // range limit.
                            RangeLimitDescriptor minimumRangeLimitDescriptor = GetMinimumRangeLimitDescriptor(currentLine[MinimumValueIndex], dataType);
                            RangeLimitDescriptor maximumRangeLimitDescriptor = GetMaximumRangeLimitDescriptor(currentLine[MaximumValueIndex], dataType);

                            TextValue textValue = null;
                            TextValue initialTextValue = null;

                            string name = GetParameterName(currentLine[CategoryNameIndex], currentLine[BlockNameIndex], currentLine[FieldNameIndex]);

                            // For an array row, the Current column holds the point count that
                            // GetDataType used, not a value; the values come from the rows that
                            // follow.
                            if (dataType is ArrayDescriptor arrayDataType)
                            {
                                string currentArrayValue = string.Empty;
                                string initialArrayValue = string.Empty;

                                // Collects "[c]" rows. The row that ends the loop stays in
                                // currentLine for the next check, and each point is taken from the
                                // second field of its row.
                                while ((currentLine = reader.GetDelimitedStrings()) != null && (currentLine.Length > 0 && currentLine[0].Equals(tcFileCurveArrayCurrentValue)))
                                {
                                    string singleArrayValue = FormatArrayValue(currentLine[1]);
                                    if (string.IsNullOrEmpty(currentArrayValue))
                                    {
                                        currentArrayValue = singleArrayValue;
                                    }
                                    else
                                    {
                                        currentArrayValue += " " + singleArrayValue;
                                    }
                                }

                                textValue = arrayDataType.CreateValue(currentArrayValue);

                                // Collects "[i]" rows that directly follow the current points,
                                // checking the row already in hand before reading on. For example,
                                // points "(1,2)" and "(3,4)" give "1 2 3 4".
                                while (currentLine != null && (currentLine.Length > 0 && currentLine[0].Equals(tcFileCurveArrayInitialValue)))
                                {
                                    string singleArrayValue = FormatArrayValue(currentLine[1]);
                                    if (string.IsNullOrEmpty(initialArrayValue))
                                    {
                                        initialArrayValue = singleArrayValue;
                                    }
                                    else
                                    {
                                        initialArrayValue += " " + singleArrayValue;
                                    }

                                    currentLine = reader.GetDelimitedStrings();
                                }

                                initialTextValue = arrayDataType.CreateValue(initialArrayValue);
                            }
                            else
                            {
                                textValue = GetValue(currentLine[ValueIndex], dataType);
                                // An empty or "(null)" Initial column gives no initial value.
                                initialTextValue = (String.IsNullOrEmpty(currentLine[InitialValueIndex]) || currentLine[InitialValueIndex].Equals(tcFileNullValue)) ?
                                    null :
                                    GetValue(currentLine[InitialValueIndex], dataType);
                                currentLine = reader.GetDelimitedStrings();
                            }

                            // Built with null communication properties and read-only access; the
                            // value comes from the file.
                            var descriptor = new ParameterDescriptor(
                                name,
                                new CommunicationProperties(
                                    null,
                                    null,
                                    null),
                                    0,
                                AccessType.ReadOnly,
                                false,
                                dataType,
                                minimumRangeLimitDescriptor,
                                maximumRangeLimitDescriptor,
                                initialTextValue);

                            BuildSetting(descriptor, textValue);
                        }
                        catch (Exception ex)
                        {
                            _parsingErrors.Add(string.Format(
                                "Invalid line in file at line number {0} : {1}",
                                reader.CurrentFileLine,
                                ex.Message));
                            // Advancing here keeps a bad row from being parsed again forever. When
                            // the array loops have already read on, the current line is not skipped.
                            if (currentLine == settingLine)
                            {
                                currentLine =  reader.GetDelimitedStrings();
                            }

                        }
                    }

                    ClearChanged();
                }
            });
        }

        /// <summary>
        /// Skips lines until one matches the header row, calling itself once for each skipped line;
        /// reaching the end of the file first throws FormatException.
        /// </summary>
        private void ReadSettingsHeaderLine(DelimitedTextReader reader)
        {
            string[] headerStrings = reader.GetDelimitedStrings();
            if (headerStrings == null)
            {
                throw new FormatException("Invalid file format: settings header line not found");
            }

            if (!headerStrings.SequenceEqual(ExpectedSettingsHeaderStrings))
            {
                ReadSettingsHeaderLine(reader);
            }
        }

        /// <summary>
        /// The value matters for two types. A timer whose value parses as a TimeSpan gives null,
        /// while one that throws FormatException gets WgTimeDescriptor. An analog array takes its
        /// point count from the value, so "4" gives a four-point float array. Struct and unknown
        /// codes give null.
        /// </summary>
        public static IDataTypeDescriptor GetDataType(string dataTypeString, string value)
        {
            switch (dataTypeString)
            {
                case tcFileAnalogType:
                    return new FloatDescriptor();
                case tcFileBooleanType:
                    return new BooleanDescriptor(8);
                case tcFileStringType:
                    return new StringDescriptor(System.Text.Encoding.ASCII, 256);
                case tcFileIntegerType:
                    return new IntegerDescriptor(32, true);
                case tcFileUnsignedIntegerType:
                    return new IntegerDescriptor(32, false);
                case tcFileTimerType:
                    try
                    {
                        TimeSpan.Parse(value);
                    }
                    catch (FormatException)
                    {
                        return new WgTimeDescriptor();
                    }

                    break;
                case tcFileAnalogArrayType:
                    return new ArrayDescriptor(new FloatDescriptor(), int.Parse(value), null);
                // Not Supported at this time
                case tcFileStructType:
                default:
                    break;
            }

            return null;
        }

        /// <summary>
        /// Joins the parts that are neither empty nor "(null)" with ParameterName's delimiter; for
        /// example, a "(null)" category with block B1 and field F joins only B1 and F.
        /// </summary>
        public static string GetParameterName(string categoryName, string blockName, string fieldName)
        {
            var stringsToConcatinate = new List<string>(3);

            // Like block and field, an empty or "(null)" category is left out.
            if (!string.IsNullOrEmpty(categoryName) &&
                !categoryName.Equals(tcFileNullValue))
            {
                stringsToConcatinate.Add(categoryName);
            }

            if (!string.IsNullOrEmpty(blockName) &&
                !blockName.Equals(tcFileNullValue))
            {
                stringsToConcatinate.Add(blockName);
            }

            if (!string.IsNullOrEmpty(fieldName) &&
                !fieldName.Equals(tcFileNullValue))
            {
                stringsToConcatinate.Add(fieldName);
            }

            return ParameterName.ConcatinateWithDelimiter(stringsToConcatinate.ToArray());
        }

        /// <summary>
        /// Drops the first and last characters and turns commas into spaces, so "(1.5,2,3)" gives
        /// "1.5 2 3". The input needs at least two characters.
        /// </summary>
        public static string FormatArrayValue(string fileArrayValue)
        {
            // Strip off brackets and parentheses
            string parameterArrayPoint = fileArrayValue.Substring(1, fileArrayValue.Length - 2);
            // Separate the values with spaces instead of commas
            return parameterArrayPoint.Replace(',', ' ');
        }

        public static RangeLimitDescriptor GetMinimumRangeLimitDescriptor(string minimumValue, IDataTypeDescriptor dataType)
        {
            if (string.IsNullOrEmpty(minimumValue) ||
                minimumValue.Equals(tcFileNullValue))
            {
                return dataType.DefaultMinimumRangeLimit();
            }

            return new RangeLimitDescriptor(true, GetValue(minimumValue, dataType));
        }

        public static RangeLimitDescriptor GetMaximumRangeLimitDescriptor(string maximumValue, IDataTypeDescriptor dataType)
        {
            if (string.IsNullOrEmpty(maximumValue) ||
                maximumValue.Equals(tcFileNullValue))
            {
                return dataType.DefaultMaximumRangeLimit();
            }

            return new RangeLimitDescriptor(true, GetValue(maximumValue, dataType));
        }

        /// <summary>
        /// Timer values go through DateTime.Parse before they reach the descriptor; all other
        /// values go to CreateValue as text.
        /// </summary>
        public static TextValue GetValue(string value, IDataTypeDescriptor dataType)
        {
            if (dataType is WgTimeDescriptor timerDataType)
            {
                return timerDataType.CreateValue(DateTime.Parse(value));
            }

            return dataType.CreateValue(value);
        }
    }
}
