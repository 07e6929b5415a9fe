/*
 * Defines the request to test one FBR sandbox scenario with a token and seller details, and the
 * result reporting acceptance, message, invoice number, and the raw request and response.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Fbr;

/// <summary>One scenario's outcome.</summary>
public sealed record FbrScenarioTestResult(
    string ScenarioId,
    string Title,
    string SaleType,
    string Rate,
    bool Accepted,
    string Message,
    string? FbrInvoiceNumber,
    string RequestJson,
    string? ResponseBody);

public record TestFbrSandboxScenarioCommand(
    string SandboxToken,
    string SellerBusinessName,
    string SellerProvince,
    string SellerNtnCnic,
    string SellerAddress,
    string ScenarioId) : IRequest<Result<FbrScenarioTestResult>>;
