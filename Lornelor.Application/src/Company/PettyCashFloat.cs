using MediatR;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Company;

/// <summary>The petty-cash account and the amount of cash its box is kept at.</summary>
public sealed record PettyCashFloat
{
    public Guid AccountId { get; init; }
    public decimal Float { get; init; }
}

/// <summary>How each voucher is numbered, and which parts of it are entered.</summary>
public sealed record VoucherOptions
{
    public string Prefix { get; init; } = "V";
    public string Suffix { get; init; } = string.Empty;
    /// <summary>
    /// Format clamps this to 1–9, so 0 pads to one digit and 12 to nine. Padding never cuts a
    /// longer number.
    /// </summary>
    public int Digits { get; init; } = 5;

    public bool AutoNumber { get; init; } = true;
    public bool ShowReference { get; init; } = true;
    public bool ShowNarration { get; init; } = true;
    public bool ShowPaymentMethod { get; init; } = true;
    public bool ShowPayee { get; init; } = true;
    public bool ShowWithholding { get; init; } = true;
    public bool ShowPaymentDiscount { get; init; } = true;
    public bool AllowAttachments { get; init; } = true;

    /// <summary>Whether attachments are printed with each voucher.</summary>
    public bool PrintAttachments { get; init; } = true;

    /// <summary>How a voucher is printed.</summary>
    public VoucherPrintOptions Print { get; init; } = new();

    /// <summary>The number a voucher is printed and referred to under.</summary>
    public string Format(int number) => Start + number.ToString().PadLeft(Math.Clamp(Digits, 1, 9), '0') + Suffix?.Trim();

    /// <summary>
    /// A blank prefix drops the dash as well. With Prefix "V" and Digits 5, 42 formats as
    /// "V-00042", but with an empty prefix it formats as "00042".
    /// </summary>
    private string Start => string.IsNullOrWhiteSpace(Prefix) ? "" : Prefix.Trim() + "-";

    /// <summary>The number a voucher's printed number carries, read with the same prefix and
    /// suffix as <see cref="Format"/> writes. `null` when the number does not fit this series
    /// or its digits are not a number of at most nine digits.</summary>
    public int? NumberIn(string voucherNumber)
    {
        var start = Start;
        // This is trimmed and null-safe the same way Format writes it, so it matches what was
        // printed. Letter case is ignored when matching.
        var end = Suffix?.Trim() ?? string.Empty;

        // A bare prefix/suffix carries no number.
        if (string.IsNullOrEmpty(voucherNumber) || voucherNumber.Length <= start.Length + end.Length
            || !voucherNumber.StartsWith(start, StringComparison.OrdinalIgnoreCase)
            || !voucherNumber.EndsWith(end, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The length check above leaves at least one character between prefix and suffix, and an
        // empty suffix makes ^0 the end of the string. "V-00042" gives "00042", which reads as 42.
        var digits = voucherNumber[start.Length..^end.Length];

        // At most nine: `int.Parse` throws past int.MaxValue.
        return digits is { Length: > 0 and <= 9 } && digits.All(char.IsDigit)
            ? int.Parse(digits)
            : null;
    }
}

/// <summary>The company's ledger codes and settings.</summary>
public record GetCompanyOptionsQuery() : IRequest<Result<CompanyOptions>>;

public sealed class GetCompanyOptionsQueryHandler(IApplicationDbContext context) : IRequestHandler<GetCompanyOptionsQuery, Result<CompanyOptions>>
{
    private readonly IApplicationDbContext _context = context;

    /// <summary>
    /// Without a company in the tenant scope, this returns the failure result and never queries the
    /// context.
    /// </summary>
    public async Task<Result<CompanyOptions>> Handle(GetCompanyOptionsQuery request, CancellationToken cancellationToken)
        => TenantScope.TryGetCompanyId(out var companyId)
            ? Result.Success(await CompanyOptions.LoadAsync(_context, companyId, cancellationToken))
            : TenantScope.MissingCompany<CompanyOptions>();
}

/// <summary>Saves the company's ledger codes and settings.</summary>
public record SaveCompanyOptionsCommand(CompanyOptions Options) : IRequest<Result>;
