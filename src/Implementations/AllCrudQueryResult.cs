/*
 * Result shape for AllCrudQuery, holding the produced JObject.
 */
using Newtonsoft.Json.Linq;
using SAL.Infrastructure;

namespace GarsaTec.Implementations;

public class AllCrudQueryResult : ICommandResult
{
    public JObject Data { get; set; }
}
