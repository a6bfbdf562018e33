/*
 * Condition tested in memory against a value, using the model config.
 */
using Newtonsoft.Json;
using GarsaTec.Settings;

namespace GarsaTec.Implementations.Conditions;

[JsonConverter(typeof(JConditionConverter))]
public interface IJCondition
{
    bool Predicate<T>(T value, ModelConfig config);
}
