// Stands in for the device: an update group reads each value added to it.
using System.Collections.Generic;
using Obtanix.DataAccess;

namespace DeviceStandIn
{
    public class DeviceUpdateGroup : IUpdateGroup
    {
        private readonly List<IUpdateValue> _values = new List<IUpdateValue>();
        private readonly int _priority;

        public DeviceUpdateGroup(int priority)
        {
            _priority = priority;
        }

        public void Add(IUpdateValue value, object owner)
        {
            _values.Add(value);
        }

        public void Clear()
        {
            _values.Clear();
        }

        public void UpdateParameters()
        {
            foreach (IUpdateValue value in _values.ToArray())
            {
                value.UpdateValue(_priority);
            }
        }
    }
}
