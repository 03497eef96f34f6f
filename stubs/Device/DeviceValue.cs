// Stands in for the device: a parameter's value on it. A read takes the device's current value
// (none when the device has no value for the name) and raises ValueUpdated.
using System;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace DeviceStandIn
{
    public class DeviceValue : IBasicParameter, IArrayParameter, IStructureParameterValueCache
    {
        private readonly Device _device;

        public DeviceValue(Device device, ParameterDescriptor descriptor)
        {
            _device = device;
            Descriptor = descriptor;
        }

        public event Action<IUpdateValue> ValueUpdated;

        public ParameterName Name => Descriptor.Name;
        public ParameterDescriptor Descriptor { get; }
        public TextValue TextValue { get; private set; }
        public bool IsValued => TextValue != null;
        public bool IsDerived => Descriptor.IsBitField;

        public void SubscribeValueUpdatedNoImmediateCallback(Action<IUpdateValue> valueUpdated)
        {
            ValueUpdated += valueUpdated;
        }

        public void UpdateValue(int priority)
        {
            _device.Read(this);
        }

        internal void Answer()
        {
            _device.Values.TryGetValue(Name, out TextValue value);
            TextValue = value;
            ValueUpdated?.Invoke(this);
        }
    }

    public class DeviceLogicManager : DeviceValue, ILogicManagerParameter
    {
        public DeviceLogicManager(Device device, LogicManagerDescriptor descriptor) : base(device, descriptor)
        {
        }

        LogicManagerDescriptor ILogicManagerParameter.Descriptor => (LogicManagerDescriptor)Descriptor;
        public TextValue Value => TextValue;
    }
}
