// Stand-in for the service host's client: prints each published result as one line.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.API;

namespace GarsaTec.Host;

public class ConsoleSalClient(TextWriter output) : ISalClient
{
    public Task PublishResultAsync(object result, ResultCodes code, CommandContext context)
        => Write(code.ToString(), result);

    public Task PublishResultAsync(SalErrorDto error, CommandContext context)
        => Write("Error", error);

    private Task Write(string code, object value)
    {
        lock (output)
            output.WriteLine($"{code} {JsonConvert.SerializeObject(value is JToken token ? token : JToken.FromObject(value))}");
        return Task.CompletedTask;
    }
}
