/*
 * Names the four model kinds that the generators switch on.
 */
using System.Linq;

namespace GarsaTec.Settings;

public class ModelTypes
{
    public const string  DapperSimple = "DapperSimple";
    public const string  DapperHistory = "DapperHistory";
    public const string  Simple = "Simple";
    public const string  History = "History";

    /// <summary>
    /// Yields "Simple,History,DapperSimple,DapperHistory".
    /// </summary>
    public static string PossibleValues() => string.Join("," , [Simple ,History , DapperSimple , DapperHistory]);
}
