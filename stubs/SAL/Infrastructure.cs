// Stand-in for the maker's SAL.Infrastructure; not served by any registry.
namespace SAL.Infrastructure;

/// <summary>
/// Marks the result type of a typed command.
/// </summary>
public interface ICommandResult
{
}
