/*
 * Holds a member name and a descending flag, with no behavior of its own.
 */
namespace GarsaTec.Implementations.Conditions;

public class OrderBy
{
    public string Name { get; set; }
    public bool   Desc { get; set; }
}
