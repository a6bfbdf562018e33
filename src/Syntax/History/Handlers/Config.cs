/*
 * Generates a Config handler that returns the model's own configuration. That configuration is
 * serialized with ToJson at generation time and embedded as a verbatim literal.
 */
using Newtonsoft.Json;
using SAL.API;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History.Handlers;

public class Config : ISyntax
{
    private const string CommandName = "Config";

    public string GetSyntax(ModelConfig model)
    {
        // Doubling each quote keeps the JSON intact inside the @"..." literal, and Task.Delay(0)
        // gives the async body its await.
        return BaseHandler.GetHandler(model, CommandName, () =>
            $"""

            await Task.Delay(0);
            return JObject.Parse(@"{model.ToJson().Replace("\"", "\"\"")}");
        """);
    }
}
