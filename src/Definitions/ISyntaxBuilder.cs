/*
 * Builds a model's syntax tree as a string, with an optional suffix.
 */
using GarsaTec.Settings;

namespace GarsaTec.Definitions
{
    public interface ISyntaxBuilder
    {
        string GetSyntaxTree(ModelConfig model, string suffix = null);
    }
}
