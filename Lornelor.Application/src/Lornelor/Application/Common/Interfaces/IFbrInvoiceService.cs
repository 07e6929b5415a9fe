using Lornelor.Application.Features.Fbr;

namespace Lornelor.Application.Common.Interfaces;

/// <summary>
/// Every call returns a Result. PostRawToUrlAsync and the Get methods hand back FBR's reply as
/// unparsed text.
/// </summary>
public interface IFbrInvoiceService
{
    /// <summary>
    /// Uses the configured URL and token, unlike the ToUrl variants, which take both explicitly.
    /// </summary>
    Task<Result<FbrInvoicePostResult>> PostInvoiceAsync(string fbrInvoiceJson, CancellationToken cancellationToken = default);

    /// <summary>Posts the FBR-shaped JSON to an explicit API URL with the given token.</summary>
    Task<Result<FbrInvoicePostResult>> PostInvoiceToUrlAsync(string apiUrl, string bearerToken, string fbrInvoiceJson, CancellationToken cancellationToken = default);

    /// <summary>POSTs a body to an explicit URL and returns FBR's reply as raw text.</summary>
    Task<Result<FbrRawReply>> PostRawToUrlAsync(string apiUrl, string bearerToken, string fbrInvoiceJson, CancellationToken cancellationToken = default);

    Task<Result> EnsureConfiguredAsync(CancellationToken cancellationToken = default);

    /// <summary>Registration-status check. Returns the raw reply.</summary>
    Task<Result<string>> GetRegistrationTypeAsync(string bearerToken, string registrationNo,
        CancellationToken cancellationToken = default);

    /// <summary>Active Taxpayer List status for one registration on one date.</summary>
    Task<Result<string>> GetActiveTaxpayerStatusAsync(string bearerToken, string registrationNo,
        DateTime date, CancellationToken cancellationToken = default);

    /// <summary>GETs a reference endpoint with the API token; <c>pathAndQuery</c> is a
    /// host-relative path. Raw reply.</summary>
    Task<Result<string>> GetReferenceAsync(string bearerToken, string pathAndQuery,
        CancellationToken cancellationToken = default);
}
