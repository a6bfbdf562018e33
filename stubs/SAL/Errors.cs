// Stand-in for the maker's SAL.API error types; not served by any registry.
namespace SAL.API;

public class FieldError
{
    public string Path { get; set; }
    public string Description { get; set; }
}

public class SalException(string code, string message, object data, Exception innerException) : Exception(message, innerException)
{
    public string Code { get; } = code;
    public object Data { get; } = data;
}

/// <summary>
/// What an error looks like when it is published to the caller.
/// </summary>
public class SalErrorDto
{
    public string Code { get; set; }
    public string Message { get; set; }
    public object Data { get; set; }
}

public static class SalError
{
    public const string ValidationCode = "Validation";

    public static SalException CreateException(string code, string message, object data = null, Exception inner_exception = null)
        => new(code, message, data, inner_exception);

    public static SalException CreateValidation(IEnumerable<FieldError> errors)
        => CreateException(ValidationCode, "Validation failed", errors.ToArray());

    public static SalErrorDto CreateValidationDto(IEnumerable<FieldError> errors)
        => CreateValidation(errors).ToDto();

    /// <summary>
    /// A SalException keeps its code and data; any other exception gets the given code.
    /// </summary>
    public static SalErrorDto ToDto(this Exception exception, string code = "Error") => exception is SalException sal
        ? new SalErrorDto { Code = sal.Code, Message = sal.Message, Data = sal.Data is Exception ? null : sal.Data }
        : new SalErrorDto { Code = code, Message = exception.Message };
}
