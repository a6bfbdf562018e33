/*
 * Generates the DeleteList handler body: each Ids entry is read as the model's key type, and the
 * array goes to repository.DeleteListAsync. An empty JObject is returned, and Ids is required.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History.Handlers;

public class DeleteList : ISyntax
{
    private const string CommandName = "DeleteList";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
            $"""

                    var ids = command["Ids"].Select(x => {SyntaxHelper.GetValueSyntax("x", model.KeyType)}).ToArray();
                    await repository.DeleteListAsync(ids);
                    return new JObject();          
            """
        );
    }
}
