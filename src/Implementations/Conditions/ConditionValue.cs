/*
 * Turns one field test into a PostgreSQL-style SQL fragment and adds its bound values to a shared
 * DynamicParameters. GetStatement picks the SQL form by Compare, quotes Name into a column
 * reference through ColumnName, and names each parameter from the current parameter count. It
 * converts Value to a CLR value according to Type. For the JSON operators, Type holds the SQL
 * operator text instead of a type name and is checked by JsonOperator. IsNull and IsNotNull read
 * neither Value nor Type.
 */
using System;
using System.Linq;
using Dapper;
using Newtonsoft.Json.Linq;

namespace GarsaTec.Implementations.Conditions;

public class ConditionValue : IValueCondition
{
    public string    Name     { get; set; }
    public CompareOperator Compare   { get; set; }
    public JToken    Value    { get; set; }
    public string    Type     { get; set; }

    public ConditionValue()
    {
    }

    public ConditionValue(string name, CompareOperator compare, string type, JToken value)
    {
        Name = name;
        Compare = compare;
        Type = type;
        Value = value;
    }

    public ConditionValue(string name, CompareOperator compare)
    {
        Name = name;
        Compare = compare;
    }

    public string GetStatement(DynamicParameters parameters)
    {
        switch (Compare)
        {
            case CompareOperator.JsonIn:
            case CompareOperator.JsonNotIn:

                var jsonParameterName = GetParameterName(parameters);

                var notFlag = Compare == CompareOperator.JsonIn ? "" : "NOT";
                        
                // Value is sent as its JSON text and cast to jsonb in SQL, so Type is not used as
                // a type name here.
                parameters.Add(jsonParameterName, this.Value.ToString());

                // With Name "tags", Type "@>" and Compare JsonNotIn, this yields NOT "tags" @>
                // @p_0::jsonb.
                return $@"{notFlag} {this.ColumnName} {JsonOperator} @{jsonParameterName}::jsonb";

            case CompareOperator.Between:
            case CompareOperator.NotBetween:

                // Each name must be added before the next is taken, because names come from the
                // current count: with no parameters yet, left becomes p_0 and right p_1. Value
                // must be an object with Left and Right keys, each converted by Type.
                var leftParameterName  = GetParameterName(parameters);
                        
                parameters.Add(leftParameterName, this.GetValue(Value["Left"]));
                        
                var rightParameterName = GetParameterName(parameters);
                        
                parameters.Add(rightParameterName, this.GetValue(Value["Right"]));
                        
                var betweenFlag = Compare == CompareOperator.Between ? "" : "NOT";
                        
                // SQL BETWEEN includes both ends.
                return $@"{this.ColumnName} {betweenFlag} BETWEEN @{leftParameterName} AND @{rightParameterName}";
                        
            case CompareOperator.IsNull:
                return this.ColumnName + " IS NULL";
                        
            case CompareOperator.IsNotNull:
                return this.ColumnName + " IS NOT NULL";
                        
            default:

                var parameterName = GetParameterName(parameters);
                        
                parameters.Add(parameterName, GetValue(this.Value));

                switch (this.Compare)
                {
                    case CompareOperator.Equal:
                        return this.ColumnName + " = @" + parameterName;

                    case CompareOperator.NotEqual:
                        return this.ColumnName + " != @" + parameterName;

                    case CompareOperator.LessThan:
                        return this.ColumnName + " < @" + parameterName;
                        
                    case CompareOperator.LessThanOrEqual:
                        return this.ColumnName + " <= @" + parameterName;
                        
                    case CompareOperator.GreaterThan:
                        return this.ColumnName + " > @" + parameterName;
                        
                    case CompareOperator.GreaterThanOrEqual:
                        return this.ColumnName + " >= @" + parameterName;

                    case CompareOperator.StartsWith:
                        // CONCAT adds the wildcard around the bound value inside SQL, so the
                        // parameter itself carries only the text to match.
                        return this.ColumnName + " LIKE CONCAT(@" + parameterName + ",'%')";
                        
                    case CompareOperator.NotStartsWith:
                        return this.ColumnName + " NOT LIKE CONCAT(@" + parameterName + ",'%')";
                        
                    case CompareOperator.Contains:
                        return this.ColumnName + " LIKE CONCAT('%',@" + parameterName + ",'%')";
                        
                    case CompareOperator.NotContains:
                        return this.ColumnName + " NOT LIKE CONCAT('%',@" + parameterName + ",'%')";
                        
                    case CompareOperator.EndsWith:
                        return this.ColumnName + " LIKE CONCAT('%',@" + parameterName + ")";
                        
                    case CompareOperator.NotEndsWith:
                        return this.ColumnName + " NOT LIKE CONCAT('%',@" + parameterName + ")";
                        
                    case CompareOperator.Regex:
                        // ~* is PostgreSQL's case-insensitive regex match and ~ is the
                        // case-sensitive one.
                        return $"{this.ColumnName} ~* @{parameterName}";
                        
                    case CompareOperator.NotRegex:
                        return "NOT " + this.ColumnName + " ~* @" + parameterName;
                        
                    case CompareOperator.RegexCase:
                        return $"{this.ColumnName} ~ @{parameterName}";
                        
                    case CompareOperator.NotRegexCase:
                        return "NOT " + this.ColumnName + " ~ @" + parameterName;

                    // = ANY matches when the column equals any element, and != ALL when it differs
                    // from every element. Both compare against an array parameter, so Type needs
                    // an array name such as "int[]" or "string[]".
                    case CompareOperator.In:
                        return this.ColumnName + " = ANY(@" + parameterName + ")";

                    case CompareOperator.NotIn:
                        return this.ColumnName + " != ALL(@" + parameterName + ")";

                    default:
                        throw new ArgumentOutOfRangeException($"Unknown '{Compare.ToString()}' CompareType");
                        
                }
        }
    }
    
