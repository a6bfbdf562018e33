/*
 * Generates the UpdateList handler body. Each Models entry is cast to JObject and its key is
 * extracted into an ids array. CreateHistory chooses between repository.UpdateListCreateNewAsync
 * and repository.UpdateListAsync, and the result is returned under Models.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History.Handlers;

public class UpdateList : ISyntax
{
    private const string CommandName = "UpdateList";

    public string GetSyntax(ModelConfig model)
    {
        // ids is built from models in order, so the arrays stay aligned by position; for example,
        // two models with keys 5 and 9 give ids [5, 9]. Cast<JObject> requires every Models entry
        // to be an object. Only a true CreateHistory takes the CreateNew path.
        return BaseHandler.GetHandler(model, CommandName, () =>
            $$"""
                    var returnProperties = command["ReturnProperties"]?.Select(x => {{SyntaxHelper.GetValueSyntax("x", "string")}}).ToArray();
                    var models        = command["Models"].Cast<JObject>().ToArray();
                    var ids           = models.Select(x => {{SyntaxHelper.GetValueSyntax("x", model.KeyType, model.KeyName)}}).ToArray();
                    var createHistory = {{SyntaxHelper.GetValueSyntax("command", "bool", "CreateHistory")}};
                    return JObject.FromObject(new
                    {
                          Models = createHistory switch 
                          {
                              true => await repository.UpdateListCreateNewAsync(ids, models, returnProperties),
                              _    => await repository.UpdateListAsync(ids, models, returnProperties),
                          }
                    });        
            """
        );
    }
}
