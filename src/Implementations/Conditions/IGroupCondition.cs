/*
 * A SQL condition made of child conditions joined by one operator.
 */
using System.Collections.Generic;

namespace GarsaTec.Implementations.Conditions;

public interface IGroupCondition : ICondition
{
    ConditionOperator Operator { get; set; }

    IList<ICondition> Conditions { get; set; }
}
