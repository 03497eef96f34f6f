// Stands in for the device: a parameter's value on it. A read takes the device's current value
// (none when the device has no value for the name) and raises ValueUpdated. A derived value (a bit
// field) is not read itself: the device derives it, so it is always the current one.
using System;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace DeviceStandIn
{
    public class DeviceValue : IBasicParameter, IArrayParameter, IStructureParameterValueCache
    {
        private readonly Device _device;
        private TextValue _readValue;

        public DeviceValue(Device device, ParameterDescriptor descriptor)
        {
            _device = device;
            Descriptor = descriptor;
        }

        public event Action<IUpdateValue> ValueUpdated;

        public ParameterName Name => Descriptor.Name;
        public ParameterDescriptor Descriptor { get; }
        public TextValue TextValue => IsDerived ? CurrentValue : _readValue;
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

        private TextValue CurrentValue => _device.Values.TryGetValue(Name, out TextValue value) ? value : null;

        internal void Answer()
        {
            _readValue = CurrentValue;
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
