/*
 * Produces C# source text for the JSchema that describes each base CRUD command's input, to be
 * embedded in generated handlers. GetJSchema maps a command name to a builder. Most builders wrap
 * their property entries in Root, while Add returns an expression evaluated at runtime. Several
 * fragments refer to _config, the ModelConfig field of the generated handler class, so they only
 * compile there. The property-list helpers decide which configured, key and Name properties a
 * model's add and update payloads carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarsaTec.Implementations.Conditions;
using SAL.API.Schema;
using Newtonsoft.Json.Linq;

namespace GarsaTec.Syntax.Common;

using Settings;

public static class BaseJSchemas
{
    /// <summary>
    /// Unknown command names throw, so only the names in HandlerNames can be generated.
    /// </summary>
    public static string GetJSchema(this ModelConfig model, string commandName) =>
        commandName switch
        {
            HandlerNames.Add          => Add(model, commandName),
            HandlerNames.AddList      => AddList(model, commandName),
            HandlerNames.Get          => Get(model, commandName),
            HandlerNames.GetList      => GetList(model, commandName),
            HandlerNames.GetAll       => GetAll(model, commandName),
            HandlerNames.Update       => Update(model, commandName),
            HandlerNames.UpdateAll    => UpdateAll(model, commandName),
            HandlerNames.UpdateList   => UpdateList(model, commandName),
            HandlerNames.Delete       => Delete(model, commandName),
            HandlerNames.DeleteAll    => DeleteAll(model, commandName),
            HandlerNames.DeleteList   => DeleteList(model, commandName),
            HandlerNames.QuerySql     => QuerySql(model, commandName),
            HandlerNames.QueryFilter  => QueryFilter(model, commandName),
            HandlerNames.GetHistory   => GetHistory(model, commandName),
            HandlerNames.GetHistories => GetHistories(model, commandName),
            HandlerNames.ChangeActivity => ChangeActivity(model, commandName),
            HandlerNames.ChangeActivityList => ChangeActivityList(model, commandName),
            HandlerNames.Config => Config(model, commandName),
            _                         => throw new Exception("Unknown base HandlerName - " + commandName)
        };

    /// <summary>
    /// Emits the enum's member names as comma-separated C# string literals for an Enum = { ... }
    /// initializer; for members A and B the output is "A","B".
    /// </summary>
    public static string GetEnums<T>() where T : struct, Enum => 
        "\"" + string.Join("\",\"", Enum.GetValues<T>().Select(x => x.ToString())) + "\"";

    /// <summary>
    /// Only history kinds accept the optional boolean CreateHistory flag. The entry ends with a
    /// comma so it can precede the next entry, and other kinds get an empty string.
    /// </summary>
    private static string CreateHistory(this ModelConfig model) => model is { Type: ModelTypes.History or ModelTypes.DapperHistory } ? "[\"CreateHistory\"]   = new JSchema() { Type = JSchemaType.Boolean | JSchemaType.Null  },"  : "";

    /// <summary>
    /// Synthesizes the key as a required property from KeyName and KeyType, which by default is a
    /// required long Id.
    /// </summary>
    private static PropertyConfig GetKeyPropertyConfig(this ModelConfig config) =>
        new ()
        {
            Name       = config.KeyName,
            Type       = config.KeyType,
            IsRequired = true
        };

    /// <summary>
    /// History kinds get Name back as a required string after SkipBaseHistory removed any
    /// configured Name.
    /// </summary>
    private static PropertyConfig GetNamePropertyConfig(this ModelConfig config) =>
        new ()
        {
            Name       = "Name",
            Type       = "string",
            IsRequired = true
        };

    /// <summary>
    /// Properties of add payloads, where the key is appended only when Identity is false. Example:
    /// a History model with properties Name, Price and Created and Identity true yields Price, then
    /// a required string Name.
    /// </summary>
    public static IEnumerable<PropertyConfig> GetAllProperties(this ModelConfig config)
    {
        var result = config.GetProperties();
        if (!config.Identity)
        {
            result = result.Concat([config.GetKeyPropertyConfig()]);
        }
        if (config.Type is ModelTypes.History or ModelTypes.DapperHistory)
        {
            result = result.Concat([config.GetNamePropertyConfig()]);
        }
        return result;
    }

    /// <summary>
    /// Same as GetAllProperties, but the key is always appended; the Update, UpdateList and
    /// UpdateAll schemas use this.
    /// </summary>
    public static IEnumerable<PropertyConfig> GetAllPropertiesWithKey(this ModelConfig config)
    {
        var result = config.GetProperties().Concat([config.GetKeyPropertyConfig()]);
        if (config.Type is ModelTypes.History or ModelTypes.DapperHistory)
        {
            result = result.Concat([config.GetNamePropertyConfig()]);
        }
        return result;
    }
        

    /// <summary>
    /// String gives String, and int and long both give Integer. Any other type throws, which stops
    /// generation of every schema that embeds the key.
    /// </summary>
    public static string GetKeyJSchema(this string type) => 
        type switch
        {
            "string"                    => "new JSchema() { Type = JSchemaType.String}" ,
            "int"                       => "new JSchema() { Type = JSchemaType.Integer}" ,
            "long"                      => "new JSchema() { Type = JSchemaType.Integer}" ,
            _                           => throw new Exception("")
        };

    /// <summary>
    /// Wraps the entries in a target-typed object initializer, which resolves to JSchema from the
    /// generated method's return type. The body must be comma-separated dictionary entries or
    /// empty.
    /// </summary>
    public static string Root(Func<string> body) => "new ()\n                {\n                    Type       = JSchemaType.Object ,\n                    Properties = {" + body() + "}\n                }\n                ";
        

    /// <summary>
    /// No Root wrapper: the schema is computed when the generated handler runs, from its _config.
    /// </summary>
    private static string Add(ModelConfig model, string commandName) => "_config.GetAllProperties().GetJSchema()";

    /// <summary>
    /// The array items reuse the Add schema.
    /// </summary>
    private static string AddList(ModelConfig model, string commandName) => Root(() =>
    {
        return
            @"
                [""Models""] = new JSchema()
                {
                    Type  = JSchemaType.Array ,
                    Items =  {_config.GetAllProperties().GetJSchema()}
                }
                ";
    });

    /// <summary>
    /// Takes only the key, named after KeyName; with the defaults this is ["Id"] as an Integer.
    /// </summary>
    private static string Get(ModelConfig model, string commandName) =>
        Root(() =>
        {

            return $@"
                [""{model.KeyName}""] =  {model.KeyType.GetKeyJSchema()} 
                ";
        });

    /// <summary>
    /// Dapper kinds accept an optional Limit defaulting to 1000, Simple and History take an empty
    /// object, and any other Type throws.
    /// </summary>
    private static string GetAll(ModelConfig model, string commandName)
    {
        string result;
        switch (model.Type)
        {
            case ModelTypes.DapperHistory:
            case ModelTypes.DapperSimple:

                result = Root(() =>
                {
                    return
                        @"
                [""Limit""]   = new JSchema() { Type = JSchemaType.Integer | JSchemaType.Null , Default = 1000 } ,
                ";
                });

                break;

            case ModelTypes.Simple:
            case ModelTypes.History:

                result = Root(() =>
                {
                    return
                        @"
                ";
                });

                break;

            default:
                throw new Exception("");
        }
        return result;
    }

    /// <summary>
    /// Expects Ids, an array whose items use the key schema; DeleteList and ChangeActivityList emit
    /// the same shape.
    /// </summary>
    private static string GetList(ModelConfig model, string commandName) => Root(() => 
    {
        return "\n                [\"Ids\"] = new JSchema()\n                {\n                    Type  = JSchemaType.Array ,\n                    Items =  { " + model.KeyType.GetKeyJSchema() + " }\n                }\n                ";
    });

    private static string Update(ModelConfig model, string commandName)=>
        Root(() =>
        {
            // CreateHistory supplies its own trailing comma, so for non-history kinds Model is the
            // first entry.
            return "\n                " + model.CreateHistory() + "\n                [\"Model\"] = _config.GetAllPropertiesWithKey().GetJSchema()\n                ";
        });

    private static string UpdateList(ModelConfig model, string commandName) =>
        Root(() =>
        {
            // UpdateAll below emits identical text.
            return "\n                " + model.CreateHistory() + "\n                [\"Models\"] = new JSchema()\n                {\n                    Type  = JSchemaType.Array ,\n                    Items =  {_config.GetAllPropertiesWithKey().GetJSchema()}\n                }\n                ";
        });
    
    private static string UpdateAll(ModelConfig model, string commandName) =>
        Root(() =>
        {
            return "\n                " + model.CreateHistory() + "\n                [\"Models\"] = new JSchema()\n                {\n                    Type  = JSchemaType.Array ,\n                    Items =  {_config.GetAllPropertiesWithKey().GetJSchema()}\n                }\n                ";
        });

    /// <summary>
    /// Delete, GetHistories and ChangeActivity share Get's single-key shape.
    /// </summary>
    private static string Delete(ModelConfig model, string commandName) =>
        Root(() =>
        {
            return $@"
                [""{model.KeyName}""] =  {model.KeyType.GetKeyJSchema()} 
                ";
        });

    /// <summary>
    /// DeleteAll and Config take an object with no declared properties.
    /// </summary>
    private static string DeleteAll(ModelConfig model, string commandName) => Root(() =>
    {
        return
            @"
                ";
    });

    private static string DeleteList(ModelConfig model, string commandName) => Root(() => 
    {
        return "\n                [\"Ids\"] = new JSchema()\n                {\n                    Type  = JSchemaType.Array ,\n                    Items =  { " + model.KeyType.GetKeyJSchema() + " }\n                }\n                ";
    });

    private static string QuerySql(ModelConfig model, string commandName) => Root(() =>
    {
        return
            @"
                [""Query""]   = new JSchema() { Type = JSchemaType.String } 
                ";
    });


    /// <summary>
    /// The string is verbatim and interpolated, so quotes and literal braces are doubled. Each
    /// condition matches either a leaf (Name, Type, Compare, Value, defaulting to Id, long, Equal,
    /// 1) or a nested group with its own Operator and Conditions, so filters can nest. Limit
    /// defaults to 10 and Offset to 0, and OrderBy, if given, requires both Name and Desc.
    /// </summary>
    private static string QueryFilter(ModelConfig model, string commandName) =>
        Root(() =>
    {
            return $@"
                [""Filter""] = new JSchema()
                {{
                    Type = JSchemaType.Object | JSchemaType.Null,
                    Properties =
                    {{
                        [""Operator""] = new JSchema() {{ Type = JSchemaType.String, Default = ""And"", Enum = {{ {GetEnums<ConditionOperator>()} }} }},
                        [""Conditions""] = new JSchema()
                        {{
                            Type = JSchemaType.Array,
                            Items =
                            {{
                                new JSchema()
                                {{
                                    Type = JSchemaType.Object,
                                    AnyOf =
                                    {{
                                        new JSchema()
                                        {{
                                            Type = JSchemaType.Object,
                                            Properties =
                                            {{
                                                [""Name""]    = new JSchema() {{ Type = JSchemaType.String , Default = ""Id"" }},
                                                [""Type""]    = new JSchema() {{ Type = JSchemaType.String , Default = ""long"" }},
                                                [""Compare""] = new JSchema() {{ Type = JSchemaType.String , Default = ""Equal"" , Enum = {{ {GetEnums<CompareOperator>()} }} }},
                                                [""Value""]   = new JSchema() {{ Type = JSchemaType.Null | JSchemaType.String | JSchemaType.Boolean | JSchemaType.Integer | JSchemaType.Number | JSchemaType.Object | JSchemaType.Array , Default = 1 }},
                                            }}
                                        }},
                                        new JSchema()
                                        {{
                                            Type = JSchemaType.Object,
                                            Properties =
                                            {{
                                                [""Operator""]   = new JSchema() {{ Type = JSchemaType.String, Default = ""And"", Enum = {{ {GetEnums<ConditionOperator>()} }} }},
                                                [""Conditions""] = new JSchema() {{ Type = JSchemaType.Array }},
                                            }}
                                        }}
                                    }}
                                }}
                            }}
                        }}
                    }}
                }},
                [""Limit""] = new JSchema() {{ Type = JSchemaType.Integer | JSchemaType.Null , Default = 10}},
                [""Offset""] = new JSchema() {{ Type = JSchemaType.Integer | JSchemaType.Null , Default = 0}},
                [""OrderBy""] = new JSchema()
                {{
                    Type = JSchemaType.Object | JSchemaType.Null,
                    Required = {{ ""Name"", ""Desc"" }},
                    Properties =
                    {{
                        [""Name""] = new JSchema() {{ Type = JSchemaType.String , Default = ""Id"" }},
                        [""Desc""] = new JSchema() {{ Type = JSchemaType.Boolean , Default = true}}
                    }}
                }}
";
        });


    /// <summary>
    /// Adds a Date string in date-time format beside the key.
    /// </summary>
    private static string GetHistory(ModelConfig model, string commandName)=>
        Root(() =>
        {
            return $@"
                [""{model.KeyName}""] =  {model.KeyType.GetKeyJSchema()} ,
                [""Date""]   = new JSchema() {{ Type = JSchemaType.String , Format =""date-time"" }} ,
                ";
        });

    private static string GetHistories(ModelConfig model, string commandName)=>
        Root(() =>
        {
            return $@"
                [""{model.KeyName}""] =  {model.KeyType.GetKeyJSchema()} 
                ";
        });

    private static string ChangeActivity(ModelConfig model, string commandName)=>
        Root(() =>
        {
            return $@"
                [""{model.KeyName}""] =  {model.KeyType.GetKeyJSchema()} 
                ";
        });

    private static string ChangeActivityList(ModelConfig model, string commandName) =>
        Root(() =>
        {
            return "\n                [\"Ids\"] = new JSchema()\n                {\n                    Type  = JSchemaType.Array ,\n                    Items =  { " + model.KeyType.GetKeyJSchema() + " }\n                }\n                ";
        });

    private static string Config(ModelConfig model, string commandName)=>
        Root(() =>
        {
            return @"
                ";
        });
}
