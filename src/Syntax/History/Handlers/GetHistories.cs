/*
 * Generates the GetHistories handler body. It reads the key from the command and passes it, with
 * the optional ReturnProperties list, to repository.GetHistories. The result is returned under
 * Models, so one key yields a list.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History.Handlers;

public class GetHistories : ISyntax
{
    private const string CommandName = "GetHistories";

    public string GetSyntax(ModelConfig model)
    {
        // The awaited repository method name has no Async suffix, and the generated call compiles
        // only if the repository exposes exactly that name.
        return BaseHandler.GetHandler(model, CommandName, () =>
            $$"""
                    var id = command.Value<{{model.KeyType}}>("{{model.KeyName}}");
                    var returnProperties = command["ReturnProperties"]?.Select(x => {{SyntaxHelper.GetValueSyntax("x", "string")}}).ToArray();
                    return JObject.FromObject(new
                    {
                         Models = await repository.GetHistories(id,returnProperties)
                    });          
            """
        );
    }
}
