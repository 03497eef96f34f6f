/*
 * Holds a structure parameter's text value in memory and exposes it through the same update
 * interface as a device parameter, with no session behind it. Reads complete at once: UpdateValue
 * just raises ValueUpdated with the stored value. WriteValue stores the new value, reports
 * success, raises ValueUpdated and marks the cache as changed. The descriptor and value can be
 * saved through ISerializable or through Json.NET's opt-in members.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Settings
{
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    class StructureParameterValueCache : IStructureParameterValueCache, ISerializable
    {
        [JsonProperty("Descriptor")]
        private readonly StructureParameterDescriptor _descriptor;

        /// <summary>
        /// Leaves both members unset; Json.NET fills the two JsonProperty members after calling
        /// this constructor.
        /// </summary>
        [JsonConstructor]
        public StructureParameterValueCache()
        {
        }

        /// <summary>
        /// Starts from the descriptor's initial value.
        /// </summary>
        public StructureParameterValueCache(StructureParameterDescriptor descriptor) : this(descriptor, descriptor.InitialValue)
        {

        }

        public StructureParameterValueCache(StructureParameterDescriptor descriptor, TextValue value)
        {
            _descriptor = descriptor;
            TextValue = value;
        }

        /// <summary>
        /// Reads back the keys written by GetObjectData, so the two methods must use the same key
        /// names.
        /// </summary>
        protected StructureParameterValueCache(SerializationInfo info, StreamingContext context)
        {
            _descriptor = (StructureParameterDescriptor)info.GetValue("_descriptor", typeof(StructureParameterDescriptor));
            TextValue = (TextValue)info.GetValue("TextValue", typeof(TextValue));
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("_descriptor", _descriptor);
            info.AddValue("TextValue", TextValue);
        }

        public event Action<IUpdateValue> ValueUpdated;
        public void SubscribeValueUpdatedNoImmediateCallback(Action<IUpdateValue> valueUpdated)
        {
            ValueUpdated += valueUpdated;
        }

        public bool IsWriting => false;
        /// <summary>
        /// A null value counts as unvalued; BeUnvalued does not clear the value, so the cache stays
        /// valued once a value is set.
        /// </summary>
        public bool IsValued => TextValue != null;
        public void BeUnvalued()
        {
        }

        /// <summary>
        /// Listeners see events in this order: the write callback reports success first,
        /// ValueUpdated fires next, and Changed fires last through HasChanges.
        /// </summary>
        public void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, int priority)
        {
            TextValue = value;
            writeFinished?.Invoke(true);
            IndicateValueUpdated();
            HasChanges = true;
        }

        public void AbortReadRequest()
        {
        }

        public void AbortWriteRequest()
        {
        }

        public bool IsReadRestricted => false;
        public bool IsWriteRestricted => false;

        [JsonProperty("TextValue")]
        public TextValue TextValue { get; private set; }

        private bool _hasChanges;
        /// <summary>
        /// Changed is raised on every assignment, including when changes are cleared and when the
        /// value set is the same as before.
        /// </summary>
        public bool HasChanges { get => _hasChanges; private set { _hasChanges = value; Changed?.Invoke(); } }
        public void ClearChanges()
        {
            HasChanges = false;
        }

        public event Action Changed;

        public void UpdateValue()
        {
            IndicateValueUpdated();
        }
        public void UpdateValue(int priority)
        {
            UpdateValue();
        }

        public ISession Session
        {
            // No session backs the cache, so reading gives null and assigning throws.
            get => null;
            set => throw new InvalidOperationException("The method or operation is not implemented.");
        }

        public DateTime ValueUpdatedTime
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        private void IndicateValueUpdated()
        {
            ValueUpdated?.Invoke(this);
        }
    }
}
