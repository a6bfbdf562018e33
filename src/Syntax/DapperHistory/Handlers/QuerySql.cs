/*
 * Generates the QuerySql handler, which passes the command's Query string and the optional
 * ReturnProperties to QuerySqlAsync and returns the matches under Models.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperHistory.Handlers;

public class QuerySql : ISyntax
{
    private const string CommandName = "QuerySql";

    public string GetSyntax(ModelConfig model)
    {
        return BaseHandler.GetHandler(model, CommandName, () =>
        {
            // The query text goes to the repository unchanged.
            return $@"
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x", "string", null)}).ToArray();
                    var query   = {SyntaxHelper.GetValueSyntax("command", "string", "Query")};
                    var models  = await repository.QuerySqlAsync(query,returnProperties);

                    return JObject.FromObject(new
                    {{
                         Models = models
                    }});         
            ";
        });
    }
}
