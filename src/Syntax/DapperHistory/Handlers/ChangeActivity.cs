/*
 * Generates the ChangeActivity handler, which reads a key and an optional Deleted flag and
 * forwards both to ChangeActivityAsync.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperHistory.Handlers;

public class ChangeActivity : ISyntax
{
    private const string CommandName = "ChangeActivity";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
        {
            // The repository result is returned as is, without the Model wrapper that other
            // handlers add.
            return $@"
                    var id = {SyntaxHelper.GetValueSyntax("command", model.KeyType, model.KeyName)};
                    var deleted = {SyntaxHelper.GetValueSyntax("command", "bool?", "Deleted")};
                    return await repository.ChangeActivityAsync(id, deleted);
                    ";
        });
    }
}
