/*
 * Tests TuneableListSettingsFile against tab-separated .tc files written to temporary paths. The
 * header yields a SID specification and version, and ReadAsync turns each data row into a dotted
 * setting name while collecting the rows it cannot parse. The public helpers write the text, read
 * it back, and pull a setting's text value.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Obtanix.DataAccess;
using Obtanix.Settings;
using Obtanix.Sid;
using Xunit;

namespace Tests
{
    public class TuneableListSettingsFileTests
    {
        /// <summary>
        /// Four lines: the format line, two specification lines, and the tab-separated column
        /// header that ReadAsync expects before any data.
        /// </summary>
        public const string Header = "Control Assistant Tunable Configuration File Version 2.0\nCTRL7\nOPT\nMode\tCategory\tBlock Name\tField Name\tType\tCurrent\tInitial\tLow\tHigh\n";

        /// <summary>
        /// Writes a .tc file; "|" stands for a tab.
        /// </summary>
        public static string WriteFile(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text.Replace('|', '\t'));
            return path;
        }

        public static async Task<TuneableListSettingsFile> ReadAsync(string text)
        {
            var file = new TuneableListSettingsFile(WriteFile(text));
            await file.ReadAsync(null);
            return file;
        }

        public static string Value(SettingsFile file, string name)
        {
            IParameter setting = file.Settings[name];
            // Structure parameters and basic or array parameters expose TextValue through
            // different types; the null-conditional keeps a setting with no value from throwing.
            return (setting is StructureParameter structure ? structure.TextValue : ((IBasicOrArrayParameter)setting).TextValue)?.ToString();
        }

        [Fact]
        public void ReadHeaderGivesTheSidSpecificationAndItsVersion()
        {
            var file = new TuneableListSettingsFile(WriteFile(Header));
            Assert.Equal(7, file.Version);
            // The digits in the first specification line give Version 7, and both specification
            // lines are joined with a space. Both values are read without calling ReadAsync.
            Assert.Equal("CTRL7 OPT", file.SidSpecification);

            var noDigits = new TuneableListSettingsFile(WriteFile("Control Assistant Tunable Configuration File Version 2.0\nCTRL\n"));
            // With no digits in the specification the version falls back to 0.
            Assert.Equal(0, noDigits.Version);
            Assert.Equal("CTRL", noDigits.SidSpecification);
        }

        [Fact]
        public async Task ReadAsyncReadsEveryTypeAndRecordsBadRows()
        {
            // Every row starts with an empty Mode column, and the name joins the non-empty
            // Category, Block and Field columns; for example, an empty Category gives "Site.Name".
            // "(null)" stands for an absent value. An [a] row is followed by [c] rows holding the
            // current values and an [i] row holding the initial values. For Points, (0,1) and
            // (2,3) give the current value "0 1 2 3", and (0,0) gives the initial value "0 0".
            TuneableListSettingsFile file = await ReadAsync(Header +
                "|Pump|Control|Gain|A|1.5|1.0|0|10\n" +
                "|Pump|Control|On|B|1|0\n" +
                "|Pump|Control|Mode|I|-3|(null)|-10|10\n" +
                "|Pump|Control|Count|UI4|7\n" +
                "||Site|Name|C|North|(null)|(null)|(null)\n" +
                "|Pump|Timer|Start|T|2026-01-02 03:04:05\n" +
                "|Pump|Curve|Points|[a]|4\n" +
                "[c]|(0,1)\n" +
                "[c]|(2,3)\n" +
                "[i]|(0,0)\n" +
                "|Pump|Control|Ratio|X|1\n" +
                "|Pump|Short\n" +
                "|Pump|Curve|Bad|[a]|2\n" +
                "[c]|(x,1)\n" +
                "|Pump|Control|After|A|2\n" +
                "|Pump|Control|Big|UI4|-1\n");

            Assert.Equal(new[] { "Pump.Control.Gain", "Pump.Control.On", "Pump.Control.Mode", "Pump.Control.Count", "Site.Name", "Pump.Timer.Start", "Pump.Curve.Points", "Pump.Control.After" },
                file.Settings.Keys.Select(name => name.ToString()));
            Assert.Equal(new[] { "1.5", "1", "-3", "7", "North", "2026-01-02 03:04:05", "0 1 2 3", "2" },
                file.Settings.Keys.Select(name => Value(file, name.ToString())));

            var gain = (IBasicOrArrayParameter)file.Settings["Pump.Control.Gain"];
            Assert.Equal(new[] { "1.0", "0", "10" }, new[] { gain.Descriptor.InitialValue, gain.Descriptor.Minimum.ConstantValue, gain.Descriptor.Maximum.ConstantValue }.Select(value => value.ToString()));
            var count = (IBasicOrArrayParameter)file.Settings["Pump.Control.Count"];
            Assert.Null(count.Descriptor.InitialValue);
            // A UI4 row with no bounds still gets the largest unsigned 32-bit value as its
            // maximum, and its initial value stays null.
            Assert.Equal("4294967295", count.Descriptor.Maximum.ConstantValue.ToString());
            Assert.Equal("0 0", ((IBasicOrArrayParameter)file.Settings["Pump.Curve.Points"]).Descriptor.InitialValue.ToString());

            string[] errors = file.ParsingErrors.ToArray();
            // Counting the four header lines, the unsupported type X sits on the fifteenth line of
            // the file and the truncated row on the sixteenth. Bad, with its unparsable element,
            // and Big, a negative UI4, are both left out, while After still loads.
            Assert.Equal(4, errors.Length);
            Assert.Equal("Invalid line in file at line number 15 : Type X not supported", errors[0]);
            Assert.Equal("Invalid line in file at line number 16", errors[1]);
            Assert.StartsWith("Invalid line in file at line number 19 : ", errors[2]);
            Assert.StartsWith("Invalid line in file at line number 20 : ", errors[3]);
            // Loading settings from disk does not count as a change.
            Assert.False(file.IsChanged);
        }

        [Fact]
        public async Task AFileWithoutTheFormatLineOrTheColumnHeaderIsRefused()
        {
            Assert.Throws<FormatException>(() => new TuneableListSettingsFile(WriteFile("Some other file\nCTRL7\n")).ReadHeader());
            // Here the column header is missing, so a data row sits where ReadAsync expects it and
            // the read is refused.
            await Assert.ThrowsAsync<FormatException>(() => new TuneableListSettingsFile(WriteFile("Control Assistant Tunable Configuration File Version 2.0\nCTRL7\n|Pump|Control|Gain|A|1.5\n")).ReadAsync(null));
        }
    }
}
