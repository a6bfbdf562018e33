/*
 * Generates the GetHistory handler body. It reads the key and a Date value (as DateTime) from the
 * command and passes them, with the optional ReturnProperties, to repository.GetHistory. The
 * single result is returned under Model.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History.Handlers;

public class GetHistory : ISyntax
{
    private const string CommandName = "GetHistory";

    public string GetSyntax(ModelConfig model)
    {
        // The key and Date are both read through GetValueSyntax, whereas Get reads its key with
        // command.Value directly.
        return BaseHandler.GetHandler(model, CommandName, () =>
            $$"""
                    var id = {{SyntaxHelper.GetValueSyntax("command", model.KeyType, model.KeyName)}};
                    var date = {{SyntaxHelper.GetValueSyntax("command", "DateTime", "Date")}};
                    var returnProperties = command["ReturnProperties"]?.Select(x => {{SyntaxHelper.GetValueSyntax("x", "string")}}).ToArray();
                    return JObject.FromObject(new
                    {
                         Model = await repository.GetHistory(id,date,returnProperties)
                    });          
            """
        );
    }
}
