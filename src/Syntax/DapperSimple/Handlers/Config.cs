/*
 * Generates a Config handler that returns the model's own configuration as a JObject.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;
using SAL.API;

namespace GarsaTec.Syntax.DapperSimple.Handlers;

public class Config : ISyntax
{
    private const string CommandName = "Config";

    public string GetSyntax(ModelConfig model)
    {
        // Quotes are doubled so the JSON survives inside a verbatim string literal: {"a":1} is
        // emitted as {""a"":1}. Task.Delay(0) completes at once.
        return BaseHandler.GetHandler(model, CommandName, () =>
            $@"
            await Task.Delay(0);
            return JObject.Parse(@""{model.ToJson().Replace(@"""", @"""""")}"");
        ");
    }
}
