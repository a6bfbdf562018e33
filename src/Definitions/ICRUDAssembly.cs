/*
 * Contract for a model's compiled assembly: it holds the Assembly, its AssemblyLoadContext, the
 * byte image and the Syntax text, and creates the DbContext and the repository from a connection
 * string.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.EntityFrameworkCore;
using GarsaTec.Settings;

#nullable enable

namespace GarsaTec.Definitions
{
    public interface ICRUDAssembly
    {
        Assembly? Assembly { get; set; }

        AssemblyLoadContext? Context { get; set; }

        byte[]? Image { get; set; }

        string? Syntax { get; set; }

        IEnumerable<System.Type> GetHandlerTypes();

        System.Type GetContextType();

        DbContext CreateDbContext(string connection);

        IRepository CreateRepository(string connection, ModelConfig config);
    }
}
