/*
 * Maps each name in the model's handler list to its generator, then appends the Config generator,
 * and joins the generated handler code into one string.
 */
using System.Linq;
using System.Collections.Generic;
using SAL.API;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;
using GarsaTec.Syntax.DapperSimple.Handlers;

namespace GarsaTec.Syntax.DapperSimple;

public class HandlerSyntax : ISyntax
{
    public string GetSyntax(ModelConfig model)
    {
        // If SyntaxHelper.Join returns null, the ?? "" makes the result an empty string.
        return SyntaxHelper.Join(GetHandlers(model).Select(x => x.GetSyntax(model))) ?? "";
    }

    private static IEnumerable<ISyntax> GetHandlers(ModelConfig model)
    {
        // Names must match exactly and are case-sensitive, and any other name throws and stops
        // generation. Output follows model.Handlers order, a repeated name yields a repeated
        // handler, and Config is always added last.
        return model.Handlers.Select<string, ISyntax>(x => x switch
        {
            "Add" => new Add(),
            "AddList" => new AddList(),
            "Delete" => new Delete(),
            "DeleteAll" => new DeleteAll(),
            "DeleteList" => new DeleteList(),
            "Get" => new Get(),
            "GetAll" => new GetAll(),
            "GetList" => new GetList(),
            "QuerySql" => new QuerySql(),
            "QueryFilter" => new QueryFilter(),
            "Update" => new Update(),
            "UpdateList" => new UpdateList(),
            _ => throw new System.Exception("Unknown CRUD handler name")
        }).Concat(new ISyntax[]
        {
            new Config()
        });
    }
}
