/*
 * Generates the GetHistories handler, which returns all stored versions for one key under Models.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperHistory.Handlers;

public class GetHistories : ISyntax
{
    private const string CommandName = "GetHistories";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
        {
            // Only the key and ReturnProperties are read; no date is taken here, unlike the
            // GetHistory handler.
            return $@"
                    var id = {SyntaxHelper.GetValueSyntax("command", model.KeyType, model.KeyName)};
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x", "string", null)}).ToArray();
                    return JObject.FromObject(new
                    {{
                         Models = await repository.GetHistories(id,returnProperties)
                    }});          
            ";
        });
    }
}
