using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Fbr;

/// <summary>The request sent for a sandbox test invoice and the body FBR answered with.</summary>
public sealed record FbrSandboxTestResult(string RequestJson, string ResponseBody);

/// <summary>
/// Files a test invoice against an FBR sandbox app's token, returning the request and the
/// authority's answer.
/// </summary>
public record TestFbrSandboxInvoiceCommand(
    string SandboxToken,
    string SellerBusinessName,
    string SellerProvince,
    string SellerNtnCnic,
    string SellerAddress) : IRequest<Result<FbrSandboxTestResult>>;
