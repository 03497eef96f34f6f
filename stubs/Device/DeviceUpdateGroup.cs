// Stands in for the device: an update group reads each value added to it. Clearing it drops the
// reads it started that the device holds unanswered.
using System.Collections.Generic;
using Obtanix.DataAccess;

namespace DeviceStandIn
{
    public class DeviceUpdateGroup : IUpdateGroup
    {
        private readonly List<IUpdateValue> _values = new List<IUpdateValue>();
        private readonly Device _device;
        private readonly int _priority;

        public DeviceUpdateGroup(Device device, int priority)
        {
            _device = device;
            _priority = priority;
        }

        public void Add(IUpdateValue value, object owner)
        {
            _values.Add(value);
        }

        public void Clear()
        {
            _values.Clear();
            _device.DropHeldReads(this);
        }

        public void UpdateParameters()
        {
            _device.ReadingGroup = this;
            try
            {
                foreach (IUpdateValue value in _values.ToArray())
                {
                    value.UpdateValue(_priority);
                }
            }
            finally
            {
                _device.ReadingGroup = null;
            }
        }
    }
}
