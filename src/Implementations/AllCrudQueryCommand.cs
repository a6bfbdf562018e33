/*
 * Carries the inputs for the AllCrudQuery back command: C# query text, its parameters, and model
 * names.
 */
using Autofac;
using Autofac.Core;
using Newtonsoft.Json.Linq;
using SAL.API;
using SAL.Infrastructure;

namespace GarsaTec.Implementations;

public class AllCrudQueryCommand : IHaveResult<AllCrudQueryResult>,ICommand
{
    public string Query { get; set; }

    public JObject QueryParams { get; set; }

    public string[] ModelNames { get; set; }
}
