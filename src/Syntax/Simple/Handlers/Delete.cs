/*
 * Emits the Delete handler body: it reads the key, typed by KeyType, from the command, deletes
 * that row through the repository and returns an empty JObject.
 */
using GarsaTec.Definitions;
using GarsaTec.Syntax.Common;
using GarsaTec.Settings;
using System;

namespace GarsaTec.Syntax.Simple.Handlers
{
    public class Delete : ISyntax
    {
        private const string CommandName = "Delete";

        public string GetSyntax(ModelConfig model)
        =>  BaseHandler.GetHandler(model, CommandName, () =>
         $@"
                    await repository.DeleteAsync({SyntaxHelper.GetValueSyntax("command",model.KeyType,model.KeyName)});
                    return new JObject();   
            ");
    }
}
