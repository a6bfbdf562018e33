/*
 * Generates the QueryFilter handler. It converts the Filter and OrderBy tokens into a
 * ConditionGroup and an OrderBy, reads the paging values, and returns one page of models together
 * with the total count.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperHistory.Handlers;

public class QueryFilter : ISyntax
{
    private const string CommandName = "QueryFilter";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
        {
            // Limit defaults to 100 and Offset to 0 when absent. The repository returns a tuple,
            // which is deconstructed so that Models and TotalCount appear side by side in the
            // response.
            return $@"
                    var group   = command[""Filter""].ConvertValue<ConditionGroup>();
                    var limit   = {SyntaxHelper.GetValueSyntax("command", "int?", "Limit")} ?? 100;
                    var offset  = {SyntaxHelper.GetValueSyntax("command", "int?", "Offset")} ?? 0;
                    var orderBy = command[""OrderBy""].ConvertValue<OrderBy>();
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x", "string", null)}).ToArray();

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
