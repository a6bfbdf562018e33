/*
 * Emits the AddList handler body, which maps each element of the command's Models array to a
 * JObject the same way Add maps one command, and returns AddListAsync's result under "Models".
 */
using GarsaTec.Definitions;
using GarsaTec.Syntax.Common;
using SAL.API;
using GarsaTec.Settings;
using System.Linq;
using System;
using Newtonsoft.Json.Linq;

namespace GarsaTec.Syntax.Simple.Handlers
{
    public class AddList : ISyntax
    {
        private const string CommandName = "AddList";
        /// <summary>
        /// Inside the generated lambda each field is read from the array element x, not from the
        /// command; a missing ReturnProperties stays null and is passed on as null.
        /// </summary>
        public string GetSyntax(ModelConfig model)
        => BaseHandler.GetHandler(model, CommandName, () => $@"
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x", "string", null)}).ToArray();
                    var models = command[""Models""].Select(x=> JObject.FromObject(new
                        {{
                            {((model.Identity) ? "" : model.KeyName + " = " + SyntaxHelper.GetValueSyntax("x",model.KeyType,model.KeyName) + ",")}
                            {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Select(x => x.Name + " = " + SyntaxHelper.GetValueSyntax("x", x.Type, x.Name) + ","))}  
                        }})).ToArray();

                    return JObject.FromObject(new
                    {{
                        Models = await repository.AddListAsync(models,returnProperties)
                    }});");
    }
}
