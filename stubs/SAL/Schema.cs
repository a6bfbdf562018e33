// Stand-in for the maker's SAL.API.Schema (model property settings and their JSON schema); not served by any registry.
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;

namespace SAL.API.Schema;

/// <summary>
/// One property of a model in Settings: Type is a C# type name such as "string", "long?" or "JObject".
/// </summary>
public class PropertyConfig
{
    public string Name { get; set; }
    public string Type { get; set; }
    public bool IsRequired { get; set; }
    public long? Min { get; set; }
    public long? Max { get; set; }
    public int? MinLength { get; set; }
    public int? MaxLength { get; set; }
    public object[] Enums { get; set; }
    public string Pattern { get; set; }
    public PropertyConfig[] Properties { get; set; }
}

public static class SchemaToolkit
{
    /// <summary>
    /// Fills schema (a new one when null) as an object schema with one entry a property; required
    /// properties are listed in Required.
    /// </summary>
    public static JSchema GetJSchema(IEnumerable<PropertyConfig> properties, JSchema schema = null)
    {
        schema ??= new JSchema();
        schema.Type = JSchemaType.Object;
        foreach (var property in properties ?? [])
        {
            schema.Properties[property.Name] = GetPropertySchema(property);
            if (property.IsRequired)
                schema.Required.Add(property.Name);
        }
        return schema;
    }

    private static JSchema GetPropertySchema(PropertyConfig property)
    {
        var type = property.Type ?? "";
        var nullable = type.EndsWith('?');
        var schema = type.TrimEnd('?') switch
        {
            "string" => new JSchema { Type = JSchemaType.String, MinimumLength = property.MinLength, MaximumLength = property.MaxLength, Pattern = property.Pattern },
            "int" or "long" or "short" or "byte" => new JSchema { Type = JSchemaType.Integer },
            "decimal" or "double" or "float" => new JSchema { Type = JSchemaType.Number },
            "bool" => new JSchema { Type = JSchemaType.Boolean },
            "DateTime" => new JSchema { Type = JSchemaType.String, Format = "date-time" },
            "TimeSpan" => new JSchema { Type = JSchemaType.String, Format = "duration" },
            "Guid" => new JSchema { Type = JSchemaType.String, Format = "uuid" },
            "JObject" => GetJSchema(property.Properties),
            "JArray" => new JSchema { Type = JSchemaType.Array, Items = { GetJSchema(property.Properties) } },
            _ => new JSchema()
        };
        schema.Minimum = property.Min;
        schema.Maximum = property.Max;
        foreach (var value in property.Enums ?? [])
            schema.Enum.Add(JToken.FromObject(value));
        if (nullable || !property.IsRequired)
            schema.Type |= JSchemaType.Null;
        return schema;
    }
}
