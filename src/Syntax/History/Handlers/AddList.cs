/*
 * Generates the AddList handler body. Each element of the command's Models array becomes a JObject
 * holding the key (when not identity), Name and the model properties. The array goes, with the
 * optional ReturnProperties, to repository.AddListAsync, and the result is returned under Models.
 */
using System.Linq;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History.Handlers;

public class AddList : ISyntax
{
    private const string CommandName = "AddList";

    public string GetSyntax(ModelConfig model)
    {
        // Fields are read from each array element through the lambda variable x, not from command
        // as in Add. Models must be present, because the generated code calls Select on it
        // directly.
        return BaseHandler.GetHandler(model, CommandName, () =>
            $$"""
                    var returnProperties = command["ReturnProperties"]?.Select(x=>x.Value<string>()).ToArray();
                    var models = command["Models"].Select(x => JObject.FromObject(new
                        {
                            {{(model.Identity ? "" : model.KeyName + " = " + SyntaxHelper.GetValueSyntax("x", model.KeyType, model.KeyName) + " ,")}}
                            Name = {{SyntaxHelper.GetValueSyntax("x", "string", "Name")}} , 
                            {{SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Select(x => x.Name + " = " + SyntaxHelper.GetValueSyntax("x", x.Type, x.Name) + " ,"))}}  
                        })).ToArray();

                    return JObject.FromObject(new
                    {
                        Models = await repository.AddListAsync(models,returnProperties)
                    });
                    """
        );
    }
}
