/*
 * Generates the "GetList" handler body. It converts the command's Ids array to model.KeyType
 * values and returns the matching records under Models, optionally limited to the requested
 * properties.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;


namespace GarsaTec.Syntax.Simple.Handlers
{
    public class GetList : ISyntax
    {

        private const string CommandName = "GetList";

        public string GetSyntax(ModelConfig model)
        {
            return BaseHandler.GetHandler(model, CommandName, () =>
            {
                // Ids is required: it is read without the null-conditional, so a command lacking
                // it fails. A missing ReturnProperties only yields null.
                return $@"
                    var ids = command[""Ids""].Select(x => {SyntaxHelper.GetValueSyntax("x" , model.KeyType)}).ToArray();
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x" , "string")}).ToArray();
                    return JObject.FromObject(new
                    {{
                         Models = await repository.GetListAsync(ids,returnProperties)
                    }});          
            ";
            });
        }
    }
}
