/*
 * Extension checks on a List<FieldError> that append an error for a path when a value fails, then
 * return the same list so calls can be chained. Paths are stored exactly as passed, with no prefix
 * added.
 */
using System;
using System.Collections.Generic;
using SAL.API;

namespace GarsaTec.Implementations.Validation;

public static class ValidateExtension
{
    public static List<FieldError> ValidateIsEmpty(this List<FieldError> validations, string path, object value)
    {
        // A null list throws before any check runs.
        if (validations == null)
            throw new Exception("validations == null");

        if (value == null)
            validations.Add(new FieldError { Description = ValidationMessages.RequiredElementMissing, Path = path });
        
        return validations;
    }

    public static List<FieldError> ValidateIsEmpty(this List<FieldError> validations, string path, string value)
    {
        if (validations == null)
            throw new Exception("validations == null");

        // Whitespace-only text counts as missing, as does null or empty text.
        if (string.IsNullOrWhiteSpace(value))
            validations.Add(new FieldError { Description = ValidationMessages.RequiredElementMissing, Path = path });
        
        return validations;
    }

    public static List<FieldError> ValidateIsEmpty(this List<FieldError> validations, string path, long? value)
    {
        if (validations == null)
            throw new Exception("validations == null");

        // Null and zero both count as missing; negative numbers pass.
        if ((value ?? 0) == 0)
            validations.Add(new FieldError { Description = ValidationMessages.RequiredElementMissing, Path = path });
        
        return validations;
    }

    public static List<FieldError> ValidateDateTime(this List<FieldError> validations, string path, string value)
    {
        if (validations == null)
            throw new Exception("validations == null");
        
        // DateTime.TryParse uses the current culture. Null or empty text fails and adds
        // InvalidElementFormat.
        if (!DateTime.TryParse(value, out DateTime _))
            validations.Add(new FieldError { Description = ValidationMessages.InvalidElementFormat, Path = path });
        
        return validations;
    }
}
