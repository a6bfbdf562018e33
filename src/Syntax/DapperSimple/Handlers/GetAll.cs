/*
 * Generates the GetAll handler body, which asks the repository for up to a limit of models with
 * optional ReturnProperties and returns them under Models.
 */
using System.Linq;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperSimple.Handlers;

public class GetAll : ISyntax
{
    private const string CommandName = "GetAll";

    public string GetSyntax(ModelConfig model)
    {
        // When Limit converts to null, the emitted code falls back to 1000, so a command without
        // Limit asks for at most 1000 models.
        return BaseHandler.GetHandler(model, CommandName, () =>
            $@"
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x", "string", null)}).ToArray();
                    var limit   = {SyntaxHelper.GetValueSyntax("command", "int?", "Limit")} ?? 1000;
                    return JObject.FromObject(new
                    {{
                          Models = await repository.GetAllAsync(limit,returnProperties)
                    }});          
            ");
    }
}
