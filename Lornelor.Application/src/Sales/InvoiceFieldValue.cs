namespace Lornelor.Application.Features.Sales;

/// <summary>One value for a user-defined invoice field.</summary>
public sealed record InvoiceFieldValue(string Name, string Value);
