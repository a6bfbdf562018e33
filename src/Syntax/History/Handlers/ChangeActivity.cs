/*
 * Generates the ChangeActivity handler body: it reads the key and an optional Deleted flag and
 * returns repository.ChangeActivityAsync's result unwrapped.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History.Handlers;

public class ChangeActivity : ISyntax
{
    private const string CommandName = "ChangeActivity";

    public string GetSyntax(ModelConfig model)
    {
        // Deleted is read as bool?, so an absent flag passes null.
        return BaseHandler.GetHandler(model, CommandName, () =>
            $"""
                    var id = command.Value<{model.KeyType}>("{model.KeyName}");
                    var deleted = command.Value<bool?>("Deleted");
                    return await repository.ChangeActivityAsync(id, deleted);
                    """
        );
    }
}
