/*
 * Validates a JSON command against a tree of property configurations and gathers every problem in
 * one Validator instead of stopping at the first. ValidateModel starts a walk with an empty path,
 * and Validate picks a check by each property's type name, then recurses into nested objects and
 * array items. Each check adds errors to the same Validator and returns it, so the result is
 * threaded through every call. Error paths are built as dotted names, such as "address.city" or
 * "[2]items".
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using GarsaTec.Settings;
using SAL.API.Schema;

namespace GarsaTec.Implementations.Validation
{
    public static class DtoValidation
    {
        public static Validator ValidateModel(this JObject command, ModelConfig config, bool update = false, string prefix = null)
        {
            // The prefix goes only to the Validator constructor; the path starts as null so
            // top-level errors are keyed by the bare property name.
            return Validate(command, config.Properties, null, new Validator(prefix), update);
        }

        /// <summary>
        /// The validator parameter is the accumulator: callers pass in the one they hold and must
        /// keep the returned instance. A null command, which happens when a nested JObject field is
        /// absent, adds nothing.
        /// </summary>
        private static Validator Validate(
            this JToken command, PropertyConfig[] properties, string path = null, Validator validator = null, bool update = false)
        {
            if (validator == null)
            {
                validator = new Validator();
            }

            if (command == null || properties == null)
                return validator;

            foreach (var property in properties)
            {
                // && binds tighter than ||, so the test reads "not required, or (required and
                // updating and absent)". Properties that are not required are skipped, nested ones
                // included, and in update mode a missing required field is skipped too.
                if (!property.IsRequired ||
                    (property.IsRequired && update) && command[property.Name] == null)
                    continue;

                switch (property.Type)
                {
                    case "string":
                        // For example, with path "address" and name "city", GetPath gives
                        // "address.city"; at the top level, with a null path, it gives just
                        // "city".
                        validator = validator.ValidateString(property, path.GetPath(property.Name), command.Value<string>(property.Name));
                        break;
                    case "long":
                        // Each numeric type is read as a nullable value, so a missing field
                        // reaches ValidateNumber as null rather than throwing.
                        validator = validator.ValidateNumber(property, path.GetPath(property.Name), command.Value<long?>(property.Name));
                        break;
                    case "int":
                        validator = validator.ValidateNumber(property, path.GetPath(property.Name), command.Value<int?>(property.Name));
                        break;
                    case "double":
                        validator = validator.ValidateNumber(property, path.GetPath(property.Name), command.Value<double?>(property.Name));
                        break;
                    case "decimal":
                        validator = validator.ValidateNumber(property, path.GetPath(property.Name), command.Value<decimal?>(property.Name));
                        break;
                    case "DateTime":
                        validator = validator.ValidateDateTime(property, path.GetPath(property.Name), command.Value<string>(property.Name));
                        break;
                    case "TimeSpan":
                        validator = validator.ValidateTimeSpan(path.GetPath(property.Name), command.Value<string>(property.Name));
                        break;
                    case "JObject":
                        // JObject and JArray fields share the emptiness check; their contents are
                        // handled by the recursion below.
                        validator = validator.ValidateIsEmpty(path.GetPath(property.Name), command.Value<object>(property.Name));
                        break;
                    case "JArray":
                        validator = validator.ValidateIsEmpty(path.GetPath(property.Name), command.Value<object>(property.Name));
                        break;
                    case "Guid":
                        validator = validator.ValidateGuid(path.GetPath(property.Name), command.Value<string>(property.Name));
                        break;

                    // Unknown type names get no check, but the nested walks below still run for
                    // them.
                    default:
                        break;
                }

                if (property.Properties != null && property.Type == "JObject")
                {
                    // The recursive call does not pass update, so nested properties are always
                    // checked as on creation.
                    validator = command[property.Name].Validate(
                        property.Properties,
                        path.GetPath(property.Name),
                        validator);
                }

                if (property.Properties != null && property.Type == "JArray" &&
                    command[property.Name] != null && command[property.Name] is JArray array)
                {
                    // Every element is validated against the same property list and shares one
                    // accumulator. The element's index goes in front of the name: item 2 of
                    // "items" under "order" gets the path "order.[2]items".
                    validator = array.Aggregate(validator, (current, item) => item.Validate(
                        property.Properties,
                        path.GetPath($"[{array.IndexOf(item)}]{property.Name}"),
                        current));
                }
            }
            return validator;
        }

        private static Validator ValidateDateTime(this Validator validator, PropertyConfig property, string path, string value)
        {
            // The pattern check runs only on a non-null value, and the value is then still handed
            // to the validator's own two-argument date check.
            if (property.Pattern.HasValue() && value != null && !Regex.IsMatch(value, property.Pattern))
            {
                validator.AddError(path, "Wrong value format. Don't match pattern - " + property.Pattern);
            }
            return validator.ValidateDateTime(path, value);
        }

        private static Validator ValidateTimeSpan(this Validator validator, string path, string value)
        {
            // A null or unparsable value fails parsing. Only a span of exactly zero ticks is
            // rejected, so a negative duration such as "-00:05" passes.
            if (!TimeSpan.TryParse(value, out var parsedTimeSpan))
            {
                validator.AddError(path, ValidationMessages.InvalidElementFormat);
            }
            else if (parsedTimeSpan.Ticks == 0)
            {
                validator.AddError(path, "TimeSpan must be greater than 0");
            }
            return validator;
        }
        private static Validator ValidateString(this Validator validator, PropertyConfig property, string path, string value)
        {
            // With MinLength 3 and value "ab", the message reads "Min length is 3 , current length
            // is 2".
            if (property.MinLength.HasValue && value != null && value.Length < property.MinLength)
            {
                validator.AddError(path, $"Min length is {property.MinLength} , current length is {value.Length}");
            }

            if (property.MaxLength.HasValue && value != null && value.Length > property.MaxLength)
            {
                validator.AddError(path, $"Max length is {property.MaxLength} , current length is {value.Length}");
            }

            if (property.Pattern.HasValue() && value != null && !Regex.IsMatch(value, property.Pattern))
            {
                validator.AddError(path, "Wrong value format. Don't match pattern - " + property.Pattern);
            }

            // Enum membership is checked even for a null value, which then fails unless the list
            // holds null.
            if (property.Enums != null && property.Enums.Length > 0 &&
                !property.Enums.Contains(value))
            {
                validator.AddError(path, "Wrong enum value '" + value + "'. Possible values - " + property.Enums.ToErrorString());
            }

            return validator.ValidateIsEmpty(path, value);
        }

        private static Validator ValidateNumber(this Validator validator, PropertyConfig property, string path,
            dynamic value)
        {
            // value is dynamic, so the comparison with Min and Max is resolved at run time against
            // whichever numeric type was read.
            if (property.Min != null && value < property.Min)
            {
                validator.AddError(path, $"Min value is {property.Min} , current value is {value}");
            }

            if (property.Max != null && value > property.Max)
            {
                validator.AddError(path, $"Max value is {property.Max} , current value is {value}");
            }

            // Enum entries and the value are compared as strings: a value of 3 matches an entry
            // whose ToString() is "3".
            if (property.Enums != null && property.Enums.Length > 0 && value != null &&
                !property.Enums.Select(x => x.ToString()).Contains((string)Convert.ToString(value)))
            {
                validator.AddError(path, $"Wrong enum value {value}. Possible values - {property.Enums.ToErrorString()}");
            }

            if (property.Pattern.HasValue() && value != null &&
                !Regex.IsMatch((string)Convert.ToString(value) ?? string.Empty, property.Pattern))
            {
                validator.AddError(path, "Wrong value format. Don't match pattern - " + property.Pattern);
            }

            // The number is turned into a string before the emptiness check.
            return validator.ValidateIsEmpty(path, (string)Convert.ToString(value));
        }

        private static bool HasValue(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        private static string ToErrorString(this object[] enums)
        {
            // For example, ["a", "b"] gives "a , b".
            return string.Join(" , ", enums.Select(x => x.ToString()));
        }

        private static string GetPath(this string path, string name)
        {
            // Only a null path starts a fresh name; any other path, even an empty one, gets a dot
            // before the name.
            return path != null ? path + "." + name : name;
        }

    }
}
