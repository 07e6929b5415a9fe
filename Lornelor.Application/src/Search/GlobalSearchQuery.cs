using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Search;

/// <summary>One search result row — a light DTO the global-search box renders and navigates from.</summary>
public record SearchHitDto(SearchHitKind Kind, Guid Id, string Title, string Subtitle,
    DateTime? Date, decimal? Amount, VoucherKind? VoucherKind = null, Guid? SourceEntityId = null)
{
    /// <summary>English name of the kind, for display / grouping.</summary>
    public string KindText => Kind switch
    {
        SearchHitKind.Voucher => VoucherKind is { } k ? VoucherPosting.KindName(k) : "Voucher",
        SearchHitKind.SalesInvoice => "Sales invoice",
        SearchHitKind.PurchaseInvoice => "Purchase invoice",
        SearchHitKind.JournalEntry => "Journal entry",
        SearchHitKind.Cheque => "Cheque",
        _ => Kind.ToString(),
    };
}

/// <summary>
/// Global search: one box across records. <see cref="TakeEach"/> caps the hits per record kind.
/// </summary>
public record GlobalSearchQuery(string Text, int TakeEach = 40)
    : IRequest<Result<IReadOnlyList<SearchHitDto>>>;
