/*
 * Evaluates one field test directly against an in-memory record, as the counterpart of the SQL
 * fragment built by ConditionValue. Predicate resolves the field name (prefixing Details. for
 * History models) and reads the field by reflection, or keeps the whole record for JSON operators.
 * It then converts Value by Type and dispatches on Compare to equality, ordering, text, regex,
 * range or JSON-path checks. The helpers are static and depend only on their arguments.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GarsaTec.Implementations.Conditions
{
    public class JConditionValue : IJValueCondition
    {
        public string    Name     { get; set; }
        public CompareOperator Compare   { get; set; }
        public JToken    Value    { get; set; }
        public string    Type     { get; set; }

        public JConditionValue()
        {
        }

        public JConditionValue(string name, CompareOperator compare, string type, JToken value)
        {
            Name = name;
            Compare = compare;
            Type = type;
            Value = value;
        }

        public JConditionValue(string name, CompareOperator compare)
        {
            Name = name;
            Compare = compare;
        }

        public bool Predicate<T>(T value, Settings.ModelConfig config)
        {
            var propertyName = GetPropertyName(Name, config);

            // The JSON operators need the whole record because they serialize it and query it by
            // path. Every other operator works on the single field value, which is null when the
            // path is missing.
            object entityValue = Compare switch
            {
                CompareOperator.JsonPath     => value,
                CompareOperator.JsonIn         => value,
                CompareOperator.JsonNotIn      => value,
                CompareOperator.JsonArrayIn    => value,
                CompareOperator.JsonArrayNotIn => value,
                _                            => GetPropertyValue(value, propertyName)
            };
            
            // This runs for every operator. A non-null Value whose Type is missing from GetValue
            // throws even where the case ignores targetValue, such as In, Between or IsNull.
            var targetValue = GetValue(Value, Type);
         
            switch (Compare)
            {
                case CompareOperator.Equal:
                    // object.Equals needs the same boxed type: an int field 5 and a long target 5
                    // are not equal, so Type must match the property's CLR type.
                    return Equals(entityValue, targetValue);
                
                case CompareOperator.NotEqual:
                    return !Equals(entityValue, targetValue);

                case CompareOperator.In:
                    // Value is read as an object array, where Json.NET gives whole numbers as long
                    // and text as string. Membership uses Equals on those boxed values, and Type
                    // plays no part in it.
                    return Value.ToObject<object[]>().Contains(entityValue);

                case CompareOperator.NotIn:
                    return !Value.ToObject<object[]>().Contains(entityValue);

                case CompareOperator.GreaterThan:
                    // The ordering helpers unbox the field with an exact cast, so the field's
                    // runtime type must be the one Type names, and a null field throws.
                    return GreaterThan(Type, entityValue, targetValue);

                case CompareOperator.GreaterThanOrEqual:
                    return GreaterThanOrEqual(Type, entityValue, targetValue);

                case CompareOperator.LessThan:
                    return LessThan(Type, entityValue, targetValue);

                case CompareOperator.LessThanOrEqual:
                    return LessThanOrEqual(Type, entityValue, targetValue);

                case CompareOperator.Regex:
                    // targetValue is used as the pattern text, and a null field is matched as an
                    // empty string.
                    return System.Text.RegularExpressions.Regex.IsMatch(String(entityValue), $"{targetValue}",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                case CompareOperator.RegexCase:
                    return System.Text.RegularExpressions.Regex.IsMatch(String(entityValue), $"{targetValue}");

                case CompareOperator.NotRegex:
                    return !System.Text.RegularExpressions.Regex.IsMatch(String(entityValue), $"{targetValue}",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                case CompareOperator.NotRegexCase:
                    return !System.Text.RegularExpressions.Regex.IsMatch(String(entityValue), $"{targetValue}");

                case CompareOperator.IsNull:
                    return entityValue == null;

                case CompareOperator.IsNotNull:
                    return entityValue != null;

                case CompareOperator.Contains:
                    // string.Contains compares ordinally, while StartsWith and EndsWith with a
                    // string argument use the current culture.
                    return String(entityValue).Contains(String(targetValue));

                case CompareOperator.NotContains:
                    return !String(entityValue).Contains(String(targetValue));

                case CompareOperator.StartsWith:
                    return String(entityValue).StartsWith(String(targetValue));

                case CompareOperator.NotStartsWith:
                    return !String(entityValue).StartsWith(String(targetValue));

                case CompareOperator.EndsWith:
                    return String(entityValue).EndsWith(String(targetValue));

                case CompareOperator.NotEndsWith:
                    return !String(entityValue).EndsWith(String(targetValue));

                case CompareOperator.Between:
                    // Value must be a JSON array [min, max] here, not the Left/Right object that
                    // ConditionValue reads.
                    return Between(Type, entityValue, (JArray)Value);

                case CompareOperator.NotBetween:
                    return !Between(Type, entityValue, (JArray)Value);

                case CompareOperator.JsonPath:
                    // The record, or an empty object when it is null, is serialized to a JObject.
                    // The test passes when the path in targetValue selects at least one token, so
                    // JsonPath and JsonIn give the same result.
                    return JObject.FromObject(entityValue ?? new {}).SelectTokens(String(targetValue)).Any();

                case CompareOperator.JsonIn:
                    return JObject.FromObject(entityValue ?? new {}).SelectTokens(String(targetValue)).Any();

                case CompareOperator.JsonNotIn:
                    return !JObject.FromObject(entityValue ?? new {}).SelectTokens(String(targetValue)).Any();

                case CompareOperator.JsonArrayIn:
                    // Passes the whole record, with the resolved property name used as a JSON
                    // path.
                    return JsonArrayIn(value, targetValue, propertyName);

                case CompareOperator.JsonArrayNotIn:
                    return !JsonArrayIn(value, targetValue, propertyName);

                default:
                    throw new ArgumentOutOfRangeException(Compare.ToString());
            }
        }

        /// <summary>
        /// True when any token found at propertyName in the serialized record equals any element of
        /// the target array. With [1, 2] as the target and a record whose path holds 2, it returns
        /// true; a null record gives false.
        /// </summary>
        private static bool JsonArrayIn(object entityValue, object targetValue, string propertyName)
        {
            if (entityValue == null)
                return false;
            
            var parentNodes = JObject.FromObject(entityValue).SelectTokens(propertyName);
            var targetArr = JArray.FromObject(targetValue);
            
            return parentNodes.Any(x => targetArr.Any(y => y.Equals(x)));
        }

        private static string String(object value)
        {
            // Gives the string form of any value for the text and regex tests, with null giving an
            // empty string.
            return (Convert.ToString(value) ?? string.Empty);
        }

        private static string GetPropertyName(string name, Settings.ModelConfig config)
        {
            // Only History models rewrite names, and only a name that exactly matches a configured
            // property: Amount becomes Details.Amount, and any other name is kept.
            if (config.Type != Settings.ModelTypes.History)
                return name;

            if (config.Properties.All(x => x.Name != name))
                return name;
            
            return "Details" + '.' + name;
        }
        
        private static object GetPropertyValue<T>(T value, string name)
        {
            // Splits at the first dot only and recurses, so Details.Amount reads Details and then
            // Amount on that result. A null anywhere along the path gives null.
            if (name.Contains('.'))
            {
                var subNames = name.Split(new [] { '.' }, 2);
                return GetPropertyValue(GetPropertyValue(value, subNames[0]), subNames[1]);
            }
            
            // Reflection looks up a public property by its exact, case-sensitive name on the
            // runtime type; a missing property gives null.
            var property = value?.GetType().GetProperty(name);
            
            return property?.GetValue(value, null);
        }
        
        private static bool Between(string type, object left, JArray arr)
        {
            // The first array element is the lower bound and the second the upper, and both
            // comparisons are strict: with [1, 5], a field of 3 passes while 1 and 5 do not.
            var right = arr.Skip(1).First();
            var min   = arr.First();
            
            return type switch
            {
                "int"      => right.ToObject<int>()      > (int)left      && (int)left      > min.ToObject<int>(),
                "long"     => right.ToObject<long>()     > (long)left     && (long)left     > min.ToObject<long>(),
                "decimal"  => right.ToObject<decimal>()  > (decimal)left  && (decimal)left  > min.ToObject<decimal>(),
                "DateTime" => right.ToObject<DateTime>() > (DateTime)left && (DateTime)left > min.ToObject<DateTime>(),
                "TimeSpan" => right.ToObject<TimeSpan>() > (TimeSpan)left && (TimeSpan)left > min.ToObject<TimeSpan>(),
                _          => throw new Exception("Cant apply operator between  to " + type + " ")
            };
        }

        private static bool GreaterThan(string type, object left, object right)
        {
            // The field is unboxed exactly while the target goes through Convert, so a long target
            // works for an int field. A TimeSpan target, however, must already be a boxed
            // TimeSpan.
            return type switch
            {
                "int"      => (int)left      > Convert.ToInt32(right),
                "long"     => (long)left     > Convert.ToInt64(right),
                "decimal"  => (decimal)left  > Convert.ToDecimal(right),
                "DateTime" => (DateTime)left > Convert.ToDateTime(right),
                "TimeSpan" => (TimeSpan)left > (TimeSpan)right,
                _          => throw new Exception("Cant apply operator '>'  to  " + type + " ")
            };
        }

        private static bool GreaterThanOrEqual(string type, object left, object right)
        {
            return type switch
            {
                "int"      => (int)left      >= Convert.ToInt32(right),
                "long"     => (long)left     >= Convert.ToInt64(right),
                "decimal"  => (decimal)left  >= Convert.ToDecimal(right),
                "DateTime" => (DateTime)left >= Convert.ToDateTime(right),
                "TimeSpan" => (TimeSpan)left >= (TimeSpan)right,
                _          => throw new Exception("Cant apply operator '>'  to  " + type + " ")
            };
        }

        private static bool LessThan(string type, object left, object right)
        {
            return type switch
            {
                "int"      => (int)left      < Convert.ToInt32(right),
                "long"     => (long)left     < Convert.ToInt64(right),
                "decimal"  => (decimal)left  < Convert.ToDecimal(right),
                "DateTime" => (DateTime)left < Convert.ToDateTime(right),
                "TimeSpan" => (TimeSpan)left < (TimeSpan)right,
                _          => throw new Exception("Cant apply operator '<'  to  " + type + " ")
            };
        }

        private static bool LessThanOrEqual(string type, object left, object right)
        {
            return type switch
            {
                "int"      => (int)left      <= Convert.ToInt32(right),
                "long"     => (long)left     <= Convert.ToInt64(right),
                "decimal"  => (decimal)left  <= Convert.ToDecimal(right),
                "DateTime" => (DateTime)left <= Convert.ToDateTime(right),
                "TimeSpan" => (TimeSpan)left <= (TimeSpan)right,
                _          => throw new Exception("Cant apply operator '<'  to  " + type + " ")
            };
        }
        
        /// <summary>
        /// A null Value gives null before Type is checked. The names match ConditionValue's
        /// conversion except that there is no "json" entry, so "json" throws here.
        /// </summary>
        private static object GetValue(JToken value, string type)
        {
            if (value == null) return null;
            
            return type switch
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
                "DateTime[]" => value.ToObject<DateTime[]>(),
                "TimeSpan"  => value.ToObject<TimeSpan>(),
                "TimeSpan[]" => value.ToObject<TimeSpan[]>(),
                "Guid"      => value.ToObject<Guid>(),
                "Guid[]"    => value.ToObject<Guid[]>(),
                _           => throw new Exception("Unknown type " + type)
            };
        }
    }
}
