/*
 * Emits a Config handler that returns the model's own configuration as JSON, embedded in a
 * verbatim string literal.
 */
using GarsaTec.Definitions;
using GarsaTec.Syntax.Common;
using SAL.API;
using GarsaTec.Settings;
using System;
using Newtonsoft.Json.Linq;

namespace GarsaTec.Syntax.Simple.Handlers
{
    public class Config: ISyntax
    {
        private const string CommandName = "Config";
        /// <summary>
        /// Quotes are doubled because a verbatim literal writes " as "".
        /// </summary>
        public string GetSyntax(ModelConfig model)
        => BaseHandler.GetHandler(model, CommandName, () => $@"
            await Task.Delay(0);
            return JObject.Parse(@""{JHelper.ToJson(model).Replace("\"","\"\"")}"");
        ");
    }
}
