/*
 * Generates the ChangeActivityList handler body. The command's Ids are converted to the model's
 * key type and passed, with the optional Deleted flag, to repository.ChangeActivityListAsync. The
 * result is returned under Models.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History.Handlers;

public class ChangeActivityList : ISyntax
{
    private const string CommandName = "ChangeActivityList";

    public string GetSyntax(ModelConfig model)
    {
        // Ids is required, because Select runs on it without a null check.
        return BaseHandler.GetHandler(model, CommandName, () =>
            $$"""

                    var ids = command["Ids"].Select(x=>x.Value<{{model.KeyType}}>()).ToArray();
                    var deleted = command.Value<bool?>("Deleted");
                    return JObject.FromObject(new
                    {
                        Models =  await repository.ChangeActivityListAsync(ids, deleted)
                    });
                    """
        );
    }
}
