/*
 * Generates the Update handler. It reads a Model object from the command, takes its key from that
 * object, and picks between UpdateCreateNewAsync and UpdateAsync according to CreateHistory.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperHistory.Handlers;

public class Update : ISyntax
{
    private const string CommandName = "Update";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
        {
            // The string "model" in the key read names the generated JObject variable, not the
            // generator's ModelConfig. A CreateHistory value of true takes the first switch arm,
            // and the discard arm covers false.
            return $@"
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x", "string", null)}).ToArray();
                    var model         = {SyntaxHelper.GetValueSyntax("command", "JObject", "Model")};
                    var id            = {SyntaxHelper.GetValueSyntax("model", model.KeyType, model.KeyName)};
                    var createHistory = {SyntaxHelper.GetValueSyntax("command", "bool", "CreateHistory")};
                    return JObject.FromObject(new
                    {{
                          Model = createHistory switch 
                          {{
                              true => await repository.UpdateCreateNewAsync(id, model,returnProperties),
                              _    => await repository.UpdateAsync(id, model,returnProperties),
                          }}
                    }});        
            ";
        });
    }
}
