/*
 * Turns model settings into generated source: names for assemblies, entities, repositories,
 * commands and handlers, property and EF Core mapping lines, and repository type names chosen by
 * model kind. It also checks the settings for duplicates and prints them to the console. It also
 * holds runtime helpers that project JObjects and emit value-reading expressions. Helpers that
 * interpolate the model rely on ModelConfig.ToString returning Name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.API.Schema;

namespace GarsaTec.Syntax.Common;

using Settings;

public static class SyntaxHelper
{
    /// <summary>
    /// Drops null or whitespace items, then joins with postfix plus a newline: ["a", "", "b"] with
    /// "," gives "a," then a newline, then "b".
    /// </summary>
    public static string Join(this IEnumerable<string> arr, string postfix = "") => string.Join(postfix + "\n", arr.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>
    /// Emits an auto-property, e.g. public decimal Price { get; set; }.
    /// </summary>
    public static string ToSyntax(this PropertyConfig property) => $"public {property.Type} {property.Name} {{ get; set; }}";

    /// <summary>
    /// Emits an EF Core mapping line that passes the value through ToUtc in both directions.
    /// </summary>
    public static string GetDateConvention(this PropertyConfig property) => "builder.Property(x => x." + property.Name + ").HasConversion(time => time.ToUtc() , time => time.ToUtc());";

    /// <summary>
    /// Stores the JObject as jsonb text written by ToIndentedJson and read back with JObject.Parse;
    /// the JArray variant below mirrors it.
    /// </summary>
    public static string GetJObjectConvention(this PropertyConfig property) => "builder.Property(x => x." + property.Name + ").HasColumnType(\"jsonb\").HasConversion(v =>v.ToIndentedJson(), v => JObject.Parse(v));";

    public static string GetJArrayConvention(this PropertyConfig property) => "builder.Property(x => x." + property.Name + ").HasColumnType(\"jsonb\").HasConversion(v =>v.ToIndentedJson(), v => JArray.Parse(v));";


    /// <summary>
    /// Name Order with suffix Api gives GenericCRUD.Order.Api, and a null suffix gives
    /// GenericCRUD.Order.
    /// </summary>
    public static string AssemblyName(this ModelConfig model, string suffix = null) => "GenericCRUD." + model.Name + (suffix != null ? "." + suffix : "");

    public static string Context(this ModelConfig model) => model.Name + "Context";
    
    public static string Repository(this ModelConfig model) => model.Name + "Repository";

    public static string ToTable(this ModelConfig model) => model.Table;

    /// <summary>
    /// For model Order and command Add: Command gives AddOrderCommand, Result gives AddOrderResult
    /// and Handler gives OrderAddCommandHandler.
    /// </summary>
    public static string Command(this ModelConfig model, string commandName) => commandName + model + "Command";
    
    public static string Result(this ModelConfig model, string commandName) => commandName+ model+"Result";

    public static string Handler(this ModelConfig model, string commandName) => model + commandName + "CommandHandler";

    public static string Entity(this ModelConfig model, string suffix = "") => model.Name + suffix + "Entity";
    
    /// <summary>
    /// Configuration("Detail") on Order gives OrderDetailEntityConfiguration.
    /// </summary>
    public static string Configuration(this ModelConfig model, string suffix = "") => model.Entity(suffix) + "Configuration";
    
    public static string Collection(this ModelConfig model, string suffix = "") => model.Name + suffix + "Collection";

    /// <summary>
    /// Order gives OrderId. The replacements act on the joined text, so Merchant gives MercId and
    /// Operator gives AuthId.
    /// </summary>
    public static string Id(this ModelConfig model) => (model.Name + "Id").Replace("MerchantId" , "MercId").Replace("OperatorId" , "AuthId");

    /// <summary>
    /// Configured properties, minus the base history names for history kinds; an unknown Type
    /// throws.
    /// </summary>
    public static IEnumerable<PropertyConfig> GetProperties(this ModelConfig model)
    {
        return model.Type switch
        {
            ModelTypes.DapperSimple  => model.Properties ,
            ModelTypes.DapperHistory => model.Properties.SkipBaseHistory() ,
            ModelTypes.Simple        => model.Properties ,
            ModelTypes.History => model.Properties.SkipBaseHistory() ,
            _                        => throw new Exception("GetProperties") 
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive on Name.
    /// </summary>
    public static IEnumerable<PropertyConfig> SkipBaseHistory(this PropertyConfig[] properties)
    {
        string[] baseNames = ["Name", "Enabled", "Deleted", "Created", "Updated", "DetailId" , "EntityId"];
        return properties.Where(x => !baseNames.Contains(x.Name)); 
    }

    /// <summary>
    /// History kinds add a Detail entity type argument, e.g.
    /// BaseCRUDHistoryRepository&lt;OrderEntity, OrderDetailEntity,long&gt;.
    /// </summary>
    public static string BaseRepository(this ModelConfig model) => model.Type switch
    {
        ModelTypes.DapperSimple =>  $"BaseCRUDDapperSimpleRepository<{model.Entity()}, {model.KeyType}>" ,
        ModelTypes.DapperHistory => $"BaseCRUDDapperHistoryRepository<{model.Entity()}, {model.Entity("Detail")},{model.KeyType}>" ,
        ModelTypes.Simple        =>  $"BaseCRUDSimpleRepository<{model.Entity()}, {model.KeyType}>" ,
        ModelTypes.History       =>  $"BaseCRUDHistoryRepository<{model.Entity()}, {model.Entity("Detail")},{model.KeyType}>" ,
        _                        => throw new Exception("ResolveName")
    };
    

    /// <summary>
    /// This is the repository type that the generated handler takes in its constructor; unknown
    /// kinds throw.
    /// </summary>
    public static string ResolveRepository(this ModelConfig model) => model.Type switch
    {
        ModelTypes.DapperSimple  => $"ICRUDDapperSimpleRepository<JObject, {model.Entity()}, {model.KeyType}>" ,
        ModelTypes.DapperHistory => $"ICRUDDapperHistoryRepository<JObject, {model.Entity()}, {model.Entity("Detail")}, {model.KeyType}>" ,
        ModelTypes.Simple        => $"ICRUDSimpleRepository<JObject, {model.Entity()}, {model.KeyType}>" ,
        ModelTypes.History       => $"ICRUDHistoryRepository<JObject, {model.Entity()}, {model.KeyType}>" ,
        _                        => throw new Exception("ResolveName")
    };

    /// <summary>
    /// Checks names first, then tables, and throws on the first kind of duplicate with the
    /// duplicated values joined. Join drops blank keys, so models that share a null or blank Table
    /// are not reported.
    /// </summary>
    public static void CheckUnique(this ModelConfig[] models)
    {
        var dupNames = Join(models.GroupBy(x => x.Name).Where(x => x.Count()     > 1).Select(x => x.Key), ",");
        if (!string.IsNullOrWhiteSpace(dupNames)) 
        {
            throw new Exception("Дублирующиеся названия моделей " + dupNames);
        }
        var dupSchemas = Join(models.GroupBy(x => x.Table).Where(x => x.Count() > 1).Select(x => x.Key), ",");
        if (!string.IsNullOrWhiteSpace(dupSchemas)) 
        {
            throw new Exception("Дублирующиеся названия таблиц " + dupSchemas);
        }
    }

    /// <summary>
    /// Prints one block per model: a header with table, kind and identity, then one indented line
    /// per property with its type and any constraints.
    /// </summary>
    public static void ConsoleInfo(this ModelConfig[] models) => Console.WriteLine(Join(models.Select(m =>
    {
        var builder = new StringBuilder();
        builder.AppendLine($"{m.Name} [schema:{m.Table}, type:{m.Type}, identity:{m.Identity}]");
        builder.AppendLine($"{Join(m.Properties.Select(x => $"    {x.Name} : {x.Type} {x.ConsoleInfo()}") , "")} ");
        return builder.ToString();
    }) ,""));

    /// <summary>
    /// Returns null when no constraint is set; otherwise it returns something like { Min:1 , then a
    /// newline, then MaxLength:50 }, because Join puts a newline after each separator. An empty
    /// Enums array counts as unset.
    /// </summary>
    private static string? ConsoleInfo(this PropertyConfig config)
    {
        var arr = new []{
                GetString("Min" , config.Min) ,
                GetString("Max" , config.Max) ,
                GetString("MinLength" , config.MinLength) ,
                GetString("MaxLength" , config.MaxLength) ,
                GetString("Enums" ,config.Enums is null ? null : config.Enums.Length == 0 ? null : config.Enums.ToJson()) ,
                GetString("Pattern" ,config.Pattern)
            };
        return arr.Any(x => x is not null) ? "{ " + Join(arr.Where(x => x is not null), " , ") + " }" : null;
    }

    private static string? GetString(string name, object? value) => value is null ? null : $"{name}:{value}";
        

    /// <summary>
    /// Delegates to SchemaToolkit; the generated Add and update schemas call this at runtime.
    /// </summary>
    public static JSchema GetJSchema(this IEnumerable<PropertyConfig> properties , JSchema schema = null) => SchemaToolkit.GetJSchema(properties, schema);
        
    /// <summary>
    /// With null or empty returnProperties the model is returned as is. Otherwise each path is read
    /// with SelectToken and stored under its last segment: Detail.Price lands under Price, and a
    /// later path ending in the same segment overwrites an earlier one.
    /// </summary>
    public static JObject Transform(this JObject? model, string[] returnProperties)
    {
        return returnProperties?.Any() == true
            ? returnProperties.Aggregate(new JObject(), 
                (result, returnProperty) =>
                {
                    var propertyName = returnProperty.Split(".").Last();
                    result[propertyName] = model.SelectToken(returnProperty);
                    return result;
                })
            : model;
    }

    /// <summary>
    /// The Guid cases go through Value&lt;object&gt;().ToString() so the parse accepts the token
    /// whatever its JSON type; each nullable Guid gets a variable of its own. When propertyName is
    /// null, the generated call has no argument.
    /// </summary>
    public static string GetValueSyntax(string objectName , string type , string? propertyName = null)
    {
        // With propertyName Price the out variable is outputPrice, so different properties get
        // different names; with null it is output.
        var output = "output" + propertyName;
        propertyName = propertyName is null ? "" :  "\"" + propertyName + "\"";
        // Example: ("command", "int", "Count") gives command.Value<int>("Count"). TimeSpan and
        // TimeSpan? are cast from Value<JToken> instead.
        return type switch
        {
            "Guid" =>    $"Guid.Parse({objectName}.Value<object>({propertyName}).ToString())" ,
            "Guid?" =>   $"Guid.TryParse({objectName}.Value<object>({propertyName})?.ToString(), out var {output}) ? {output} : (Guid?)null" ,
            "TimeSpan" or "TimeSpan?" => $"({type}){objectName}.Value<JToken>({propertyName})" ,
            _ => $"{objectName}.Value<{type}>({propertyName})"
        };
    }
}
