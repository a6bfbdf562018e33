/*
 * Renders a condition as SQL text, given Dapper parameters to fill.
 */
using Dapper;
using Newtonsoft.Json;

namespace GarsaTec.Implementations.Conditions;

[JsonConverter(typeof(ConditionConverter))]
public interface ICondition
{
    string GetStatement(DynamicParameters parameters);
}
