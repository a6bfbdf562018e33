/*
 * Generates the AddList handler body. It turns each entry of the command's Models array into a
 * JObject and stores all of them in one AddListAsync call.
 */
using System.Linq;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperHistory.Handlers;

public class AddList : ISyntax
{
    private const string CommandName = "AddList";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
        {
            // Models has no null-conditional, unlike ReturnProperties, so the command must carry
            // it. The string "x" names the generated lambda's element, while the generator's own x
            // is a configured property.
            return $@"
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x", "string", null)}).ToArray();

                    var models = command[""Models""].Select(x=> JObject.FromObject(new
                        {{
                            {(model.Identity ? "" : model.KeyName + " = " + SyntaxHelper.GetValueSyntax("x", model.KeyType, model.KeyName) + ",")}
                            Name = {SyntaxHelper.GetValueSyntax("x", "string", "Name")}, 
                            {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Select(x => $"{x.Name} = {SyntaxHelper.GetValueSyntax("x", x.Type, x.Name)},"))}  
                        }})).ToArray();

                    return JObject.FromObject(new
                    {{
                        Models = await repository.AddListAsync(models,returnProperties)
                    }});";
        });
    }
}
