/*
 * Generates the Delete handler body: it reads the key from the command, calls
 * repository.DeleteAsync with it, and returns an empty JObject.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History.Handlers;

public class Delete : ISyntax
{
    private const string CommandName = "Delete";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
            $"""

                    await repository.DeleteAsync({SyntaxHelper.GetValueSyntax("command", model.KeyType, model.KeyName)});
                    return new JObject();   
            """
        );
    }
}
