// Replaces the maker's SID library: the data types of parameter values. Each type accepts exactly
// the text that is a value of it and throws FormatException on the rest.
using System;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Obtanix.Sid.Descriptors
{
    public interface IDataTypeDescriptor
    {
        TextValue CreateValue(string text);
        bool CanParse(TextValue value);
        RangeLimitDescriptor DefaultMinimumRangeLimit();
        RangeLimitDescriptor DefaultMaximumRangeLimit();
    }

    public interface IBitFieldDataTypeDescriptor : IDataTypeDescriptor
    {
        bool IsValidValue(TextValue value, RangeLimitDescriptor minimum, RangeLimitDescriptor maximum);
    }

    /// <summary>
    /// CanParse agrees with CreateValue. A type without a range has no default limits (null).
    /// </summary>
    public abstract class DataTypeDescriptor : IDataTypeDescriptor
    {
        public abstract TextValue CreateValue(string text);

        public bool CanParse(TextValue value)
        {
            if (value?.Text == null)
            {
                return false;
            }

            try
            {
                CreateValue(value.Text);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public virtual RangeLimitDescriptor DefaultMinimumRangeLimit()
        {
            return null;
        }

        public virtual RangeLimitDescriptor DefaultMaximumRangeLimit()
        {
            return null;
        }

        protected static RangeLimitDescriptor InclusiveLimit(object constantValue)
        {
            return new RangeLimitDescriptor(true, new TextValue(Convert.ToString(constantValue, CultureInfo.InvariantCulture)));
        }
    }

    public class FloatDescriptor : DataTypeDescriptor
    {
        public override TextValue CreateValue(string text)
        {
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || !float.IsFinite(value))
            {
                throw new FormatException(string.Format("'{0}' is not a float", text));
            }

            return new TextValue(text);
        }

        public override RangeLimitDescriptor DefaultMinimumRangeLimit()
        {
            return InclusiveLimit(float.MinValue);
        }

        public override RangeLimitDescriptor DefaultMaximumRangeLimit()
        {
            return InclusiveLimit(float.MaxValue);
        }
    }

    /// <summary>
    /// A boolean is "0" or "1", or "true" or "false" in any case.
    /// </summary>
    public class BooleanDescriptor : DataTypeDescriptor
    {
        public BooleanDescriptor(int bitSize)
        {
        }

        public override TextValue CreateValue(string text)
        {
            if (text != "0" && text != "1" && !bool.TryParse(text, out _))
            {
                throw new FormatException(string.Format("'{0}' is not a boolean", text));
            }

            return new TextValue(text);
        }

        public override RangeLimitDescriptor DefaultMinimumRangeLimit()
        {
            return InclusiveLimit(0);
        }

        public override RangeLimitDescriptor DefaultMaximumRangeLimit()
        {
            return InclusiveLimit(1);
        }
    }

    /// <summary>
    /// A string must be written in the encoding without loss, in at most maxLength bytes.
    /// </summary>
    public class StringDescriptor : DataTypeDescriptor
    {
        private readonly Encoding _encoding;
        private readonly int _maxLength;

        public StringDescriptor(Encoding encoding, int maxLength)
        {
            _encoding = encoding;
            _maxLength = maxLength;
        }

        public override TextValue CreateValue(string text)
        {
            byte[] bytes = _encoding.GetBytes(text);
            if (bytes.Length > _maxLength || _encoding.GetString(bytes) != text)
            {
                throw new FormatException(string.Format("'{0}' is not a string of at most {1} {2} bytes", text, _maxLength, _encoding.WebName));
            }

            return new TextValue(text);
        }
    }

    /// <summary>
    /// An integer whose range comes from its bits.
    /// </summary>
    public class IntegerDescriptor : DataTypeDescriptor
    {
        private readonly BigInteger _minimum;
        private readonly BigInteger _maximum;

        public IntegerDescriptor(int bitSize, bool isSigned)
        {
            _minimum = isSigned ? -(BigInteger.One << (bitSize - 1)) : BigInteger.Zero;
            _maximum = (BigInteger.One << (isSigned ? bitSize - 1 : bitSize)) - 1;
        }

        public override TextValue CreateValue(string text)
        {
            BigInteger value = ParseNumber(text);
            if (value < _minimum || value > _maximum)
            {
                throw new FormatException(string.Format("{0} is outside {1} to {2}", text, _minimum, _maximum));
            }

            return new TextValue(text);
        }

        public override RangeLimitDescriptor DefaultMinimumRangeLimit()
        {
            return InclusiveLimit(_minimum);
        }

        public override RangeLimitDescriptor DefaultMaximumRangeLimit()
        {
            return InclusiveLimit(_maximum);
        }

        protected static BigInteger ParseNumber(string text)
        {
            return BigInteger.Parse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// An unsigned integer of bitCount bits, taken from a base parameter.
    /// </summary>
    public class BitFieldDescriptor : IntegerDescriptor, IBitFieldDataTypeDescriptor
    {
        public BitFieldDescriptor(int bitCount) : base(bitCount, false)
        {
            BitCount = bitCount;
        }

        public int BitCount { get; }

        public bool IsValidValue(TextValue value, RangeLimitDescriptor minimum, RangeLimitDescriptor maximum)
        {
            if (!CanParse(value))
            {
                return false;
            }

            BigInteger number = ParseNumber(value.Text);
            return IsInside(number, minimum, 1) && IsInside(number, maximum, -1);
        }

        private static bool IsInside(BigInteger number, RangeLimitDescriptor limit, int side)
        {
            int comparison = number.CompareTo(ParseNumber(limit.ConstantValue.Text)) * side;
            return comparison > 0 || (comparison == 0 && limit.Inclusive);
        }
    }

    /// <summary>
    /// A date and time, written as "yyyy-MM-dd HH:mm:ss".
    /// </summary>
    public class WgTimeDescriptor : DataTypeDescriptor
    {
        private const string Format = "yyyy-MM-dd HH:mm:ss";

        public override TextValue CreateValue(string text)
        {
            return CreateValue(DateTime.ParseExact(text, Format, CultureInfo.InvariantCulture));
        }

        public TextValue CreateValue(DateTime time)
        {
            return new TextValue(time.ToString(Format, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// An array value is its elements separated by spaces, at most length of them, each a value of
    /// the element type.
    /// </summary>
    public class ArrayDescriptor : DataTypeDescriptor
    {
        private readonly IDataTypeDescriptor _elementType;
        private readonly int _length;

        public ArrayDescriptor(IDataTypeDescriptor elementType, int length, string[] elementNames)
        {
            _elementType = elementType;
            _length = length;
        }

        public override TextValue CreateValue(string text)
        {
            string[] elements = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (elements.Length > _length)
            {
                throw new FormatException(string.Format("{0} elements where the array holds {1}", elements.Length, _length));
            }

            foreach (string element in elements)
            {
                _elementType.CreateValue(element);
            }

            return new TextValue(string.Join(" ", elements));
        }
    }
}
