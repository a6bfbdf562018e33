/*
 * Joins the conditions of a group with And or Or.
 */
namespace GarsaTec.Implementations.Conditions;

public enum ConditionOperator
{
    And,
    Or
}
