/*
 * Generates the "DeleteList" handler body. It converts each element of the command's Ids array to
 * model.KeyType, deletes those records through the repository and replies with an empty JObject.
 * The body uses command and repository without declaring them.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.Simple.Handlers
{
    public class DeleteList : ISyntax
    {
        private const string CommandName = "DeleteList";

        public string GetSyntax(ModelConfig model)
        {
            return BaseHandler.GetHandler(model , CommandName , () =>
            {
                return $@"
                    var ids = command[""Ids""].Select(x => {SyntaxHelper.GetValueSyntax("x" , model.KeyType)}).ToArray();
                    await repository.DeleteListAsync(ids);
                    return new JObject();          
            ";
            });
        }
    }
}
