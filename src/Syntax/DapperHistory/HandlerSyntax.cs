/*
 * Turns the handler names listed on a model into generated handler code. Each name is mapped to
 * its generator, a Config generator is always appended, and the output of every generator is
 * joined into one block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperHistory;
 
public class HandlerSyntax : ISyntax
{
    /// <summary>
    /// With an empty Handlers list, the output holds only the Config handler. A duplicate name
    /// produces its handler twice.
    /// </summary>
    public string GetSyntax(ModelConfig model)
    {
        return $@"
                {SyntaxHelper.Join(GetHandlers(model).Select(x => x.GetSyntax(model)))}
                ";
    }

    private static IEnumerable<ISyntax> GetHandlers(ModelConfig model)
    {
        // The explicit <string, ISyntax> type arguments give the switch arms, which are unrelated
        // classes, a common type. Select is lazy, so an unknown name, including "Config" itself,
        // throws only when GetSyntax enumerates the sequence.
        return model.Handlers.Select<string, ISyntax>(x => x switch
        {
            "Add"                   => new Handlers.Add() ,           
            "AddList"               => new Handlers.AddList() ,
            "Delete"                => new Handlers.Delete() ,  
            "DeleteAll"             => new Handlers.DeleteAll() , 
            "DeleteList"            => new Handlers.DeleteList() , 
            "Get"                   => new Handlers.Get() ,   
            "GetAll"                => new Handlers.GetAll() ,              
            "GetList"               => new Handlers.GetList() , 
            "QuerySql"              => new Handlers.QuerySql() ,
            "QueryFilter"           => new Handlers.QueryFilter() ,                      
            "Update"                => new Handlers.Update() , 
            "UpdateList"            => new Handlers.UpdateList() ,
            "ChangeActivity"        => new Handlers.ChangeActivity() ,
            "ChangeActivityList"    => new Handlers.ChangeActivityList() ,
            "GetHistory"            => new Handlers.GetHistory() ,
            "GetHistories"          => new Handlers.GetHistories() ,
            _ => throw new Exception("Unknown History CRUD handler name - " + x)
        }).Concat(new [] { new Handlers.Config() });                         
    }
}
