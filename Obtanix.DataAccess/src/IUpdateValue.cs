using System;

namespace Obtanix.DataAccess
{
    /// <summary>
    /// A value read from the device. ValueUpdated is raised when a read finishes.
    /// </summary>
    public interface IUpdateValue
    {
        event Action<IUpdateValue> ValueUpdated;
        void SubscribeValueUpdatedNoImmediateCallback(Action<IUpdateValue> valueUpdated);
        void UpdateValue(int priority);
    }
}
