/*
 * Generates the GetList handler, which loads every key in Ids and returns the matching records
 * under Models.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperHistory.Handlers;

public class GetList : ISyntax
{
    private const string CommandName = "GetList";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
        {
            // Ids must be present, while a missing ReturnProperties yields null, and null means
            // all fields are returned.
            return $@"
                    var ids = command[""Ids""].Select(x => {SyntaxHelper.GetValueSyntax("x", model.KeyType, null)}).ToArray();
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x", "string", null)}).ToArray();

                    return JObject.FromObject(new
                    {{
                         Models = await repository.GetListAsync(ids,returnProperties)
                    }});  
            ";
        });
    }
}
