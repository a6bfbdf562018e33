/*
 * Generates the ChangeActivityList handler, which applies one optional Deleted flag to every key
 * in Ids and returns the results under Models.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperHistory.Handlers;

public class ChangeActivityList : ISyntax
{
    private const string CommandName = "ChangeActivityList";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
        {
            // Each Ids element is read with a null property name, because the element itself is
            // the key value.
            return $@"
                    var ids = command[""Ids""].Select(x => {SyntaxHelper.GetValueSyntax("x", model.KeyType, null)}).ToArray();
                    var deleted = {SyntaxHelper.GetValueSyntax("command", "bool?", "Deleted")};
                    return JObject.FromObject(new
                    {{
                        Models = await repository.ChangeActivityListAsync(ids, deleted)
                    }});
                    ";
        });
    }
}
