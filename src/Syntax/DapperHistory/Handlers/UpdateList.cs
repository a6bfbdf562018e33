/*
 * Generates the UpdateList handler. Each entry of Models is updated in one call, either in place
 * or as a new version, depending on CreateHistory.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperHistory.Handlers;

public class UpdateList : ISyntax
{
    private const string CommandName = "UpdateList";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
        {
            // Cast<JObject> requires every entry to be an object. The ids array is built from the
            // models themselves, so the two arrays stay aligned by index. With CreateHistory true,
            // UpdateListCreateNewAsync is called.
            return $@"
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x", "string", null)}).ToArray();
                    var models        = command[""Models""].Cast<JObject>().ToArray();
                    var ids           = models.Select(x => {SyntaxHelper.GetValueSyntax("x", model.KeyType, model.KeyName)}).ToArray();
                    var createHistory = {SyntaxHelper.GetValueSyntax("command", "bool", "CreateHistory")};
                    return JObject.FromObject(new
                    {{
                          Models = createHistory switch 
                          {{
                              true => await repository.UpdateListCreateNewAsync(ids, models,returnProperties),
                              _    => await repository.UpdateListAsync(ids, models,returnProperties),
                          }}
                    }});        
            ";
        });
    }
}
