/*
 * Sends one sample invoice to the FBR sandbox to test a seller's setup. The handler rejects the
 * request at the first blank field among token, business name, province, NTN/CNIC and address. It
 * then builds the payload from the four seller fields and posts it to a fixed sandbox URL. Both
 * the failure and the success result carry the JSON that was sent.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Fbr;

public sealed class TestFbrSandboxInvoiceCommandHandler
    : IRequestHandler<TestFbrSandboxInvoiceCommand, Result<FbrSandboxTestResult>>
{
    private readonly IFbrInvoiceService _fbrInvoiceService;

    public TestFbrSandboxInvoiceCommandHandler(IFbrInvoiceService fbrInvoiceService) =>
        _fbrInvoiceService = fbrInvoiceService;

    public async Task<Result<FbrSandboxTestResult>> Handle(
        TestFbrSandboxInvoiceCommand request,
        CancellationToken cancellationToken)
    {
        // Whitespace-only values count as missing, and the checks return at the first failure, so
        // only one message is reported.
        if (string.IsNullOrWhiteSpace(request.SandboxToken))
            return Result.Failure<FbrSandboxTestResult>("Enter the FBR sandbox bearer token.");
        if (string.IsNullOrWhiteSpace(request.SellerBusinessName))
            return Result.Failure<FbrSandboxTestResult>("Seller business name is required.");
        if (string.IsNullOrWhiteSpace(request.SellerProvince))
            return Result.Failure<FbrSandboxTestResult>("Seller province is required.");
        if (string.IsNullOrWhiteSpace(request.SellerNtnCnic))
            return Result.Failure<FbrSandboxTestResult>("Seller NTN/CNIC is required.");
        if (string.IsNullOrWhiteSpace(request.SellerAddress))
            return Result.Failure<FbrSandboxTestResult>("Seller address is required.");

        var json = FbrSandboxSn001Payload.BuildJson(
            request.SellerBusinessName,
            request.SellerProvince,
            request.SellerNtnCnic,
            request.SellerAddress);

        // The token is trimmed here, after validation, so spaces pasted around it are not sent.
        var post = await _fbrInvoiceService.PostInvoiceToUrlAsync(
            "https://gw.fbr.gov.pk/di_data/v1/di/postinvoicedata_sb",
            request.SandboxToken.Trim(),
            json,
            cancellationToken);

        // The request JSON is added to the error so a rejected payload can be inspected.
        if (post.IsFailure)
            return Result.Failure<FbrSandboxTestResult>($"{post.Error}\n\nRequest:\n{json}");

        return Result.Success(new FbrSandboxTestResult(json, post.Value.RawResponse));
    }
}
