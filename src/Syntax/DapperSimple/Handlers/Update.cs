/*
 * Generates the Update handler body. The command's whole Model object is passed to
 * repository.UpdateAsync together with its key.
 */
using System.Linq;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperSimple.Handlers;

public class Update : ISyntax
{
    private const string CommandName = "Update";

    public string GetSyntax(ModelConfig model)
    {
        // In the emitted text, model is the generated local holding the command's Model JObject,
        // not the ModelConfig parameter used in the interpolations. The key is read from that
        // local by key name and type.
        return BaseHandler.GetHandler(model, CommandName, () =>
            $@"
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x", "string", null)}).ToArray();
                    var model = {SyntaxHelper.GetValueSyntax("command", "JObject", "Model")};
                    var id    = {SyntaxHelper.GetValueSyntax("model", model.KeyType, model.KeyName)};
                    return JObject.FromObject(new
                    {{
                          Model = await repository.UpdateAsync(id, model,returnProperties)
                    }});        
            ");
    }
}
