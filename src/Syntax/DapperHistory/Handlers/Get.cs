/*
 * Generates the Get handler, which loads one record by key and returns it under Model.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperHistory.Handlers;

public class Get : ISyntax
{
    private const string CommandName = "Get";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
        {
            // When ReturnProperties is missing, the ?. leaves returnProperties null, and the
            // ToModel methods generated by RepositorySyntax then include every field.
            return $@"
                    var id = {SyntaxHelper.GetValueSyntax("command", model.KeyType, model.KeyName)};
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x", "string", null)}).ToArray();
                    return JObject.FromObject(new
                    {{
                         Model = await repository.GetAsync(id,returnProperties)
                    }});          
            ";
        });
    }
}
