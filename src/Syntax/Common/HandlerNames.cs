/*
 * Constant command names shared by the generators. They are the keys GetJSchema dispatches on, and
 * each value becomes part of the SalCommandName attribute and of the handler class name, as in
 * OrderAddCommandHandler.
 */
using SAL.API;
using SAL.API.Schema;

namespace GarsaTec.Syntax.Common;

using Settings;

public class HandlerNames
{
    public const string Config = "Config";
    public const string Add = "Add";
    public const string AddList = "AddList";
    public const string Delete = "Delete";
    public const string DeleteAll = "DeleteAll";
    public const string DeleteList = "DeleteList";
    public const string Get = "Get";
    public const string GetAll = "GetAll";
    public const string GetList = "GetList";
    public const string QuerySql = "QuerySql";
    public const string QueryFilter = "QueryFilter";
    public const string Update = "Update";
    public const string UpdateAll = "UpdateAll";
    public const string UpdateList = "UpdateList";
        
    public const string ChangeActivity = "ChangeActivity";
    public const string ChangeActivityList = "ChangeActivityList";
        
    /// <summary>
    /// GetHistory's schema adds a Date to the key, while GetHistories takes only the key.
    /// </summary>
    public const string GetHistory = "GetHistory";
    public const string GetHistories = "GetHistories";
}
