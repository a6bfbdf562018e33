/*
 * Wraps a loaded assembly and finds its types by what they implement: all command handler types,
 * the first DbContext type and the first IRepository type, then builds the latter two with
 * Activator.
 */
using Microsoft.EntityFrameworkCore;
using SAL.API;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace GarsaTec.Implementations;
public class CRUDAssembly : ICRUDAssembly
{
    public Assembly Assembly { get; set; }
    public AssemblyLoadContext Context { get; set; }
    public string Syntax { get; set; }
    public byte[] Image { get; set; }

    public IEnumerable<Type> GetHandlerTypes() => Assembly.GetTypes().Where(x => x.IsAssignableTo(typeof(ICommandHandler2)));
    public Type GetContextType()
    {
        return Assembly.GetTypes().FirstOrDefault(x => x.IsAssignableTo(typeof(DbContext)));
    }
    public DbContext CreateDbContext(string connection)
    {
        var type = GetContextType() ?? throw new InvalidOperationException("DbContext type not found in assembly");
        // The context type needs a public constructor that takes only the connection string, or
        // Activator throws MissingMethodException.
        return Activator.CreateInstance(type, connection) as DbContext;
    }

    public Type GetRepositoryType() => Assembly.GetTypes().FirstOrDefault(x => x.IsAssignableTo(typeof(IRepository)));
    public IRepository CreateRepository(string connection, ModelConfig config)
    {
        var type = GetRepositoryType();
        // The repository type needs a constructor that takes the connection, the config and the
        // Image bytes, in that order.
        return Activator.CreateInstance(type, connection, config, Image) as IRepository;
    }
}
