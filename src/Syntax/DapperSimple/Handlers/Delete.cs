/*
 * Generates the Delete handler body. It reads the key from the command by the model's key name and
 * type, deletes through the repository and returns an empty JObject.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperSimple.Handlers;

public class Delete : ISyntax
{
    private const string CommandName = "Delete";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
            $@"
                    await repository.DeleteAsync({SyntaxHelper.GetValueSyntax("command", model.KeyType, model.KeyName)});
                    return new JObject();   
            ");
    }
}
