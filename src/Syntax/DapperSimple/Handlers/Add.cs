/*
 * Generates the Add handler body and passes it to BaseHandler.GetHandler under the name "Add". The
 * body expects command and repository to be in scope where it is placed.
 */
using System.Linq;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;
using SAL.API.Schema;

namespace GarsaTec.Syntax.DapperSimple.Handlers;

public class Add : ISyntax
{
    private const string CommandName = "Add";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
        {
            // The key is copied from the command only when Identity is false, which leaves
            // identity keys out of the new object. Each model property is read by its own name and
            // type, and the trailing commas are legal in C# anonymous objects. When
            // ReturnProperties is absent, the null-conditional leaves returnProperties null.
            return $@"
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x", "string", null)}).ToArray();
                    return JObject.FromObject(new
                    {{
                        Model = await repository.AddAsync(JObject.FromObject(new
                        {{
                            {(model.Identity ? "" : model.KeyName + " = " + SyntaxHelper.GetValueSyntax("command" , model.KeyType , model.KeyName) + ",")}
                            {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Select(x => x.Name + " = " + SyntaxHelper.GetValueSyntax("command" , x.Type , x.Name) + ","))}  
                        }}),returnProperties)
                    }});
                    ";
        });
    }
}
