/*
 * Collects field errors through chained checks, each returning the validator itself. The errors
 * are reported as a flag, a copy of the list or a validation DTO. A prefix given at construction
 * goes in front of every recorded path. The merging constructor gathers the errors of several
 * validators into a new one with no prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SAL.API;

namespace GarsaTec.Implementations.Validation;

public class Validator
{
    private readonly string                _prefix;
    private readonly List<FieldError>      _validations = new List<FieldError>();

    public Validator() { }

    public Validator(string prefix)
    {
        _prefix = prefix;
    }

    public Validator(IEnumerable<Validator> validators)
    {
        // The errors are copied at construction, so errors added to the source validators later do
        // not appear here.
        _validations = validators.SelectMany(x => x._validations).ToList();
    }

    public Validator ValidateIsEmpty(string path, object value)
    {
        if (value == null)
            AddError(path, ValidationMessages.RequiredElementMissing);

        return this;
    }

    public Validator ValidateIsEmpty(string path, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            AddError(path, ValidationMessages.RequiredElementMissing);

        return this;
    }

    public Validator ValidateIsEmpty(string path, long? value)
    {
        if ((value ?? 0) == 0)
            AddError(path, ValidationMessages.RequiredElementMissing);

        return this;
    }

    public Validator ValidateDateTime(string path, string value)
    {
        if (!DateTime.TryParse(value, out DateTime _))
            AddError(path, ValidationMessages.InvalidElementFormat);
       
        return this;
    }

    public Validator ValidateGuid(string path, string value)
    {
        if (!Guid.TryParse(value, out Guid _))
            AddError(path, ValidationMessages.InvalidElementFormat);

        return this;
    }

    public Validator ValidateAmount(string path, string value)
    {
        // Text that is not a whole number is a format error, and a number at or below zero counts
        // as missing. "abc" adds InvalidElementFormat, "0" and "-3" add RequiredElementMissing,
        // and "12" adds nothing.
        if (long.TryParse(value, out long amount))
        {
            if (amount <= 0)
                AddError(path, ValidationMessages.RequiredElementMissing);
        }
        else
            AddError(path, ValidationMessages.InvalidElementFormat);

        return this;
    }

    /// <summary>
    /// A null prefix concatenates as empty, so the path is kept as given.
    /// </summary>
    public void AddError(string path, string message) => _validations.Add(new FieldError { Description = message, Path = _prefix + path });
    public bool HasError() => _validations.Any();
    public JObject GetDto() => JHelper.RemoveEmptyChildren(JObject.FromObject(SalError.CreateValidationDto(_validations)));

    /// <summary>
    /// Returns an array copy, so callers cannot add to the validator's own list through it.
    /// </summary>
    public IList<FieldError> GetFieldErrors() => _validations.ToArray();
}
