// Stand-in for Newtonsoft.Json.Schema's JSchema and JSchemaType (that package is not served here, for its licence):
// the members that the generated handlers and SchemaToolkit set, written out as JSON schema text.
using Newtonsoft.Json.Linq;

namespace Newtonsoft.Json.Schema;

[Flags]
public enum JSchemaType
{
    None = 0,
    String = 1,
    Number = 2,
    Integer = 4,
    Boolean = 8,
    Object = 16,
    Array = 32,
    Null = 64
}

public class JSchema
{
    public JSchemaType? Type { get; set; }
    public IDictionary<string, JSchema> Properties { get; } = new Dictionary<string, JSchema>();
    public IList<JSchema> Items { get; } = new List<JSchema>();
    public IList<JSchema> AnyOf { get; } = new List<JSchema>();
    public IList<JToken> Enum { get; } = new List<JToken>();
    public IList<string> Required { get; } = new List<string>();
    public JToken Default { get; set; }
    public string Format { get; set; }
    public string Pattern { get; set; }
    public double? Minimum { get; set; }
    public double? Maximum { get; set; }
    public long? MinimumLength { get; set; }
    public long? MaximumLength { get; set; }

    public JObject ToJObject()
    {
        var result = new JObject();
        if (Type is { } type && type != JSchemaType.None)
        {
            var names = System.Enum.GetValues<JSchemaType>().Where(x => x != JSchemaType.None && type.HasFlag(x)).Select(x => x.ToString().ToLower()).ToArray();
            result["type"] = names.Length == 1 ? names[0] : new JArray(names);
        }
        if (Properties.Count > 0)
            result["properties"] = new JObject(Properties.Select(x => new JProperty(x.Key, x.Value.ToJObject())));
        if (Items.Count > 0)
            result["items"] = Items.Count == 1 ? Items[0].ToJObject() : new JArray(Items.Select(x => x.ToJObject()));
        if (AnyOf.Count > 0)
            result["anyOf"] = new JArray(AnyOf.Select(x => x.ToJObject()));
        if (Enum.Count > 0)
            result["enum"] = new JArray(Enum);
        if (Required.Count > 0)
            result["required"] = new JArray(Required);
        if (Default != null)
            result["default"] = Default;
        if (Format != null)
            result["format"] = Format;
        if (Pattern != null)
            result["pattern"] = Pattern;
        if (Minimum != null)
            result["minimum"] = Minimum;
        if (Maximum != null)
            result["maximum"] = Maximum;
        if (MinimumLength != null)
            result["minLength"] = MinimumLength;
        if (MaximumLength != null)
            result["maxLength"] = MaximumLength;
        return result;
    }

    public override string ToString() => ToJObject().ToString(Formatting.None);
}
