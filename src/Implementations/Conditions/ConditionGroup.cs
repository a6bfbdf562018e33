/*
 * Combines child conditions under one operator. ConditionGroup builds a parenthesised SQL fragment
 * and JConditionGroup builds an in-memory true/false test over a record. Children are typed by
 * interface, so groups can nest.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;

namespace GarsaTec.Implementations.Conditions
{
    public class ConditionGroup : IGroupCondition
    {
        public ConditionOperator       Operator   { get; set; }
        public IList<ICondition>       Conditions { get; set; }

        public ConditionGroup()
        {
            Conditions = new List<ICondition>();
        }

        public ConditionGroup(IEnumerable<ICondition> conditions)
        {
            Conditions = new List<ICondition>(conditions ?? new ICondition[] { });
        }

        public string GetStatement(DynamicParameters parameters)
        {
            // Children that are null, or that return null, are dropped. Every child adds its
            // parameters to the one shared DynamicParameters. Two children "a" = @p_0 and "b" =
            // @p_1 under And give ( "a" = @p_0 and "b" = @p_1 ). With no surviving child the
            // result is null.
            var conditions = Conditions.Select(condition => condition?.GetStatement(parameters)).Where(x => x != null).ToArray();

            return conditions.Any() ? "( " + string.Join(' ' + Operator.ToString().ToLower() + ' ', conditions) + " )" : null;
        }
    }

    public class JConditionGroup : IJGroupCondition
    {
        public ConditionOperator       Operator   { get; set; }
        public IList<IJCondition>      Conditions { get; set; }

        public JConditionGroup()
        {
            Conditions = new List<IJCondition>();
        }

        public JConditionGroup(IEnumerable<IJCondition> conditions)
        {
            Conditions = new List<IJCondition>(conditions ?? new IJCondition[] { });
        }

        public bool Predicate<T>(T value, Settings.ModelConfig config)
        {
            // An empty group keeps every record, as the SQL version drops it.
            var first = Conditions.FirstOrDefault();
            
            var init = first?.Predicate(value, config) ?? true;

            // Any Operator other than And folds with OR. The short-circuit operators skip a
            // child's Predicate once the result is settled.
            return Conditions.Skip(1).Aggregate(init, (result, condition) => Operator == ConditionOperator.And
                ? result && condition.Predicate(value, config)
                : result || condition.Predicate(value, config));
        }
    }
}
