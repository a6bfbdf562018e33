/*
 * Generates the UpdateList handler body. Every element of Models is cast to JObject, and a
 * parallel ids array in the same order is built from each object's key. Both arrays go to
 * repository.UpdateListAsync.
 */
using System.Linq;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperSimple.Handlers;

public class UpdateList : ISyntax
{
    private const string CommandName = "UpdateList";

    public string GetSyntax(ModelConfig model)
    {
        // In the generated code, Cast<JObject> throws InvalidCastException if any Models element
        // is not a JSON object.
        return BaseHandler.GetHandler(model, CommandName, () =>
            $@"
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x", "string", null)}).ToArray();
                    var models = command[""Models""].Cast<JObject>().ToArray();
                    var ids = models.Select(x => {SyntaxHelper.GetValueSyntax("x", model.KeyType, model.KeyName)}).ToArray();
                    return JObject.FromObject(new
                    {{
                          Models = await repository.UpdateListAsync(ids, models,returnProperties)
                    }});        
            ");
    }
}
