/*
 * Handles the AllCrudQuery back command by compiling the query text through QueryPredicates and
 * running it against the parameters and the cache models for the named models. It publishes the
 * returned JObject, or the caught exception tagged "Error".
 */
using SAL.API;
using SAL.Infrastructure;

namespace GarsaTec.Implementations;

[BackCommandName("AllCrudQuery")]
public class AllCrudQueryHandler : BaseBackCommandHandlerAsync<AllCrudQueryCommand, Newtonsoft.Json.Linq.JObject>
{
    private readonly CacheFactory _factory;

    public AllCrudQueryHandler(CacheFactory factory)
    {
        _factory = factory;
    }

    public override async Task Handle(AllCrudQueryCommand command)
    {
        try
        {
            var pred = await QueryPredicates.CreatePredicate(command.Query);
            await PublishResult(pred(command.QueryParams, _factory.GetModels(command.ModelNames)));
        }
        catch (Exception e)
        {
            await PublishResult(e, "Error");
        }
    }
}
