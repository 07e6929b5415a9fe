using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Parties;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// A financial report of the given kind over a period, optionally
/// narrowed to an account, entry, party, product or balance side.
/// </summary>
public record GetFinancialReportQuery(
    FinancialReportKind Kind,
    DateTime? From,
    DateTime To,
    ReportOptions? Options = null,
    Guid? AccountId = null,
    Guid? EntryId = null,
    PartyKind? PartyKind = null,
    Guid? PartyId = null,
    Guid? ProductId = null,
    bool PlainLedger = false,
    PartyBalanceSide? Side = null) : IRequest<Result<ReportTable>>;
