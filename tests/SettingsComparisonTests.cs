/*
 * Tests BasicParameterNameDifference, which pairs a parameter descriptor with a value and a file
 * name. The tests cover the value it shows, whether another difference's value parses as its own
 * data type, and how MapValue writes a bit field and its base into a SettingsFile using
 * descriptors from a SidDocument.
 */
using System;
using System.Threading.Tasks;
using Obtanix.DataAccess;
using Obtanix.Settings;
using Obtanix.Settings.SettingsComparison;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Xunit;

namespace Tests
{
    public class SettingsComparisonTests
    {
        /// <summary>
        /// Gives a descriptor with no limits and no device address; the optional arguments set
        /// hidden, the initial value and the index, which for a bit field is its first bit.
        /// </summary>
        private static ParameterDescriptor Descriptor(string name, IDataTypeDescriptor dataType, bool isHidden = false, string initialValue = null, int index = 0)
        {
            return new ParameterDescriptor(name, new CommunicationProperties(null, null, null), index, AccessType.ReadWrite, isHidden, dataType, null, null,
                initialValue == null ? null : new TextValue(initialValue));
        }

        [Fact]
        public void DisplayValueHidesArraysAndHiddenParameters()
        {
            var value = new TextValue("1 2");
            // An array shows the marker "<Array>" in place of its elements.
            Assert.Equal("<Array>", new BasicParameterNameDifference(Descriptor("Pump.Curve", new ArrayDescriptor(new FloatDescriptor(), 2, null)), value, "B.tc").DisplayValue.ToString());
            // A hidden parameter shows the shared HiddenParamValue object itself, whatever its
            // value.
            Assert.Same(BaseNameDifference.HiddenParamValue, new BasicParameterNameDifference(Descriptor("Pump.Key", new FloatDescriptor(), isHidden: true), value, "B.tc").DisplayValue);
            // Any other parameter shows the very TextValue it was given.
            Assert.Same(value, new BasicParameterNameDifference(Descriptor("Pump.Name", new StringDescriptor(System.Text.Encoding.ASCII, 8)), value, "B.tc").DisplayValue);
        }

        [Fact]
        public void CanMapOnlyAValueTheTypeParses()
        {
            // A signed 8-bit integer takes whole numbers from -128 to 127. Only the other
            // difference's value is tested against it, not that difference's float type: "-128" is
            // the lowest value, "128" is one too many and "1.5" is not whole.
            var gain = new BasicParameterNameDifference(Descriptor("Pump.Gain", new IntegerDescriptor(8, true)), new TextValue("1"), "B.tc");

            Assert.True(gain.CanMap(new BasicParameterNameDifference(Descriptor("Pump.Other", new FloatDescriptor()), new TextValue("-128"), "A.tc")));
            Assert.False(gain.CanMap(new BasicParameterNameDifference(Descriptor("Pump.Other", new FloatDescriptor()), new TextValue("128"), "A.tc")));
            Assert.False(gain.CanMap(new BasicParameterNameDifference(Descriptor("Pump.Other", new FloatDescriptor()), new TextValue("1.5"), "A.tc")));
        }

        [Fact]
        public async Task MapValueAddsABitFieldIntoItsBaseTakenFromTheSidDocument()
        {
            // The file starts with one setting, Pump.Control.Gain at 1.5, and no Pump.Word.
            SettingsFile file = await TuneableListSettingsFileTests.ReadAsync(TuneableListSettingsFileTests.Header + "|Pump|Control|Gain|A|1.5\n");
            ParameterDescriptor word = Descriptor("Pump.Word", new IntegerDescriptor(16, false), initialValue: "1");
            ParameterDescriptor bits = Descriptor("Pump.Word.Bits", new BitFieldDescriptor(2), index: 2);
            var sidDocument = new SidDocument(new[] { word, bits });
            var difference = new BasicParameterNameDifference(bits, new TextValue("3"), "A.tc");

            // The bit field's base is not in the file yet, so this way of adding the field throws;
            // MapValue must take the base from the SID document instead.
            Assert.Throws<InvalidOperationException>(() => file.AddDerivedSettingWithExistingBaseParameter(bits));
            IParameter setting = difference.MapValue(difference, file, sidDocument);

            Assert.Equal("3", ((IBasicOrArrayParameter)setting).TextValue.ToString());
            // Pump.Word starts from its initial value of 1 in the SID document. Placing 3 at bit 2
            // adds 3 × 4 = 12, giving 13.
            Assert.Equal("13", TuneableListSettingsFileTests.Value(file, "Pump.Word"));
            // The setting already in the file is kept.
            Assert.Equal("1.5", TuneableListSettingsFileTests.Value(file, "Pump.Control.Gain"));
        }
    }
}
