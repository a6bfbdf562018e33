/*
 * Generates the DeleteAll handler body: a single argument-free repository.DeleteAllAsync call,
 * answered with an empty JObject.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperSimple.Handlers;

public class DeleteAll : ISyntax
{
    private const string CommandName = "DeleteAll";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
            $@"
                    await repository.DeleteAllAsync();
                    return new JObject();          
                    ");
    }
}
