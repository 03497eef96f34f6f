/*
 * Exposes one field of a structure parameter as a basic parameter. Reads go to the whole
 * structure, and the structure's ValueUpdated is raised again with this field as the sender.
 */
using System;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    /// <summary>
    /// One field of a structure: its value is field number Index of the structure's value.
    /// </summary>
    public class StructureFieldParameter : IBasicParameter
    {
        private readonly StructureParameter _structure;

        public StructureFieldParameter(ParameterDescriptor descriptor, StructureParameter structure)
        {
            Descriptor = descriptor;
            _structure = structure;
            _structure.SubscribeValueUpdatedNoImmediateCallback(value => ValueUpdated?.Invoke(this));
        }

        public event Action<IUpdateValue> ValueUpdated;

        public ParameterName Name => Descriptor.Name;
        public ParameterDescriptor Descriptor { get; }
        public bool IsDerived => true;
        public bool IsValued => _structure.IsValued;
        /// <summary>
        /// The field is the word at position Index, counted from 0, in the structure's text split
        /// on single spaces: for "3 7 12" and Index 1 it is "7". An Index past the last word throws
        /// IndexOutOfRangeException.
        /// </summary>
        public TextValue TextValue => IsValued ? new TextValue(_structure.TextValue.ToString().Split(' ')[Descriptor.Index]) : null;

        public void SubscribeValueUpdatedNoImmediateCallback(Action<IUpdateValue> valueUpdated)
        {
            ValueUpdated += valueUpdated;
        }

        public void UpdateValue(int priority)
        {
            _structure.UpdateValue(priority);
        }
    }
}
