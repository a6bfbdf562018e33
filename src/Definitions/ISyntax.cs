/*
 * Turns a ModelConfig into its syntax as a string.
 */
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Definitions
{
    public interface ISyntax
    {
        string GetSyntax(ModelConfig model);
    }
}
