/*
 * Generates the Update handler body. The command's Model object supplies both the fields and,
 * through the key name, the id. CreateHistory then picks between repository.UpdateCreateNewAsync
 * and repository.UpdateAsync, and the result is returned under Model.
 */
using Microsoft.CodeAnalysis;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History.Handlers;

public class Update : ISyntax
{
    private const string CommandName = "Update";

    public string GetSyntax(ModelConfig model)
    {
        // Inside the template, {{model.KeyType}} and {{model.KeyName}} refer to the generator's
        // ModelConfig, while the string "model" passed to GetValueSyntax names the generated local
        // variable. Any CreateHistory value other than true takes the UpdateAsync path.
        return BaseHandler.GetHandler(model, CommandName, () =>
            $$"""
                    var returnProperties = command["ReturnProperties"]?.Select(x => {{SyntaxHelper.GetValueSyntax("x", "string")}}).ToArray();
                    var model         = {{SyntaxHelper.GetValueSyntax("command", "JObject", "Model")}};
                    var id            = {{SyntaxHelper.GetValueSyntax("model", model.KeyType, model.KeyName)}};
                    var createHistory = {{SyntaxHelper.GetValueSyntax("command", "bool", "CreateHistory")}};
                    return JObject.FromObject(new
                    {
                          Model = createHistory switch 
                          {
                              true => await repository.UpdateCreateNewAsync(id, model, returnProperties),
                              _    => await repository.UpdateAsync(id, model, returnProperties),
                          }
                    });        
            """
        );
    }
}
