/*
 * Writes one trace line for a failed save, naming the parameter, where it came from and why.
 */
using System.Diagnostics;
using Obtanix.DataAccess;

namespace Obtanix.Settings
{
    public static class DeviceSettings
    {
        public static void TraceSaveError(IParameter parameter, string where, string message)
        {
            Trace.WriteLine(string.Format("Saving {0} from {1} failed: {2}", parameter.Name, where, message));
        }
    }
}
