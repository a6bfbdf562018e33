/*
 * Generates the GetHistory handler, which returns one record's version for a given key and date
 * under Model.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperHistory.Handlers;

public class GetHistory : ISyntax
{
    private const string CommandName = "GetHistory";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
        {
            // Date is read as a non-nullable DateTime, so the command is expected to carry it. The
            // ?. makes only ReturnProperties optional.
            return $@"
                    var id = {SyntaxHelper.GetValueSyntax("command", model.KeyType, model.KeyName)};
                    var date = {SyntaxHelper.GetValueSyntax("command", "DateTime", "Date")};
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x", "string", null)}).ToArray();
                    return JObject.FromObject(new
                    {{
                         Model = await repository.GetHistory(id,date,returnProperties)
                    }});          
            ";
        });
    }
}
