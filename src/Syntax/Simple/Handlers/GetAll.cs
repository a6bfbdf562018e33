/*
 * Generates the "GetAll" handler body, which fetches every record through the repository and
 * returns them under Models.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.Simple.Handlers
{
    public class GetAll : ISyntax
    {

        private const string CommandName = "GetAll";

        public string GetSyntax(ModelConfig model)
        {
            return BaseHandler.GetHandler(model, CommandName, () =>
            {
                // ReturnProperties is optional: when it is absent, the null-conditional passes
                // null to GetAllAsync.
                return $@"
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x" , "string")}).ToArray();
                    return JObject.FromObject(new
                    {{
                          Models = await repository.GetAllAsync(returnProperties)
                    }});          
            ";
            });
        }
    }
}
