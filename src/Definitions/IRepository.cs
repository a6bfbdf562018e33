/*
 * Repository setup: registration into an Autofac ContainerBuilder, a separate runtime
 * initialization, and an optional DbContext.
 */
using System.Threading.Tasks;
using Autofac;
using Microsoft.EntityFrameworkCore;

#nullable enable

namespace GarsaTec.Definitions;

public interface IRegisteredRepository
{
    Task InitializeAsync(ContainerBuilder builder);

    Task InitializeRuntimeAsync();
}

public interface IRepository : IRegisteredRepository
{
    DbContext? CreateContext();
}
