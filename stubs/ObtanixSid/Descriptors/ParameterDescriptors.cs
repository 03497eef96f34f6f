// Replaces the maker's SID library: what the SID file says of each parameter.
using System.Collections.Generic;
using System.Linq;

namespace Obtanix.Sid.Descriptors
{
    public enum AccessType
    {
        ReadOnly,
        ReadWrite
    }

    public class RangeLimitDescriptor
    {
        public RangeLimitDescriptor(bool inclusive, TextValue constantValue)
        {
            Inclusive = inclusive;
            ConstantValue = constantValue;
        }

        public bool Inclusive { get; }
        public TextValue ConstantValue { get; }
    }

    /// <summary>
    /// Where on the device a value lives.
    /// </summary>
    public class CommunicationProperties
    {
        public CommunicationProperties(string controller, string block, string field)
        {
            Controller = controller;
            Block = block;
            Field = field;
        }

        public string Controller { get; }
        public string Block { get; }
        public string Field { get; }

        public override string ToString()
        {
            string place = string.Join("/", new[] { Controller, Block, Field }.Where(part => !string.IsNullOrEmpty(part)));
            return place.Length == 0 ? "(no device address)" : place;
        }
    }

    /// <summary>
    /// Index is a derived parameter's place in its base: a bit field's first bit, a structure
    /// field's field number.
    /// </summary>
    public class ParameterDescriptor
    {
        public ParameterDescriptor(ParameterName name, CommunicationProperties communicationProperties, int index, AccessType accessType, bool isHidden, IDataTypeDescriptor dataTypeDescriptor, RangeLimitDescriptor minimum, RangeLimitDescriptor maximum, TextValue initialValue)
        {
            Name = name;
            CommunicationProperties = communicationProperties;
            Index = index;
            IsHidden = isHidden;
            DataTypeDescriptor = dataTypeDescriptor;
            Minimum = minimum;
            Maximum = maximum;
            InitialValue = initialValue;
        }

        public ParameterName Name { get; }
        public CommunicationProperties CommunicationProperties { get; }
        public int Index { get; }
        public bool IsHidden { get; }
        public IDataTypeDescriptor DataTypeDescriptor { get; }
        public RangeLimitDescriptor Minimum { get; }
        public RangeLimitDescriptor Maximum { get; }
        public TextValue InitialValue { get; }
        public bool IsBitField => DataTypeDescriptor is IBitFieldDataTypeDescriptor;
    }

    /// <summary>
    /// A structure's value is its field values separated by spaces.
    /// </summary>
    public class StructureParameterDescriptor : ParameterDescriptor
    {
        public StructureParameterDescriptor(ParameterName name, CommunicationProperties communicationProperties, TextValue initialValue)
            : base(name, communicationProperties, 0, AccessType.ReadWrite, false, null, null, null, initialValue)
        {
        }
    }

    public class LogicManagerDescriptor : ParameterDescriptor
    {
        public LogicManagerDescriptor(ParameterName name, CommunicationProperties communicationProperties)
            : base(name, communicationProperties, 0, AccessType.ReadWrite, false, null, null, null, null)
        {
        }
    }

    public class LookupTableDescriptor : ParameterDescriptor
    {
        public LookupTableDescriptor(ParameterName name, ParameterDescriptor outputArrayDescriptor)
            : base(name, outputArrayDescriptor.CommunicationProperties, 0, AccessType.ReadWrite, false, null, null, null, null)
        {
            OutputArrayDescriptor = outputArrayDescriptor;
        }

        public ParameterDescriptor OutputArrayDescriptor { get; }
    }

    public class GroupDescriptor
    {
        private readonly HashSet<ParameterName> _parameterNames;

        public GroupDescriptor(string name, IEnumerable<ParameterName> parameterNames)
        {
            _parameterNames = new HashSet<ParameterName>(parameterNames);
        }

        public bool IncludesParameter(ParameterName name)
        {
            return _parameterNames.Contains(name);
        }
    }
}
