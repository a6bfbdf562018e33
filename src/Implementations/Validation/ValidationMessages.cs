namespace GarsaTec.Implementations.Validation;

/// <summary>
/// Shared message texts for field errors, used by Validator, DtoValidation and ValidateExtension.
/// </summary>
public class ValidationMessages
{
    public const string RequiredElementMissing = "Required Element Missing";
    public const string InvalidElementFormat = "Invalid Element Format";
}
