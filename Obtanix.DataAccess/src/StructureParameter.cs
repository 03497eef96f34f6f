/*
 * Wraps a structure value cache as a parameter. The value and valued state are read from the
 * cache, and reads are passed to it. Each cache update is raised again with this parameter as the
 * sender, so a StructureFieldParameter subscribed here sees the structure.
 */
using System;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    /// <summary>
    /// A structure parameter whose value is held by its cache. ValueUpdated carries this parameter,
    /// not the cache.
    /// </summary>
    public class StructureParameter : IParameter, IUpdateValue
    {
        private readonly IStructureParameterValueCache _cache;

        public StructureParameter(StructureParameterDescriptor descriptor, IStructureParameterValueCache cache)
        {
            Descriptor = descriptor;
            _cache = cache;
            // Subscribing without an immediate callback means construction raises nothing; only
            // later cache updates are relayed.
            _cache.SubscribeValueUpdatedNoImmediateCallback(value => ValueUpdated?.Invoke(this));
        }

        public event Action<IUpdateValue> ValueUpdated;

        public ParameterName Name => Descriptor.Name;
        public StructureParameterDescriptor Descriptor { get; }
        public TextValue TextValue => _cache.TextValue;
        public bool IsValued => _cache.IsValued;

        public void SubscribeValueUpdatedNoImmediateCallback(Action<IUpdateValue> valueUpdated)
        {
            ValueUpdated += valueUpdated;
        }

        public void UpdateValue(int priority)
        {
            _cache.UpdateValue(priority);
        }
    }
}
