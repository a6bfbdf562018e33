// Stand-in for the service host's registry of handlers added and removed while it runs.
using System.Collections.Concurrent;
using SAL.API;

namespace GarsaTec.Host;

public class DynamicHandlerRegistry(ISalClient client) : IBackDynamicHandlerRegistry
{
    private readonly ConcurrentDictionary<string, (Type Type, object[] Args)> _handlers = new();

    public void RegisterHandler(Type handlerType, string commandName, object[] args) => _handlers[commandName] = (handlerType, args);

    public void UnregisterHandler(string commandName) => _handlers.TryRemove(commandName, out _);

    /// <summary>
    /// Builds the handler with the registered arguments, each given to the constructor parameter of
    /// its type, and the client for the ISalClient parameter; null when no handler has that name.
    /// </summary>
    public object Create(string commandName)
    {
        if (!_handlers.TryGetValue(commandName, out var handler))
            return null;
        var constructor = handler.Type.GetConstructors().Single();
        var values = constructor.GetParameters()
            .Select(p => p.ParameterType == typeof(ISalClient) ? client : handler.Args.First(p.ParameterType.IsInstanceOfType))
            .ToArray();
        return constructor.Invoke(values);
    }
}
