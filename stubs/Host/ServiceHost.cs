// Stand-in for the maker's service host: builds the container with the module's registrations, starts
// its processors and runs commands given as JSON lines.
using Autofac;
using Newtonsoft.Json.Linq;
using SAL.API;

namespace GarsaTec.Host;

public class ServiceHost : IAsyncDisposable
{
    private readonly FileConfigWatcher _watcher;
    private readonly ISalClient _client;
    private readonly DynamicHandlerRegistry _registry;
    private IContainer _container;
    private IProcessor[] _processors = [];

    private ServiceHost(string settingsPath, TextWriter output)
    {
        _watcher = new FileConfigWatcher(settingsPath);
        _client = new ConsoleSalClient(output);
        _registry = new DynamicHandlerRegistry(_client);
    }

    /// <summary>
    /// mode "static" registers every model's handlers at start; "reloader" runs CRUDReloader, which
    /// keeps them in step with the settings file.
    /// </summary>
    public static async Task<ServiceHost> StartAsync(string mode, string settingsPath, TextWriter output)
    {
        var host = new ServiceHost(settingsPath, output);
        var builder = new ContainerBuilder();
        builder.RegisterInstance(host._watcher).As<IConfigWatcher>();
        builder.RegisterInstance(host._client).As<ISalClient>();
        builder.RegisterInstance(host._registry).As<IBackDynamicHandlerRegistry>();
        foreach (var type in typeof(Registration).Assembly.GetTypes())
            if (type.GetCustomAttributes(typeof(BackCommandNameAttribute), false) is [BackCommandNameAttribute attribute])
                builder.RegisterType(type).Named<object>(attribute.Name);

        switch (mode)
        {
            case "static":
                await builder.RegisterCRUDHandlers(host._watcher);
                break;
            case "reloader":
                builder.RegisterCRUDReloader(host._watcher);
                break;
            default:
                throw new ArgumentException("The mode is static or reloader, not " + mode);
        }

        host._container = builder.Build();
        host._processors = host._container.Resolve<IEnumerable<IProcessor>>().ToArray();
        foreach (var processor in host._processors)
        {
            processor.Start();
            processor.Online();
        }
        return host;
    }

    /// <summary>
    /// Reads the settings file again now, as a change of it does.
    /// </summary>
    public void ReloadSettings() => _watcher.Reload();

    /// <summary>
    /// Runs one line: {"Command": name, "Body": {...}} calls the handler of that name, and
    /// {"Schema": name} prints that handler's command schema.
    /// </summary>
    public async Task RunAsync(string line)
    {
        var context = new CommandContext();
        try
        {
            var request = JObject.Parse(line);
            var schema = request.Value<string>("Schema");
            context.CommandName = schema ?? request.Value<string>("Command");
            var handler = FindHandler(context.CommandName)
                ?? throw SalError.CreateException("UnknownCommand", "No handler for " + context.CommandName);

            if (schema != null)
                await _client.PublishResultAsync(((ICommandSchemeCreator)handler).GetCommandSchema(schema).ToJObject(), ResultCodes.Success, context);
            else if (handler is ICommonCommandHandler2 common)
                await common.Handle(request["Body"] as JObject ?? new JObject(), context, new ExecutingContext());
            else
                await HandleBackCommand(handler, request["Body"] ?? new JObject(), context);
        }
        catch (Exception e)
        {
            await _client.PublishResultAsync((e.InnerException ?? e).ToDto(), context);
        }
    }

    private object FindHandler(string name)
        => (object)_container.ResolveOptionalNamed<ICommandHandler2>(name)
           ?? _registry.Create(name)
           ?? _container.ResolveOptionalNamed<object>(name);

    /// <summary>
    /// A BaseBackCommandHandlerAsync handler gets the body as its typed command.
    /// </summary>
    private async Task HandleBackCommand(object handler, JToken body, CommandContext context)
    {
        var type = handler.GetType();
        var baseType = type;
        while (!(baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(BaseBackCommandHandlerAsync<,>)))
            baseType = baseType.BaseType ?? throw new InvalidOperationException(type + " is no command handler");
        var commandType = baseType.GetGenericArguments()[0];
        type.GetProperty("SalClient")!.SetValue(handler, _client);
        type.GetProperty("Context")!.SetValue(handler, context);
        await (Task)type.GetMethod("Handle", [commandType])!.Invoke(handler, [body.ToObject(commandType)])!;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var processor in _processors)
        {
            processor.Offline();
            processor.Stop();
        }
        if (_container != null)
            await _container.DisposeAsync();
        _watcher.Dispose();
    }
}
