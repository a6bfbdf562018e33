/*
 * Turns the model's list of handler names into the joined source of one handler class per name,
 * with the Config handler always appended last.
 */
using GarsaTec.Definitions;
using GarsaTec.Syntax.Common;
using GarsaTec.Settings;
using System.Collections.Generic;
using System.Linq;
using System;
using GarsaTec.Syntax.Simple.Handlers;

namespace GarsaTec.Syntax.Simple
{
    public class HandlerSyntax : ISyntax
    {
        public string GetSyntax(ModelConfig model)
        =>  SyntaxHelper.Join(GetHandlers(model).Select(x => x.GetSyntax(model))) ?? "";

        /// <summary>
        /// Names must match exactly; an unknown one throws when GetSyntax enumerates the sequence,
        /// and a repeated name yields its handler twice.
        /// </summary>
        private static IEnumerable<ISyntax> GetHandlers(ModelConfig model)
        => model.Handlers.Select<string, ISyntax>( x =>x switch
        {
            "Add" =>new Add(),
            "AddList"=>new AddList(),
            "Delete"=>new Delete(),
            "DeleteAll"=>new DeleteAll(),
            "DeleteList"=>new DeleteList(),
            "Get"=>new Get(),
            "GetAll"=>new GetAll(),
            "GetList"=>new GetList(),
            "QueryFilter"=>new QueryFilter(),
            "Update"=>new Update(),
            "UpdateList"=>new UpdateList(),
            _=>throw new Exception("Unknown CRUD handler name")
        }).Concat(new ISyntax[] { new Config() });        
    }
}
