/*
 * Generic back-command handler: each subclass passes its processing delegate to the constructor,
 * and Handle runs it and publishes the result. Exceptions from the delegate are converted with
 * SalError.ToDto, tagged "Fatal", and published instead of rethrown.
 */
using SAL.API;
using SAL.Infrastructure;

namespace GarsaTec.Implementations;

public abstract class BaseCRUDHandler<TCommand, TResult> : BaseBackCommandHandlerAsync<TCommand, TResult>
 where TCommand : class, IHaveResult<TResult>, new()
    where TResult : class, ICommandResult, new()
{
    private readonly Func<TCommand, Task<TResult>> _process;

    protected BaseCRUDHandler(Func<TCommand, Task<TResult>> process)
    {
        _process = process;
    }

    public override async Task Handle(TCommand command)
    {
        try
        {
            var result = await _process(command);

            await PublishResult(result);
        }
        catch (Exception e)
 {
            await PublishResult(SalError.ToDto(e, "Fatal"));
        }
    }
}
