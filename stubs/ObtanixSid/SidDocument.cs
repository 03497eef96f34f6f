// Replaces the maker's SID library: the loaded SID file, its parameter descriptors by name.
using System.Collections.Generic;
using System.Linq;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Sid
{
    public interface ISidDocument
    {
        IReadOnlyDictionary<ParameterName, ParameterDescriptor> ParameterDescriptors { get; }
    }

    public class SidDocument : ISidDocument
    {
        public SidDocument(IEnumerable<ParameterDescriptor> descriptors)
        {
            ParameterDescriptors = descriptors.ToDictionary(descriptor => descriptor.Name);
        }

        public IReadOnlyDictionary<ParameterName, ParameterDescriptor> ParameterDescriptors { get; }
    }
}
