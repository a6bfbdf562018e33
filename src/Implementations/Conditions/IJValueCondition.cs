/*
 * In-memory condition comparing the named member with a JSON Value through a CompareOperator.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarsaTec.Settings;

namespace GarsaTec.Implementations.Conditions;

public interface IJValueCondition : IJCondition
{
    string Name { get; set; }

    CompareOperator Compare { get; set; }

    JToken Value { get; set; }
}
