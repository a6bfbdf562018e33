/*
 * Generates the Config handler, which returns the model's own configuration as JSON.
 */
using SAL.API;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperHistory.Handlers;

public class Config : ISyntax
{
    private const string CommandName = "Config";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
        {
            // Quotes are doubled so the JSON can sit inside a generated verbatim literal; for
            // example, {"A":1} is emitted as {""A"":1}.
            return $@"
            await Task.Delay(0);
            return JObject.Parse(@""{JHelper.ToJson(model).Replace("\"", "\"\"")}"");
        ";
        });
    }
}
