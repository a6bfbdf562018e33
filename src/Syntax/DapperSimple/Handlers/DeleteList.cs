/*
 * Generates the DeleteList handler body. Every element of the command's Ids array is converted to
 * the model's key type, and the resulting array goes to repository.DeleteListAsync in one call.
 * The reply is an empty JObject.
 */
using System.Linq;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperSimple.Handlers;

public class DeleteList : ISyntax
{
    private const string CommandName = "DeleteList";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
            $@"
                    var ids = command[""Ids""].Select(x => {SyntaxHelper.GetValueSyntax("x", model.KeyType, null)}).ToArray();
                    await repository.DeleteListAsync(ids);
                    return new JObject();          
            ");
    }
}
