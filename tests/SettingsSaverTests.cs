using System.Collections.Generic;
using System.Linq;
using DeviceStandIn;
using Obtanix.DataAccess;
using Obtanix.Settings;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Xunit;

namespace Tests
{
    public class SettingsSaverTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so changes to these fields stay within one
        /// test.
        /// </summary>
        private readonly Device _device = new Device();
        private readonly List<object> _parameters = new List<object>();
        private readonly List<object> _arrays = new List<object>();
        private readonly List<object> _lookupTables = new List<object>();
        private readonly List<object> _logicManagers = new List<object>();
        private readonly List<object> _structures = new List<object>();
        private readonly Dictionary<string, bool> _saved = new Dictionary<string, bool>();
        private readonly TuneableListSettingsFile _file = new TuneableListSettingsFile("saved.tc");

        public SettingsSaverTests()
        {
            var where = new CommunicationProperties("C1", "Pump", null);
            _device.Values["Pump.Gain"] = new TextValue("1.5");
            _device.Values["Pump.Word"] = new TextValue("10");
            // The bit field has its own value on the device, read apart from Pump.Word's "10".
            _device.Values["Pump.Word.Bits"] = new TextValue("1");
            _device.Values["Pump.Setup"] = new TextValue("7 8 9");
            _device.Values["Pump.Curve"] = new TextValue("1 2 3");
            _device.Values["Pump.Table.Output"] = new TextValue("5 6");
            _device.Values["Pump.Logic"] = new TextValue("RUN");

            _parameters.Add(new DeviceValue(_device, new ParameterDescriptor("Pump.Gain", where, 0, AccessType.ReadWrite, false, new FloatDescriptor(), null, null, null)));
            _parameters.Add(new DeviceValue(_device, new ParameterDescriptor("Pump.Word", where, 0, AccessType.ReadWrite, false, new IntegerDescriptor(16, false), null, null, null)));
            _parameters.Add(new DeviceValue(_device, new ParameterDescriptor("Pump.Word.Bits", where, 1, AccessType.ReadWrite, false, new BitFieldDescriptor(2), null, null, null)));
            // The device has no value for Pump.Missing, so its read fails: it is false in _saved,
            // absent from the file, and ReadFailed is set.
            _parameters.Add(new DeviceValue(_device, new ParameterDescriptor("Pump.Missing", where, 0, AccessType.ReadWrite, false, new FloatDescriptor(), null, null, null)));
            var setupDescriptor = new StructureParameterDescriptor("Pump.Setup", where, null);
            var setup = new StructureParameter(setupDescriptor, new DeviceValue(_device, setupDescriptor));
            _structures.Add(setup);
            // The field at index 1 is read through its structure, so its value is the second of
            // the space-separated values "7 8 9", which is "8".
            _parameters.Add(new StructureFieldParameter(new ParameterDescriptor("Pump.Setup.Second", where, 1, AccessType.ReadWrite, false, new FloatDescriptor(), null, null, null), setup));
            var curve = new ArrayDescriptor(new FloatDescriptor(), 4, null);
            _arrays.Add(new DeviceValue(_device, new ParameterDescriptor("Pump.Curve", where, 0, AccessType.ReadWrite, false, curve, null, null, null)));
            var output = new ParameterDescriptor("Pump.Table.Output", where, 0, AccessType.ReadWrite, false, curve, null, null, null);
            // Reported to the callback under the table's name, Pump.Table, but written to the file
            // under its output's name, Pump.Table.Output.
            _lookupTables.Add(new LookupTableParameter(new LookupTableDescriptor("Pump.Table", output), new DeviceValue(_device, output)));
            _logicManagers.Add(new DeviceLogicManager(_device, new LogicManagerDescriptor("Pump.Logic", where)));
        }

        private SettingsSaver Saver()
        {
            return new SettingsSaver(_parameters, _arrays, _lookupTables, _logicManagers, _structures, _device, _device) { File = _file };
        }

