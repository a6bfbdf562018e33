/*
 * Generates the "UpdateList" handler body. It reads the Models array, extracts each object's key
 * as model.KeyType and sends ids and models together to UpdateListAsync, returning the result
 * under Models.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;


namespace GarsaTec.Syntax.Simple.Handlers
{
    public class UpdateList : ISyntax
    {

        private const string CommandName = "UpdateList";

        public string GetSyntax(ModelConfig model)
        {
            return BaseHandler.GetHandler(model, CommandName, () =>
            {
                // Cast<JObject> throws if any element of Models is not an object. The ids are
                // built by a Select over the same array, so ids[i] always belongs to models[i].
                return $@"
                    var returnProperties = command[""ReturnProperties""]?.Select(x => {SyntaxHelper.GetValueSyntax("x" , "string")}).ToArray();
                    var models = command[""Models""].Cast<JObject>().ToArray();
                    var ids = models.Select(x => {SyntaxHelper.GetValueSyntax("x" , model.KeyType , model.KeyName)}).ToArray();
                    return JObject.FromObject(new
                    {{
                          Models = await repository.UpdateListAsync(ids, models,returnProperties)
                    }});        
            ";
            });
        }
    }
}
