namespace GarsaTec.Implementations.Validation;

/// <summary>
/// Shared message texts for field errors; Validator writes the same strings as literals, so both
/// must change together.
/// </summary>
public class ValidationMessages
{
    public const string RequiredElementMissing = "Required Element Missing";
    public const string InvalidElementFormat = "Invalid Element Format";
}
