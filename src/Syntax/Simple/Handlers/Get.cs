/*
 * Generates the "Get" handler body. It reads the key named model.KeyName from the command, fetches
 * that record through the repository with an optional property filter and returns the result under
 * Model.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.Simple.Handlers
{
    public class Get : ISyntax
    {

        private const string CommandName = "Get";

        public string GetSyntax(ModelConfig model)
        {
            return BaseHandler.GetHandler(model, CommandName, () =>
            {
                // Because ReturnProperties is read with the null-conditional, a command without it
                // leaves returnProperties null instead of failing.
                return $@"
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x" , "string")}).ToArray();
                    return JObject.FromObject(new
                    {{
                         Model = await repository.GetAsync({SyntaxHelper.GetValueSyntax("command" , model.KeyType , model.KeyName)}, returnProperties)
                    }});          
            ";
            });
        }
    }
}
