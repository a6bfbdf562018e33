/*
 * Emits every handler named in model.Handlers, in the listed order, followed by the source of a
 * Config handler that is appended in every case.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;
using GarsaTec.Syntax.History.Handlers;

namespace GarsaTec.Syntax.History
{
    public class HandlerSyntax : ISyntax
    {
        public string GetSyntax(ModelConfig model)
        {
            return $@"
                {SyntaxHelper.Join(GetHandlers(model).Select(x => x.GetSyntax(model)))}
                ";
        }

        /// <summary>
        /// Each name is matched exactly and case-sensitively to a handler generator. A duplicate
        /// name produces that handler twice. An unknown name throws, but because Select is lazy,
        /// the exception only appears when GetSyntax enumerates the sequence.
        /// </summary>
        private static IEnumerable<ISyntax> GetHandlers(ModelConfig model)
        {
            return model.Handlers.Select<string, ISyntax>(x => x switch
            {
                "Add"                => new Add(),
                "AddList"            => new AddList(),
                "Delete"             => new Delete(),
                "DeleteAll"          => new DeleteAll(),
                "DeleteList"         => new DeleteList(),
                "Get"                => new Get(),
                "GetAll"             => new GetAll(),
                "GetList"            => new GetList(),
                "QueryFilter"        => new QueryFilter(),
                "Update"             => new Update(),
                "UpdateList"         => new UpdateList(),
                "ChangeActivity"     => new ChangeActivity(),
                "ChangeActivityList" => new ChangeActivityList(),
                "GetHistory"         => new GetHistory(),
                "GetHistories"       => new GetHistories(),
                _                    => throw new Exception("Unknown History CRUD handler name - " + x)
            }).Concat(new[] { new Config() });
        }
    }
}
