/*
 * SQL-side condition comparing a named column with a JSON Value.
 */
using Newtonsoft.Json.Linq;

namespace GarsaTec.Implementations.Conditions;

public interface IValueCondition : ICondition
{
    string Name { get; set; }

    CompareOperator Compare { get; set; }

    JToken Value { get; set; }
}
