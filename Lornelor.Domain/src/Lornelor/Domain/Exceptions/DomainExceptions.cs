namespace Lornelor.Domain.Exceptions;

/// <summary>
/// All domain exceptions inherit from this. These are expected business rule violations.
/// </summary>
public abstract class DomainException : Exception
{
    protected DomainException(string message) : base(message) { }
    /// <summary>
    /// Lets a derived exception keep the lower-level failure that caused it as InnerException, so
    /// the original stack trace is not lost.
    /// </summary>
    protected DomainException(string message, Exception innerException)
        : base(message, innerException) { }
}

/// <summary>
/// When an entity is not found by its identifier.
/// </summary>
public sealed class EntityNotFoundException : DomainException
{
    /// <summary>
    /// The id is an object so that Guid, int or string keys all fit. It is shown through ToString
    /// in the message.
    /// </summary>
    public EntityNotFoundException(string entityName, object id)
        : base($"{entityName} with identifier '{id}' was not found.") { }
}

/// <summary>
/// When a business rule is violated (e.g. creating an invoice for an inactive customer).
/// </summary>
public sealed class BusinessRuleViolationException : DomainException
{
    /// <summary>
    /// Callers can branch on RuleName instead of parsing the message. The message is free text
    /// meant for the user.
    /// </summary>
    public string RuleName { get; }

    public BusinessRuleViolationException(string ruleName, string message)
        : base(message)
    {
        RuleName = ruleName;
    }
}

/// <summary>
/// When a user does not have the required permission.
/// </summary>
public sealed class UnauthorizedDomainException : DomainException
{
    public UnauthorizedDomainException(string action)
        : base($"You do not have permission to perform '{action}'.") { }
}

/// <summary>
/// When attempting to modify a posted/confirmed document.
/// </summary>
public sealed class InvalidDocumentStateException : DomainException
{
    public InvalidDocumentStateException(string documentType, string currentState, string attemptedAction)
        : base($"Cannot '{attemptedAction}' a {documentType} that is in '{currentState}' state.") { }
}

/// <summary>
/// When stock is insufficient for a sale or transfer.
/// </summary>
public sealed class InsufficientStockException : DomainException
{
    /// <summary>
    /// These values are kept so callers can show or act on the shortfall. The product name appears
    /// only in the message.
    /// </summary>
    public Guid ProductId { get; }
    public decimal RequestedQuantity { get; }
    public decimal AvailableQuantity { get; }

    public InsufficientStockException(Guid productId, string productName,
        decimal requested, decimal available)
        : base($"Insufficient stock for '{productName}'. Requested: {requested}, Available: {available}.")
    {
        ProductId = productId;
        RequestedQuantity = requested;
        AvailableQuantity = available;
    }
}

/// <summary>
/// When attempting to post transactions to a financial year that is closed.
/// </summary>
public sealed class FinancialYearClosedException : DomainException
{
    public FinancialYearClosedException(int year)
        : base($"Financial year {year} is closed. No further entries are allowed.") { }
}

/// <summary>
/// When creating a duplicate entity (e.g. duplicate invoice number for a tenant).
/// </summary>
public sealed class DuplicateEntityException : DomainException
{
    public DuplicateEntityException(string entityName, string field, string value)
        : base($"A {entityName} with {field} '{value}' already exists.") { }
}

/// <summary>
/// When a party's outstanding balance would exceed their credit limit.
/// </summary>
public sealed class CreditLimitExceededException : DomainException
{
    /// <summary>
    /// N2 formats with the current culture, so 12345.6 reads as "12,345.60" under en-US. Only the
    /// message holds these amounts; no properties keep them.
    /// </summary>
    public CreditLimitExceededException(string partyName, decimal creditLimit, decimal outstandingAfter)
        : base($"Transaction would exceed credit limit for '{partyName}'. " +
               $"Limit: {creditLimit:N2}, Outstanding after: {outstandingAfter:N2}.") { }
}

/// <summary>
/// When an optimistic concurrency conflict is detected on a database operation.
/// </summary>
public sealed class ConcurrencyConflictException : DomainException
{
    /// <summary>
    /// Retrying only helps after the entity is reloaded, because the stale copy will conflict
    /// again.
    /// </summary>
    public ConcurrencyConflictException(string entityName, Guid id)
        : base($"{entityName} (Id: {id}) has been modified by another user. Please refresh and retry.") { }
}
