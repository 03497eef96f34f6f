using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    public interface IParameter
    {
        ParameterName Name { get; }
    }

    public interface IBasicOrArrayParameter : IParameter
    {
        ParameterDescriptor Descriptor { get; }
        TextValue TextValue { get; }
        bool IsValued { get; }
    }

    /// <summary>
    /// A derived parameter (a bit field, a structure field) takes its value from a base parameter.
    /// </summary>
    public interface IBasicParameter : IBasicOrArrayParameter, IUpdateValue
    {
        bool IsDerived { get; }
    }

    public interface IArrayParameter : IBasicOrArrayParameter
    {
    }

    public interface ILogicManagerParameter : IParameter, IUpdateValue
    {
        LogicManagerDescriptor Descriptor { get; }
        bool IsValued { get; }
        TextValue Value { get; }
    }

    public delegate void WriteFinishedDelegate(bool succeeded);

    /// <summary>
    /// Holds a structure's value for a StructureParameter.
    /// </summary>
    public interface IStructureParameterValueCache : IUpdateValue
    {
        TextValue TextValue { get; }
        bool IsValued { get; }
    }
}
