using System.Globalization;
using System.Text;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    /// <summary>
    /// This class represents a constraint to dictate valid writes for bit fields
    /// </summary>
    public class BitFieldWriteConstraint : IWriteConstraint
    {
        /// <summary>
        /// Every member reads limits and data type from this descriptor on each call, so changes to
        /// it are seen immediately.
        /// </summary>
        private ParameterDescriptor _descriptor;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="descriptor">Parameter descriptor</param>
        public BitFieldWriteConstraint(ParameterDescriptor descriptor)
        {
            _descriptor = descriptor;
        }

        /// <summary>
        /// Disposes rules.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Lower boundary
        /// </summary>
        public TextValue Minimum => _descriptor.Minimum.ConstantValue;

        /// <summary>
        /// Upper boundary
        /// </summary>
        public TextValue Maximum => _descriptor.Maximum.ConstantValue;

        /// <summary>
        /// Returns a string identifying the constraint
        /// </summary>
        /// <param name="numberFormat">Number format string</param>
        /// <param name="cultureInfo">Culture information.</param>
        /// <returns>Returns a string identifying the constraint</returns>
        public string ToString(string numberFormat, CultureInfo cultureInfo)
        {
            // The format and culture are ignored; the text is the same as the parameterless
            // overload.
            return ToString();
        }

        /// <summary>
        /// Returns a string identifying the constraint
        /// </summary>
        /// <returns>Returns a string identifying the constraint</returns>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            // An exclusive lower bound is shown with a leading "> ", e.g. "Min: > 0, Max: 15" when
            // the minimum 0 is exclusive and the maximum 15 inclusive.
            builder.Append("Min: " + (_descriptor.Minimum.Inclusive ? string.Empty : "> "));
            builder.Append(_descriptor.Minimum.ConstantValue.ToString());
            builder.Append(", Max: ");
            builder.Append(_descriptor.Maximum.Inclusive ? string.Empty : "< ");
            builder.Append(_descriptor.Maximum.ConstantValue.ToString());
            return builder.ToString();
        }

        /// <summary>
        /// Checks if value is valid with the given constraint
        /// </summary>
        /// <param name="value">Text value to validate</param>
        /// <returns>Returns true if the value is valid based on the bit field constraint otherwise false is returned.</returns>
        public bool IsValid(TextValue value)
        {
            // The cast throws InvalidCastException when the descriptor's data type is not a bit
            // field, so this constraint must only be attached to bit-field parameters.
            IBitFieldDataTypeDescriptor bitField = (IBitFieldDataTypeDescriptor)_descriptor.DataTypeDescriptor;
            // The limit objects are passed whole rather than their constant values, so the data
            // type descriptor also sees whether each bound is inclusive.
            return bitField.IsValidValue(value, _descriptor.Minimum, _descriptor.Maximum);
        }

        /// <summary>
        /// Checks if ready to write
        /// </summary>
        public bool IsReady()
        {
            return true;
        }

        /// <summary>
        /// Notifies write constraint is ready to write.
        /// </summary>
        public event WriteConstraintReadyDelegate WriteConstraintReady
        {
            // Handlers are discarded and the event is never raised, because IsReady always returns
            // true.
            add
            {
            }
            remove
            {
            }
        }
    }
}
