/*
 * Generates the QueryFilter handler body. The command's Filter is converted to a JConditionGroup
 * and OrderBy to an OrderBy, with paging defaults applied. repository.QueryFilterAsync returns a
 * page of models plus a total count, and both go into the result.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History.Handlers;

public class QueryFilter : ISyntax
{
    private const string CommandName = "QueryFilter";

    public string GetSyntax(ModelConfig model)
    {
        // When the command gives null, Limit falls back to 100 and Offset to 0. For example, a
        // command with only Filter queries with limit 100 and offset 0. TotalCount is returned
        // separately from the page of models.
        return BaseHandler.GetHandler(model, CommandName, () =>
            $$"""
                    var group   = command["Filter"].ConvertValue<JConditionGroup>();
                    var limit   = {{SyntaxHelper.GetValueSyntax("command", "int?", "Limit")}} ?? 100;
                    var offset  = {{SyntaxHelper.GetValueSyntax("command", "int?", "Offset")}} ?? 0;
                    var orderBy = command["OrderBy"].ConvertValue<OrderBy>();
                    var returnProperties = command["ReturnProperties"]?.Select(x => {{SyntaxHelper.GetValueSyntax("x", "string")}}).ToArray();

                    var (models , totalCount) = await repository.QueryFilterAsync(group , orderBy , limit, offset, returnProperties);

                    return JObject.FromObject(new
                    {
                         Models = models,
                         TotalCount = totalCount
                    });         
            """
        );
    }
}
