/*
 * Checks BitFieldWriteConstraint, which accepts a bit-field value only when it parses as a number,
 * lies inside the descriptor's minimum and maximum as each limit's Inclusive flag says, and fits
 * in the field's bits. Its ToString shows the limits and marks exclusive ones with > and <.
 */
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Xunit;

namespace Tests
{
    public class BitFieldWriteConstraintTests
    {
        /// <summary>
        /// Every call gives a 4-bit field at bit 2 with limits 2 and 12, changing only whether each
        /// limit is inclusive, so one set of inputs tests both boundary rules.
        /// </summary>
        private static BitFieldWriteConstraint Constraint(bool minimumInclusive, bool maximumInclusive)
        {
            return new BitFieldWriteConstraint(new ParameterDescriptor("Pump.Word.Bits", new CommunicationProperties(null, null, null), 2, AccessType.ReadWrite, false,
                new BitFieldDescriptor(4), new RangeLimitDescriptor(minimumInclusive, new TextValue("2")), new RangeLimitDescriptor(maximumInclusive, new TextValue("12")), null));
        }

        [Fact]
        public void IsValidTakesValuesInsideTheLimitsThatFitTheBits()
        {
            BitFieldWriteConstraint inclusive = Constraint(true, true);
            Assert.True(inclusive.IsValid(new TextValue("2")));
            Assert.True(inclusive.IsValid(new TextValue("12")));
            // 1 and 13 fall just outside the limits and "abc" does not parse, so each is refused.
            Assert.False(inclusive.IsValid(new TextValue("1")));
            Assert.False(inclusive.IsValid(new TextValue("13")));
            Assert.False(inclusive.IsValid(new TextValue("abc")));
            Assert.Equal("Min: 2, Max: 12", inclusive.ToString());

            BitFieldWriteConstraint exclusive = Constraint(false, false);
            // With exclusive limits the ends 2 and 12 are refused, while 11, one below the
            // maximum, is taken.
            Assert.False(exclusive.IsValid(new TextValue("2")));
            Assert.False(exclusive.IsValid(new TextValue("12")));
            Assert.True(exclusive.IsValid(new TextValue("11")));
            Assert.Equal("Min: > 2, Max: < 12", exclusive.ToString());
        }

        [Fact]
        public void IsValidRefusesAValueWiderThanTheBits()
        {
            // Limits of 0 and 100 let the width check act alone: four bits hold at most 15 (binary
            // 1111), so 16 is refused even though it lies under the maximum.
            var descriptor = new ParameterDescriptor("Pump.Word.Bits", new CommunicationProperties(null, null, null), 0, AccessType.ReadWrite, false,
                new BitFieldDescriptor(4), new RangeLimitDescriptor(true, new TextValue("0")), new RangeLimitDescriptor(true, new TextValue("100")), null);

            Assert.True(new BitFieldWriteConstraint(descriptor).IsValid(new TextValue("15")));
            Assert.False(new BitFieldWriteConstraint(descriptor).IsValid(new TextValue("16")));
        }
    }
}
