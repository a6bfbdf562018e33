/*
 * In-memory counterpart of IGroupCondition: child IJConditions joined by one ConditionOperator,
 * tested by Predicate against a value and ModelConfig.
 */
using System.Collections.Generic;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarsaTec.Definitions;
using GarsaTec.Settings;

namespace GarsaTec.Implementations.Conditions
{
    public interface IJGroupCondition : IJCondition
    {
        ConditionOperator Operator { get; set; }

        IList<IJCondition> Conditions { get; set; }
    }
}
