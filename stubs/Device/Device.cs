// Stands in for the device: it holds a value, or none (a read that fails), per parameter name, and
// a connected flag. It is the session and the protocol factory.
using System.Collections.Generic;
using Obtanix.DataAccess;
using Obtanix.Sid;

namespace DeviceStandIn
{
    public class Device : ISession, IApplicationProtocolFactory
    {
        private readonly List<(DeviceValue Value, DeviceUpdateGroup Group)> _heldReads = new List<(DeviceValue, DeviceUpdateGroup)>();

        public IDictionary<ParameterName, TextValue> Values { get; } = new Dictionary<ParameterName, TextValue>();

        public bool IsConnected { get; set; } = true;

        /// <summary>
        /// While set, reads wait until AnswerHeldReads, as a slow device's do.
        /// </summary>
        public bool HoldsReads { get; set; }

        public IUpdateGroup CreateUpdateGroup(ISession session, int priority, string name)
        {
            return new DeviceUpdateGroup(this, priority);
        }

        /// <summary>
        /// The update group whose UpdateParameters is running, if any: it started the reads made now.
        /// </summary>
        internal DeviceUpdateGroup ReadingGroup { get; set; }

        public void AnswerHeldReads()
        {
            var reads = _heldReads.ToArray();
            _heldReads.Clear();
            foreach (var read in reads)
            {
                read.Value.Answer();
            }
        }

        internal void Read(DeviceValue value)
        {
            if (HoldsReads)
            {
                _heldReads.Add((value, ReadingGroup));
            }
            else
            {
                value.Answer();
            }
        }

        internal void DropHeldReads(DeviceUpdateGroup group)
        {
            _heldReads.RemoveAll(read => read.Group == group);
        }
    }
}
