using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Settings
{
    /// <summary>
    /// Where saved settings go.
    /// </summary>
    public interface ISettingsFile
    {
        IParameter AddSetting(ParameterDescriptor descriptor, TextValue value);

        /// <summary>
        /// Adds a derived setting, whose value comes from its base setting already in the file.
        /// </summary>
        void AddDerivedSettingWithExistingBaseParameter(ParameterDescriptor descriptor);
    }

    public delegate void SaveSettingDelegate(bool succeeded, ParameterName name);
}
