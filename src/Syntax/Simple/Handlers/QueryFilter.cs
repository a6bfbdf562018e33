/*
 * Generates the "QueryFilter" handler body. It converts the command's Filter into a
 * JConditionGroup and its OrderBy into an OrderBy, then passes them with paging values and the
 * optional property list to QueryFilterAsync. It returns the page of Models together with the
 * TotalCount from the repository's tuple.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.Simple.Handlers
{
    public class QueryFilter : ISyntax
    {

        private const string CommandName = "QueryFilter";

        public string GetSyntax(ModelConfig model)
        {
            return BaseHandler.GetHandler(model , CommandName , () =>
            {
                // When the Limit or Offset read yields null, the ?? defaults apply. For example, a
                // command with neither key queries with limit 100 and offset 0.
                return $@"
                    var group   = command[""Filter""].ConvertValue<JConditionGroup>();
                    var limit   = {SyntaxHelper.GetValueSyntax("command" , "int?" , "Limit")} ?? 100;
                    var offset  = {SyntaxHelper.GetValueSyntax("command" , "int?" , "Offset")} ?? 0;
                    var orderBy = command[""OrderBy""].ConvertValue<OrderBy>();
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x" , "string")}).ToArray();

                    var (models , totalCount) = await repository.QueryFilterAsync(group , orderBy , limit, offset, returnProperties);

                    return JObject.FromObject(new
                    {{
                         Models = models,
                         TotalCount = totalCount
                    }});         
            ";
            });
        }
    }
}
