// Stand-in for Mapster's Adapt<TDestination>() (Mapster is not served for net48).
// Maps an object to another type by member name through a JSON round-trip (Newtonsoft.Json);
// null source members leave the destination's default.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mapster
{
    public static class TypeAdapterExtensions
    {
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        public static TDestination Adapt<TDestination>(this object source)
        {
            if (source == null)
            {
                return default(TDestination);
            }

            return JToken.FromObject(source, Serializer).ToObject<TDestination>(Serializer);
        }
    }
}
