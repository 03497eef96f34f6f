using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Settings.SettingsComparison
{
    /// <summary>
    /// A parameter present in one settings file and missing from the other.
    /// </summary>
    public abstract class BaseNameDifference
    {
        protected BaseNameDifference(ParameterDescriptor descriptor, string otherFileName)
        {
            Name = descriptor.Name;
            OtherFileName = otherFileName;
        }

        protected BaseNameDifference(IParameter parameter, ParameterDescriptor descriptor, string otherFileName)
        {
            Name = parameter.Name;
            OtherFileName = otherFileName;
        }

        /// <summary>
        /// Shown in place of a hidden parameter's value.
        /// </summary>
        public static TextValue HiddenParamValue { get; } = new TextValue("<Hidden>");

        public ParameterName Name { get; }
        public string OtherFileName { get; }
        public abstract TextValue DisplayValue { get; }

        public abstract bool CanMap(BaseNameDifference other);

        /// <summary>
        /// Adds the value of valueHolder to the settings file under this parameter; null when
        /// nothing was added.
        /// </summary>
        public abstract IParameter MapValue(BaseNameDifference valueHolder, SettingsFile settingsFile, ISidDocument sidDocument);
    }
}