    /// <summary>
    /// Lowercases the whole name, splits it on dots and double-quotes each part, doubling any quote
    /// inside. Details.Amount becomes "details"."amount", and a"b becomes "a""b".
    /// </summary>
    private string ColumnName => string.Join(".", Name.ToLower().Split('.').Select(part => "\"" + part.Replace("\"", "\"\"") + "\""));

    private string JsonOperator
    {
        get
        {
            if (string.IsNullOrEmpty(Type) || Type.Any(c => !"+-*/<>=~!@#%^&|`?".Contains(c)) || Type.Contains("--") || Type.Contains("/*"))
                throw new ArgumentOutOfRangeException($"Unknown '{Type}' json operator");

            return Type;
        }
    }
    
    /// <summary>
    /// Naming from the count keeps names unique only while every name is added before the next is
    /// requested. On an empty bag this returns p_0; after one Add it returns p_1.
    /// </summary>
    private static string GetParameterName(DynamicParameters parameters)
    {
        return $"p_{parameters.ParameterNames.Count()}";
    }
    
    /// <summary>
    /// Type is matched exactly and case-sensitively. "json" passes the token's JSON text unchanged,
    /// and any unlisted name throws.
    /// </summary>
    private object GetValue(JToken value)
    {
        return Type switch
        {
            "bool"      => value.ToObject<bool>(),
            "string"    => value.ToObject<string>(),
            "string[]"  => value.ToObject<string[]>(),
            "int"       => value.ToObject<int>(),
            "int[]"     => value.ToObject<int[]>(),
            "long"      => value.ToObject<long>(),
            "long[]"    => value.ToObject<long[]>(),
            "decimal"   => value.ToObject<decimal>(),
            "decimal[]" => value.ToObject<decimal[]>(),
            "DateTime"  => value.ToObject<DateTime>(),
            "DateTime[]"=> value.ToObject<DateTime[]>(),
            "TimeSpan"  => value.ToObject<TimeSpan>(),
            "TimeSpan[]"=> value.ToObject<TimeSpan[]>(),
            "Guid"      => value.ToObject<Guid>(),
            "Guid[]"    => value.ToObject<Guid[]>(),
            "json"      => value.ToString(),
            _           => throw new Exception("Unknown type " + Type)
        };
    }
}
