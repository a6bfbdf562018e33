// Stand-in for the maker's SAL.API JSON helpers; not served by any registry.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SAL.API;

public static class JHelper
{
    public static T GetValue<T>(JToken token, string name)
    {
        var value = token?[name];
        return value == null || value.Type == JTokenType.Null ? default : value.ToObject<T>();
    }

    public static T ConvertValue<T>(this JToken token)
        => token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();

    public static string ToJson(this object value) => JsonConvert.SerializeObject(value);

    public static string ToIndentedJson(this object value) => JsonConvert.SerializeObject(value, Formatting.Indented);

    /// <summary>
    /// Drops null values, empty arrays and empty objects, at every depth.
    /// </summary>
    public static JObject RemoveEmptyChildren(JObject value)
    {
        foreach (var property in value.Properties().ToArray())
        {
            if (property.Value is JObject child)
                RemoveEmptyChildren(child);
            if (property.Value is JArray array)
                foreach (var item in array.OfType<JObject>())
                    RemoveEmptyChildren(item);
            if (property.Value.Type == JTokenType.Null || property.Value is JContainer { Count: 0 })
                property.Remove();
        }
        return value;
    }

    /// <summary>
    /// An unspecified kind is taken as UTC; a local time is converted.
    /// </summary>
    public static DateTime ToUtc(this DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    public static DateTime? ToUtc(this DateTime? value) => value?.ToUtc();
}
