/*
 * Generates the Add handler body through BaseHandler.GetHandler. It reads each field from the
 * command into a JObject and passes that, with the optional ReturnProperties list, to
 * repository.AddAsync. The result is wrapped under Model.
 */
using System.Linq;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History.Handlers;

public class Add : ISyntax
{
    private const string CommandName = "Add";

    public string GetSyntax(ModelConfig model)
    {
        // The key is read from the command only when model.Identity is false, the same case that
        // EntitySyntax marks ValueGeneratedNever. Name is always read as a string. For example, a
        // non-identity KeyName "Id" adds "Id = <command value> ,".
        return BaseHandler.GetHandler(model, CommandName, () =>
            $$"""
                    var returnProperties = command["ReturnProperties"]?.Select(x=>x.Value<string>()).ToArray();
                    return JObject.FromObject(new
                    {
                        Model = await repository.AddAsync(JObject.FromObject(new
                        {
                            {{(model.Identity ? "" : model.KeyName + " = " + SyntaxHelper.GetValueSyntax("command", model.KeyType, model.KeyName) + " ,")}}
                            Name = {{SyntaxHelper.GetValueSyntax("command", "string", "Name")}} ,    
                            {{SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Select(x => x.Name + " = " + SyntaxHelper.GetValueSyntax("command", x.Type, x.Name) + " ,"))}}  
                        }),returnProperties)
                    });
                    """
        );
    }
}
