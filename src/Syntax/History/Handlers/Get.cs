/*
 * Generates the Get handler body: it reads the key from the command and the optional
 * ReturnProperties as strings, then returns repository.GetAsync's result under Model.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History.Handlers;

public class Get : ISyntax
{
    private const string CommandName = "Get";

    public string GetSyntax(ModelConfig model)
    {
        // When ReturnProperties is absent, the null-conditional leaves it null, and GetAsync
        // receives that null.
        return BaseHandler.GetHandler(model, CommandName, () =>
            $$"""
                    var id = command.Value<{{model.KeyType}}>("{{model.KeyName}}");
                    var returnProperties = command["ReturnProperties"]?.Select(x => {{SyntaxHelper.GetValueSyntax("x", "string")}}).ToArray();
                    return JObject.FromObject(new
                    {
                         Model = await repository.GetAsync(id,returnProperties)
                    });          
            """
        );
    }
}
