/*
 * Operators a value condition applies between a named field and its value: equality, ordering,
 * text and regex matching, sets, JSON tests, ranges and null checks.
 */
namespace GarsaTec.Implementations.Conditions;

public enum CompareOperator
{
    Equal,
    NotEqual,
    LessThan,
    LessThanOrEqual,
    GreaterThan,
    GreaterThanOrEqual,
    StartsWith,
    Contains,
    EndsWith,
    Regex,
    RegexCase,
    NotStartsWith,
    NotContains,
    NotEndsWith,
    NotRegex,
    NotRegexCase,
    In,
    NotIn,
    JsonPath,
    JsonIn,
    JsonNotIn,
    JsonArrayIn,
    JsonArrayNotIn,
    Between,
    NotBetween,
    IsNull,
    IsNotNull
}
