/*
 * Generates the DeleteAll handler body: it reads nothing from the command, calls
 * repository.DeleteAllAsync, and returns an empty JObject. The template has no interpolation, so
 * it is the same for every model.
 */
using System.ComponentModel.Design;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History.Handlers;

public class DeleteAll : ISyntax
{
    private const string CommandName = "DeleteAll";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
            """

                    await repository.DeleteAllAsync();
                    return new JObject();          
                    """
        );
    }
}
