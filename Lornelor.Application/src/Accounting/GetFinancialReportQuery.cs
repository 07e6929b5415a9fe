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
    PartyBalanceSide? Side = null,
    ReportComparison? Compare = null) : IRequest<Result<ReportTable>>;

/// <summary>An earlier period to set beside the report's own.</summary>
public record ReportComparison(DateTime? PriorFrom, DateTime PriorTo);
