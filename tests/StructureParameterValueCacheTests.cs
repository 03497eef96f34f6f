/*
 * Checks that a StructureParameterValueCache tells its listeners about a write in a fixed order,
 * and that it comes back the same after both a Json.NET round trip and an ISerializable round
 * trip. Both tests start from the shared descriptor below.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Obtanix.DataAccess;
using Obtanix.Settings;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Xunit;

namespace Tests
{
    public class StructureParameterValueCacheTests
    {
        /// <summary>
        /// Shared by both tests; the cache starts from its "1 2 3" default unless another value is
        /// passed to the constructor.
        /// </summary>
        private static readonly StructureParameterDescriptor Descriptor =
            new StructureParameterDescriptor("Pump.Setup", new CommunicationProperties("C1", "Setup", null), new TextValue("1 2 3"));

        [Fact]
        public void AWriteRaisesValueUpdatedForTheStructureThenChanged()
        {
            var cache = new StructureParameterValueCache(Descriptor);
            // The parameter wraps the cache, so a write to the cache surfaces as ValueUpdated on
            // this structure.
            var structure = new StructureParameter(Descriptor, cache);
            var events = new List<string>();
            structure.ValueUpdated += value => events.Add("ValueUpdated " + ((StructureParameter)value).TextValue);
            cache.Changed += () => events.Add("Changed");
            bool written = false;

            cache.WriteValue(new TextValue("4 5 6"), succeeded => written = succeeded, 50);

            Assert.True(written);
            // The structure's ValueUpdated must fire before the cache's Changed, and it must
            // already carry the new text.
            Assert.Equal(new[] { "ValueUpdated 4 5 6", "Changed" }, events);
            Assert.True(cache.HasChanges);
        }

        [Fact]
        public void TheCacheRoundTripsThroughJsonAndItsSerializableMembers()
        {
            var cache = new StructureParameterValueCache(Descriptor, new TextValue("4 5 6"));
            string json = JsonConvert.SerializeObject(cache);
            Assert.Contains("Pump.Setup", json);
            Assert.Contains("4 5 6", json);
            // Serializing the deserialized copy must give the same JSON, so no member is lost or
            // altered on the way back.
            Assert.Equal(json, JsonConvert.SerializeObject(JsonConvert.DeserializeObject<StructureParameterValueCache>(json)));

            var info = new SerializationInfo(typeof(StructureParameterValueCache), new FormatterConverter());
            cache.GetObjectData(info, default);
            // The (SerializationInfo, StreamingContext) constructor is not public, so reflection
            // with NonPublic binding is the only way to reach it here.
            var copy = (StructureParameterValueCache)Activator.CreateInstance(typeof(StructureParameterValueCache), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { info, default(StreamingContext) }, null);
            Assert.Equal(json, JsonConvert.SerializeObject(copy));
        }
    }
}
