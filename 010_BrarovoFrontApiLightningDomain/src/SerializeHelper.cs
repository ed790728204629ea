/*
 * Extension methods that convert objects to and from JSON with Newtonsoft.Json; Serialize drops
 * null and default-valued members.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brarovo.Front.Api.Lightning.Domain
{
    public static class SerializeHelper
    {
        public static T Deserialize<T>(this string json) where T : class
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string Serialize<T>(this T toJsonConvert) where T : class
        {
            // Omitting defaults means fields holding 0, false or null are absent from the JSON,
            // and Deserialize leaves them at their defaults.
            var settings = new JsonSerializerSettings()
            {
                DefaultValueHandling = DefaultValueHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore
            };
            return JsonConvert.SerializeObject(toJsonConvert, settings);
        }
    }
}
