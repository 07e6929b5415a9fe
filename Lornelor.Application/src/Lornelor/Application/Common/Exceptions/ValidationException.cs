using FluentValidation.Results;

namespace Lornelor.Application.Common.Exceptions;

/// <summary>
/// Thrown by the validation behavior when a request fails its validators; carries every field
/// failure, grouped by the property it names.
/// </summary>
public sealed class ValidationException : Exception
{
    public ValidationException()
        : base("One or more validation failures have occurred.")
    {
        Errors = new Dictionary<string, string[]>();
    }

    public ValidationException(IEnumerable<ValidationFailure> failures)
        : this()
    {
        Failures = failures.ToList();
        Errors = Failures
            .GroupBy(f => f.PropertyName, f => f.ErrorMessage)
            .ToDictionary(g => g.Key, g => g.Distinct().ToArray());
    }

    /// <summary>The failures as the validators gave them.</summary>
    public IReadOnlyList<ValidationFailure> Failures { get; } = [];

    /// <summary>Field name → its messages.</summary>
    public IDictionary<string, string[]> Errors { get; }

    /// <summary>All messages, one per line, for a caller that shows only text.</summary>
    public override string Message => Failures.Count == 0
        ? base.Message
        : string.Join(Environment.NewLine, Failures.Select(f => f.ErrorMessage).Distinct());
}
