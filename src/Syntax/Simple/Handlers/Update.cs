/*
 * Generates the "Update" handler body. It takes the Model object from the command, reads the key
 * from inside that object and returns the repository's updated result under Model.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.Simple.Handlers
{
    public class Update : ISyntax
    {

        private const string CommandName = "Update";

        public string GetSyntax(ModelConfig model)
        {
            return BaseHandler.GetHandler(model, CommandName, () =>
            {
                // Inside the interpolation braces, model is the generator's ModelConfig. In the
                // emitted text, model is the local JObject read from the command's "Model" key,
                // and the id is read from that object rather than from the command.
                return $@"
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x" , "string")}).ToArray();
                    var model = {SyntaxHelper.GetValueSyntax("command" , "JObject" , "Model")};
                    var id    = {SyntaxHelper.GetValueSyntax("model" , model.KeyType , model.KeyName)};
                    return JObject.FromObject(new
                    {{
                          Model = await repository.UpdateAsync(id, model,returnProperties)
                    }});        
            ";
            });
        }
    }
}
