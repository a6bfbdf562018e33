/*
 * Emits the Add handler body: it reads an optional ReturnProperties list as strings, builds a
 * JObject from the command's fields, passes both to repository.AddAsync and returns the result
 * under "Model".
 */
using GarsaTec.Definitions;
using GarsaTec.Syntax.Common;
using GarsaTec.Settings;
using System.Linq;
using System;

namespace GarsaTec.Syntax.Simple.Handlers
{
    public class Add : ISyntax
    {
        private const string CommandName = "Add";

        /// <summary>
        /// The key is copied from the command only when Identity is false and left out otherwise;
        /// trailing commas in the generated anonymous object are legal C#.
        /// </summary>
        public string GetSyntax(ModelConfig model)
        =>  BaseHandler.GetHandler(model,CommandName, () => $@"
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x", "string", null)}).ToArray();
                    return JObject.FromObject(new
                    {{
                        Model = await repository.AddAsync(JObject.FromObject(new
                        {{
                            {((model.Identity) ? "" : model.KeyName + " = " + SyntaxHelper.GetValueSyntax("command",model.KeyType,model.KeyName) + ",")}
                            {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Select(x => x.Name + " = " + SyntaxHelper.GetValueSyntax("command", x.Type, x.Name) + " ,"))}  
                        }}),returnProperties)

                    }});
                    ");
    }
}
