/*
 * Generates the GetList handler body. Each Ids entry is read as the model's key type, and the
 * array goes, with the optional ReturnProperties list, to repository.GetListAsync. The result is
 * returned under Models.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History.Handlers;

public class GetList : ISyntax
{
    private const string CommandName = "GetList";

    public string GetSyntax(ModelConfig model)
    {
        // Ids is required, while ReturnProperties may be omitted and then reaches the repository
        // as null.
        return BaseHandler.GetHandler(model, CommandName, () =>
            $$"""
                    var ids = command["Ids"].Select(x => {{SyntaxHelper.GetValueSyntax("x", model.KeyType)}}).ToArray();
                    var returnProperties = command["ReturnProperties"]?.Select(x => {{SyntaxHelper.GetValueSyntax("x", "string")}}).ToArray();

                    return JObject.FromObject(new
                    {
                         Models = await repository.GetListAsync(ids,returnProperties)
                    });  
            """
        );
    }
}
