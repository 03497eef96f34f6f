/*
 * Pairs a lookup table's descriptor with the array parameter that holds its output. The name comes
 * from the descriptor, and reading the table means reading that array, as ReadLookupTableOperation
 * does.
 */
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    /// <summary>
    /// A lookup table, read through its output array.
    /// </summary>
    public class LookupTableParameter : IParameter
    {
        public LookupTableParameter(LookupTableDescriptor descriptor, IArrayParameter outputArray)
        {
            Descriptor = descriptor;
            OutputArray = outputArray;
        }

        public ParameterName Name => Descriptor.Name;
        public LookupTableDescriptor Descriptor { get; }
        public IArrayParameter OutputArray { get; }
    }
}
