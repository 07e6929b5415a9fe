namespace Lornelor.Application.Features.Fbr;

public sealed record FbrInvoicePostResult(string? InvoiceNumber, string? Dated, string RawResponse);

/// <summary>
/// Unparsed reply from FBR: the status code and the response body.
/// </summary>
public sealed record FbrRawReply(int StatusCode, string Body);

/// <summary>
/// When InvoiceRefNo is null, BuildRequest sends the invoice number in its place.
/// </summary>
public sealed record FbrInvoiceOptions(
    string ScenarioId,
    string? InvoiceRefNo = null,
    string InvoiceType = "Sale Invoice");
