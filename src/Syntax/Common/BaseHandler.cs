/*
 * Generates the C# source text of a command handler class for one model and command name. The
 * generated class validates the incoming command and publishes the result of a body supplied by
 * the caller; if anything throws, it publishes the exception as a DTO instead. The class name
 * comes from SyntaxHelper, and the command schema expression comes from BaseJSchemas.
 */
using System;

namespace GarsaTec.Syntax.Common;

using Settings;

public static class BaseHandler
{
    /// <summary>
    /// The body delegate is invoked once, while the string is built, and its text becomes the body
    /// of GetCRUDResultAsync, so it may refer to repository, _salClient, _config and command.
    /// Doubled braces emit literal braces. For model Order with ServiceType Shop and command Add,
    /// the attribute reads Shop.Add and the class is OrderAddCommandHandler. The generated
    /// GetCommandSchema ignores its argument and returns the schema chosen here.
    /// </summary>
    public static string GetHandler(this ModelConfig model, string commandName , Func<string> body) =>
    $"[SalCommandName(\"{model.ServiceType}.{commandName}\")]  \r\n                public class {SyntaxHelper.Handler(model, commandName)} : BaseModelValidation , ICommonCommandHandler2 , ICommandSchemeCreator, ICRUDRepositoryResult\r\n                {{\r\n                    private readonly {SyntaxHelper.ResolveRepository(model)} repository;\r\n                    private readonly ISalClient                  _salClient;\r\n                    private readonly ModelConfig                 _config;\r\n\r\n                    public {SyntaxHelper.Handler(model, commandName)}(ModelConfig config , {SyntaxHelper.ResolveRepository(model)} repository , ISalClient salClient) : base (salClient, config)\r\n                    {{\r\n                        this.repository = repository;\r\n                        _salClient  = salClient;\r\n                        _config  = config;\r\n                    }}\r\n\r\n                    public async Task<JObject> GetCRUDResultAsync(JObject command)\r\n                    {{\r\n                        {body.Invoke()}\r\n                    }}\r\n\r\n                    public async Task Handle(JObject command , CommandContext commandContext , ExecutingContext executingContext)\r\n                    {{\r\n                        try\r\n                        {{\r\n                            if (await ValidateCommand(\"{commandName}\" ,command , commandContext))\r\n                            {{\r\n                                await _salClient.PublishResultAsync(await GetCRUDResultAsync(command) , ResultCodes.Success , commandContext);\r\n                            }}\r\n                        }}\r\n                        catch (Exception e)\r\n                        {{\r\n                            await _salClient.PublishResultAsync(e.ToDto() , commandContext);\r\n                        }}\r\n                    }}                 \r\n\r\n                    public JSchema GetCommandSchema(string  commandName)  => {BaseJSchemas.GetJSchema(model, commandName)};\r\n\r\n                    public JSchema GetResultSchema(string commandName) => new ();\r\n                }}";

}
