/*
 * Emits the DeleteAll handler body, which clears the table through repository.DeleteAllAsync and
 * returns an empty JObject without reading the command.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;
using System;

namespace GarsaTec.Syntax.Simple.Handlers
{
    public class DeleteAll : ISyntax
    {
        private const string CommandName = "DeleteAll";

        public string GetSyntax(ModelConfig model)
        => BaseHandler.GetHandler(model, CommandName, () => $@"
                    await repository.DeleteAllAsync();
                    return new JObject();          
                    ");
    }
}
