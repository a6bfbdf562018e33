// Stand-in for the maker's SAL.API (service host contracts); not served by any registry.
// Holds only the members that the module and its generated handlers call.
using Autofac;
using Autofac.Builder;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;

namespace SAL.API;

public interface IConfigWatcher
{
    JObject GetSection(string name);
    void Subscribe(string section, EventHandler<ConfigurationSectionChangedEventArgs> handler);
    void UnSubscribe(string section, EventHandler<ConfigurationSectionChangedEventArgs> handler);
}

public class ConfigurationSectionChangedEventArgs(string section) : EventArgs
{
    public string Section { get; } = section;
}

public interface IProcessor
{
    void Start();
    void Online();
    void Offline();
    void Stop();
}

public interface IBackDynamicHandlerRegistry
{
    void RegisterHandler(Type handlerType, string commandName, object[] args);
    void UnregisterHandler(string commandName);
}

public enum ResultCodes
{
    Success
}

public class CommandContext
{
    public string CommandName { get; set; }
}

public class ExecutingContext
{
}

public interface ISalClient
{
    Task PublishResultAsync(object result, ResultCodes code, CommandContext context);
    Task PublishResultAsync(SalErrorDto error, CommandContext context);
}

public interface ICommandHandler2
{
}

public interface ICommonCommandHandler2 : ICommandHandler2
{
    Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext);
}

public interface ICommandSchemeCreator
{
    JSchema GetCommandSchema(string commandName);
    JSchema GetResultSchema(string commandName);
}

public interface ICommand
{
}

public interface IHaveResult<TResult>
{
}

[AttributeUsage(AttributeTargets.Class)]
public class SalCommandNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

[AttributeUsage(AttributeTargets.Class)]
public class BackCommandNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>
/// A handler of a typed command; the host sets SalClient and Context before it calls Handle.
/// </summary>
public abstract class BaseBackCommandHandlerAsync<TCommand, TResult>
{
    public ISalClient SalClient { get; set; }
    public CommandContext Context { get; set; }

    public abstract Task Handle(TCommand command);

    protected Task PublishResult(TResult result) => SalClient.PublishResultAsync(result, ResultCodes.Success, Context);

    protected Task PublishResult(SalErrorDto error) => SalClient.PublishResultAsync(error, Context);

    protected Task PublishResult(Exception exception, string code) => PublishResult(exception.ToDto(code));
}

public static class ContainerBuilderExtensions
{
    /// <summary>
    /// Registers a generated handler under the name of its SalCommandName attribute.
    /// </summary>
    public static IRegistrationBuilder<object, ConcreteReflectionActivatorData, SingleRegistrationStyle> RegisterSalHandler(this ContainerBuilder builder, Type handlerType)
    {
        var name = handlerType.GetCustomAttributes(typeof(SalCommandNameAttribute), false).Cast<SalCommandNameAttribute>().Single().Name;
        return builder.RegisterType(handlerType).Named<ICommandHandler2>(name);
    }
}