        private void SaveAll(SettingsSaver saver)
        {
            int steps = 0;
            // _saved.Add throws on a name reported twice, so each parameter may be reported only
            // once.
            while (saver.SaveNextSetting((succeeded, name) => _saved.Add(name.ToString(), succeeded)))
            {
                // Caps the loop at 100 steps, which fails a saver that never reports it is done.
                Assert.True(++steps < 100);
            }
        }

        [Fact]
        public void SaveNextSettingSavesEveryKindOfParameter()
        {
            SettingsSaver saver = Saver();
            SaveAll(saver);
            Assert.Equal(new Dictionary<string, bool>
            {
                ["Pump.Gain"] = true, ["Pump.Word"] = true, ["Pump.Missing"] = false, ["Pump.Setup"] = true, ["Pump.Setup.Second"] = true,
                ["Pump.Word.Bits"] = true, ["Pump.Curve"] = true, ["Pump.Table"] = true, ["Pump.Logic"] = true,
            }, _saved);
            // The one missing value is enough to make ReadFailed true, even though every other
            // read succeeds.
            Assert.True(saver.ReadFailed);
            Assert.IsType<StructureParameter>(_file.Settings["Pump.Setup"]);
            var expected = new Dictionary<string, string>
            {
                ["Pump.Gain"] = "1.5", ["Pump.Word"] = "10", ["Pump.Setup"] = "7 8 9", ["Pump.Setup.Second"] = "8", ["Pump.Word.Bits"] = "1",
                ["Pump.Curve"] = "1 2 3", ["Pump.Table.Output"] = "5 6", ["Pump.Logic"] = "RUN",
            };
            // Keys are compared in order: Gain and Word, the structure and its field, then the bit
            // field, then the array, the lookup table output and the logic manager. The bit field
            // comes after Pump.Setup.Second even though it is listed before it in _parameters.
            Assert.Equal(expected.Keys, _file.Settings.Keys.Select(name => name.ToString()));
            foreach (KeyValuePair<string, string> setting in expected)
            {
                Assert.Equal(setting.Value, TuneableListSettingsFileTests.Value(_file, setting.Key));
            }
        }

        [Fact]
        public void AGroupFilterSavesOnlyTheGroupsParameters()
        {
            SettingsSaver saver = Saver();
            // The filter covers one basic parameter and the logic manager; nothing else is
            // reported or written.
            saver.SaveSettingsGroups = new[] { new GroupDescriptor("Tuning", new ParameterName[] { "Pump.Gain", "Pump.Logic" }) };
            SaveAll(saver);

            Assert.Equal(new[] { "Pump.Gain", "Pump.Logic" }, _saved.Keys);
            Assert.Equal(new[] { "Pump.Gain", "Pump.Logic" }, _file.Settings.Keys.Select(name => name.ToString()));
            // Pump.Missing is outside the group, so no read fails.
            Assert.False(saver.ReadFailed);
        }

        [Fact]
        public void ADisconnectedSessionSavesNothing()
        {
            // With the device disconnected, the first call returns false and writes nothing.
            _device.IsConnected = false;
            Assert.False(Saver().SaveNextSetting((succeeded, name) => _saved.Add(name.ToString(), succeeded)));
            Assert.Empty(_file.Settings);
        }

        [Fact]
        public void AbortStopsBasicStructureAndLookupTableReads()
        {
            // Arrays are removed, so the held reads are only basic, structure and lookup table
            // ones.
            _arrays.Clear();
            // Reads stay unanswered until AnswerHeldReads is called. That happens only after
            // Abort, so these late answers must leave no callback and no setting.
            _device.HoldsReads = true;
            void SaveOnceThenAbort()
            {
                SettingsSaver saver = Saver();
                Assert.True(saver.SaveNextSetting((succeeded, name) => _saved.Add(name.ToString(), succeeded)));
                saver.Abort();
                _device.AnswerHeldReads();
            }

            // The first save holds the basic and structure reads; with neither, the lookup table read.
            SaveOnceThenAbort();
            Assert.Empty(_saved);
            Assert.Empty(_file.Settings);

            _parameters.Clear();
            _structures.Clear();
            SaveOnceThenAbort();
            Assert.Empty(_saved);
            Assert.False(_file.SettingExists("Pump.Table.Output"));
        }
    }
}
