/*
 * Keeps settings in a dictionary keyed by parameter name. Adding a name again replaces its entry,
 * and every addition sets IsChanged. AddSetting chooses a bit field, a structure or a plain
 * setting from the descriptor, and BuildSetting gives subclasses the same path. A derived setting
 * finds its base under its own name cut at the last delimiter, so the base must be added first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Settings
{
    /// <summary>
    /// Settings by parameter name. A structure's setting is a StructureParameter over a
    /// StructureParameterValueCache. A derived setting (a bit field, a structure field) is stored
    /// against its base setting, which must already be in the file.
    /// </summary>
    public abstract class SettingsFile : ISettingsFile
    {
        private readonly Dictionary<ParameterName, IParameter> _settings = new Dictionary<ParameterName, IParameter>();

        protected SettingsFile(string filePath)
        {
        }

        public string SidSpecification { get; protected set; }

        /// <summary>
        /// The digits that end the first word of SidSpecification, 0 without them.
        /// </summary>
        public virtual int Version
        {
            get
            {
                // The lazy prefix makes the digits the last ones of the first word. "ABC12 rest"
                // gives 12 and "A1B2" gives 2. "ABC12X" gives 0 because the digits must be
                // followed by whitespace or the end. A null specification also gives 0.
                Match match = Regex.Match(SidSpecification ?? string.Empty, @"^\S*?(\d+)(?=\s|$)");
                return match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            }
        }

        /// <summary>
        /// True when a setting was added since the last ClearChanged.
        /// </summary>
        public bool IsChanged { get; private set; }

        public IReadOnlyDictionary<ParameterName, IParameter> Settings => _settings;

        public abstract void ReadHeader();

        public abstract Task ReadAsync(ISidDocument sidDocument);

        public static ParameterName GetBaseParameterName(ParameterDescriptor descriptor)
        {
            string name = descriptor.Name.ToString();
            // Cuts the name at its last delimiter, so a field nested two levels deep gets its
            // direct parent's name. A name without the delimiter makes LastIndexOf return -1, and
            // Substring then throws ArgumentOutOfRangeException.
            return name.Substring(0, name.LastIndexOf(ParameterName.Delimiter, StringComparison.Ordinal));
        }

        public bool SettingExists(ParameterName name)
        {
            return _settings.ContainsKey(name);
        }

        /// <summary>
        /// Adds the setting with the descriptor's initial value.
        /// </summary>
        public IParameter AddSetting(ParameterDescriptor descriptor, ISidDocument sidDocument)
        {
            return AddSetting(descriptor, descriptor.InitialValue);
        }

        public IParameter AddSetting(ParameterDescriptor descriptor, TextValue value, ISidDocument sidDocument)
        {
            return AddSetting(descriptor, value);
        }

        /// <summary>
        /// A bit field's value is written into its base setting.
        /// </summary>
        public IParameter AddSetting(ParameterDescriptor descriptor, TextValue value)
        {
            if (descriptor.IsBitField)
            {
                // The constructor throws InvalidOperationException when the base setting is
                // missing. A null value leaves the base untouched, so the field shows the base's
                // current bits.
                var bitField = new BitFieldSetting(descriptor, this);
                if (value != null)
                {
                    bitField.TextValue = value;
                }

                return Add(bitField);
            }

            // A structure descriptor gets a StructureParameter over a new cache seeded with the
            // value. Any other descriptor, arrays included, becomes a plain Setting, whose value
            // may be null.
            return Add(descriptor is StructureParameterDescriptor structure
                ? new StructureParameter(structure, new StructureParameterValueCache(structure, value))
                : new Setting(descriptor, value));
        }

        public void AddDerivedSettingWithExistingBaseParameter(ParameterDescriptor descriptor)
        {
            // A structure base gives a field reader over it. Any other base gives a bit field,
            // whose constructor throws InvalidCastException unless the descriptor's data type is a
            // BitFieldDescriptor.
            Add(GetBaseSetting(descriptor) is StructureParameter structure
                ? new StructureFieldParameter(descriptor, structure)
                : new BitFieldSetting(descriptor, this));
        }

        protected void BuildSetting(ParameterDescriptor descriptor, TextValue value)
        {
            AddSetting(descriptor, value);
        }

        protected void ClearChanged()
        {
            IsChanged = false;
        }

        private IParameter Add(IParameter setting)
        {
            // The indexer replaces an existing entry with the same name instead of throwing.
            _settings[setting.Name] = setting;
            IsChanged = true;
            return setting;
        }

        private IParameter GetBaseSetting(ParameterDescriptor descriptor)
        {
            if (!_settings.TryGetValue(GetBaseParameterName(descriptor), out IParameter baseSetting))
            {
                throw new InvalidOperationException(string.Format("The base parameter of {0} is not in the settings file", descriptor.Name));
            }

            return baseSetting;
        }

        private class Setting : IBasicOrArrayParameter
        {
            public Setting(ParameterDescriptor descriptor, TextValue value)
            {
                Descriptor = descriptor;
                TextValue = value;
            }

            public ParameterName Name => Descriptor.Name;
            public ParameterDescriptor Descriptor { get; }
            public TextValue TextValue { get; set; }
            public bool IsValued => TextValue != null;
        }

        /// <summary>
        /// Its value is its bits of the base setting's integer; setting it writes those bits.
        /// </summary>
        private class BitFieldSetting : IBasicOrArrayParameter
        {
            private readonly SettingsFile _file;
            private readonly long _mask;

            public BitFieldSetting(ParameterDescriptor descriptor, SettingsFile file)
            {
                // Throws when the base setting is not in the file yet.
                file.GetBaseSetting(descriptor);
                Descriptor = descriptor;
                _file = file;
                // A mask of the BitCount low bits: 3 bits give 7, binary 111.
                _mask = (1L << ((BitFieldDescriptor)descriptor.DataTypeDescriptor).BitCount) - 1;
            }

            public ParameterName Name => Descriptor.Name;
            public ParameterDescriptor Descriptor { get; }
            public bool IsValued => Base.IsValued;

            public TextValue TextValue
            {
                // Example: base 180 (10110100) with Index 2 and BitCount 3 gives 180 >> 2 = 45,
                // and 45 & 7 = 5.
                get => IsValued ? Format((BaseValue >> Descriptor.Index) & _mask) : null;
                // Clears the field's bits in the base, then ORs in the new value cut to the mask.
                // Writing 2 with Index 2 and BitCount 3 into 180 gives (180 & ~28) | 8 = 168. A
                // value of 9 would be cut to 1, and an unvalued base counts as 0.
                set => Base.TextValue = Format((BaseValue & ~(_mask << Descriptor.Index)) | ((long.Parse(value.ToString(), CultureInfo.InvariantCulture) & _mask) << Descriptor.Index));
            }

            /// <summary>
            /// Looked up on every use, so a replaced base setting is seen. A base that is not a
            /// plain Setting, such as a StructureParameter, makes this cast throw
            /// InvalidCastException.
            /// </summary>
            private Setting Base => (Setting)_file.GetBaseSetting(Descriptor);

            /// <summary>
            /// The base text is parsed as an invariant-culture long, so a base that is not an
            /// integer throws FormatException.
            /// </summary>
            private long BaseValue => IsValued ? long.Parse(Base.TextValue.ToString(), CultureInfo.InvariantCulture) : 0;

            private static TextValue Format(long value)
            {
                return new TextValue(value.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
