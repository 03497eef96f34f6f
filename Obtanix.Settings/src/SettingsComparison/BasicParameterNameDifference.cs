/*
 * Represents one basic or array parameter found by name on one side of a settings comparison,
 * keeping both its raw text value and a separate value for display. CanMap decides whether another
 * such difference holds a value this parameter's data type can parse, and MapValue then writes
 * that value into a settings file, adding a bit field's base parameter first when the file lacks
 * it.
 */
using System;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using ArrayDescriptor = Obtanix.Sid.Descriptors.ArrayDescriptor;

namespace Obtanix.Settings.SettingsComparison
{
    public class BasicParameterNameDifference : BaseNameDifference
    {
        #region Private Fields

        private readonly ParameterDescriptor _descriptor;
        /// <summary>
        /// Shown in place of the value for any parameter whose data type is an array, so array
        /// elements are never displayed.
        /// </summary>
        private TextValue ArrayString = new TextValue("<Array>");

        #endregion

        #region Public Methods and Constructors

        /// <summary>
        /// Hidden parameters display the base class's HiddenParamValue, arrays display the
        /// "&lt;Array&gt;" text, and all others display the given value; Value keeps the given
        /// value in every case, so mapping still uses real data when the display hides it.
        /// </summary>
        public BasicParameterNameDifference(ParameterDescriptor descriptor, TextValue value, string otherFileName) : base(descriptor, otherFileName)
        {
            _descriptor = descriptor;
            if (descriptor.IsHidden)
            {
                DisplayValue = HiddenParamValue;
            }
            else
            {
                DisplayValue = descriptor.DataTypeDescriptor is ArrayDescriptor ? ArrayString : value;
            }
            
            Value = value;
        }

        /// <summary>
        /// Makes the same display choice as the other constructor, but takes the descriptor and
        /// text value from a live parameter.
        /// </summary>
        public BasicParameterNameDifference(IBasicOrArrayParameter parameter, string otherFileName) : base(parameter, parameter.Descriptor, otherFileName)
        {
            _descriptor = parameter.Descriptor;
            if (parameter.Descriptor.IsHidden)
            {
                DisplayValue = HiddenParamValue;
            }
            else
            {
                DisplayValue = parameter.Descriptor.DataTypeDescriptor is ArrayDescriptor ? ArrayString : parameter.TextValue;
            }
                
            Value = parameter.TextValue;
        }

        public TextValue Value { get; }

        public override TextValue DisplayValue { get; }

        public override bool CanMap(BaseNameDifference other)
        {
            // A basic parameter maps to another basic parameter whose value this data type can parse
            var otherBasicParameter = other as BasicParameterNameDifference;
            return otherBasicParameter != null && otherBasicParameter.Value != null &&
                   _descriptor.DataTypeDescriptor.CanParse(otherBasicParameter.Value);
        }

        /// <summary>
        /// CanMap is not called here. A holder that is not a BasicParameterNameDifference returns
        /// null and leaves the file unchanged. For a bit field, the base parameter's setting is
        /// added from the document's descriptors before the field itself is added.
        /// </summary>
        public override IParameter MapValue(BaseNameDifference valueHolder, SettingsFile settingsFile, ISidDocument sidDocument)
        {
            var basicParameter = valueHolder as BasicParameterNameDifference;
            if (basicParameter != null)
            {
                if (_descriptor.IsBitField)
                {
                    ParameterName baseParamName = SettingsFile.GetBaseParameterName(_descriptor);

                    // If the bit field's base parameter isn't in the settings file, add it.
                    if (!settingsFile.SettingExists(baseParamName))
                    {
                        settingsFile.AddSetting((ParameterDescriptor)sidDocument.ParameterDescriptors[baseParamName], sidDocument);
                    }
                }

                return settingsFile.AddSetting(_descriptor, basicParameter.Value, sidDocument);
            }

            return null;
        }
        #endregion
    }
}
