namespace Lornelor.Application.Common;

/// <summary>
/// The outcome of a request: success, or a failure carrying the message the operator reads.
/// Every handler answers with one of these, so a refusal never needs an exception.
/// </summary>
public class Result
{
    protected Result(bool isSuccess, string? error)
    {
        // A failure always has a message; a blank one is replaced so the operator never sees nothing.
        IsSuccess = isSuccess;
        Error = isSuccess ? null : string.IsNullOrWhiteSpace(error) ? "The request could not be completed." : error;
    }

    public bool IsSuccess { get; }
    public bool IsFailure => !IsSuccess;

    /// <summary>The refusal text; null on success.</summary>
    public string? Error { get; }

    public static Result Success() => new(true, null);
    public static Result Ok() => Success();
    public static Result Failure(string? error) => new(false, error);

    public static Result<T> Success<T>(T value) => Result<T>.Success(value);
    public static Result<T> Ok<T>(T value) => Result<T>.Success(value);
    public static Result<T> Failure<T>(string? error) => Result<T>.Failure(error);

    public override string ToString() => IsSuccess ? "Success" : $"Failure: {Error}";
}

/// <summary>A <see cref="Result"/> that carries a value on success.</summary>
public class Result<T> : Result
{
    private readonly T _value;

    protected internal Result(bool isSuccess, T value, string? error) : base(isSuccess, error)
    {
        _value = value;
    }

    /// <summary>The value on success; the type's default on a failure.</summary>
    public T Value => _value;

    /// <summary>True when the value was newly created by the request (answered as 201 by the API).</summary>
    public bool IsCreated { get; private init; }

    public static Result<T> Success(T value) => new(true, value, null);
    public static Result<T> Ok(T value) => Success(value);
    public static Result<T> Created(T value) => new(true, value, null) { IsCreated = true };
    public static new Result<T> Failure(string? error) => new(false, default!, error);
    /// <summary>The request itself was not valid (bad input) rather than refused.</summary>
    public static Result<T> Invalid(string? error) => Failure(error);
}

/// <summary>
/// A coded failure. Passed wherever a failure message is expected; the message is what the
/// operator reads.
/// </summary>
public sealed record Error(string Code, string Message)
{
    public static Error NotFound(string entity, object? id) =>
        new($"{entity}.NotFound", $"{AuditWords(entity)} {id} was not found.");

    public static Error Validation(string field, string message) =>
        new($"Validation.{field}", message);

    public static implicit operator string(Error error) => error.Message;

    public override string ToString() => Message;

    // "SalesInvoice" → "Sales invoice".
    private static string AuditWords(string name) => Behaviors.AuditTrailRules.Words(name);
}
