/*
 * Generates the GetAll handler body. It reads only the optional ReturnProperties list and returns
 * repository.GetAllAsync's result under Models, taking no key or filter from the command.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History.Handlers;

public class GetAll : ISyntax
{
    private const string CommandName = "GetAll";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
            $$"""

                    var returnProperties = command["ReturnProperties"]?.Select(x => {{SyntaxHelper.GetValueSyntax("x", "string")}}).ToArray();
                    return JObject.FromObject(new
                    {
                          Models = await repository.GetAllAsync(returnProperties)
                    });          
            """
        );
    }
}
