// Stands in for the device: it holds a value, or none (a read that fails), per parameter name, and
// a connected flag. It is the session and the protocol factory.
using System.Collections.Generic;
using Obtanix.DataAccess;
using Obtanix.Sid;

namespace DeviceStandIn
{
    public class Device : ISession, IApplicationProtocolFactory
    {
        private readonly List<DeviceValue> _heldReads = new List<DeviceValue>();

        public IDictionary<ParameterName, TextValue> Values { get; } = new Dictionary<ParameterName, TextValue>();

        public bool IsConnected { get; set; } = true;

        /// <summary>
        /// While set, reads wait until AnswerHeldReads, as a slow device's do.
        /// </summary>
        public bool HoldsReads { get; set; }

        public IUpdateGroup CreateUpdateGroup(ISession session, int priority, string name)
        {
            return new DeviceUpdateGroup(priority);
        }

        public void AnswerHeldReads()
        {
            DeviceValue[] reads = _heldReads.ToArray();
            _heldReads.Clear();
            foreach (DeviceValue read in reads)
            {
                read.Answer();
            }
        }

        internal void Read(DeviceValue value)
        {
            if (HoldsReads)
            {
                _heldReads.Add(value);
            }
            else
            {
                value.Answer();
            }
        }
    }
}
