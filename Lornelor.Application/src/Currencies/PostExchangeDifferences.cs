using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Currencies;

/// <summary>Books the chosen exchange differences as journal entries against the
/// supplier payable and the exchange gain or loss account.</summary>
public sealed record PostExchangeDifferencesCommand(
    DateTime AsOf,
    IReadOnlyList<ExchangePick> Picked,
    IReadOnlyDictionary<string, decimal>? Rates = null)
    : IRequest<Result<IReadOnlyList<string>>>, IAffectsDashboardStats, IPostsToBooks, IAllOrNothing
{
    public DateTime? PostingDate => AsOf;
}

public sealed class PostExchangeDifferencesCommandHandler : IRequestHandler<PostExchangeDifferencesCommand, Result<IReadOnlyList<string>>>
{
    private readonly IApplicationDbContext _db;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public PostExchangeDifferencesCommandHandler(IApplicationDbContext db, IAccountingService accounting,
        ICurrentUserService currentUser, IDeviceService device)
    {
        _db = db;
        _accounting = accounting;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<IReadOnlyList<string>>> Handle(PostExchangeDifferencesCommand request, CancellationToken ct)
    {
        // Booking a journal of its own is its own permission: the source document
        // being readable says nothing about who may move a supplier balance.
        var denied = PermissionGuard.Deny(_currentUser, "CanCreateJournalEntry", "book exchange differences");
        if (denied != null) return Result.Failure<IReadOnlyList<string>>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<string>>();

        if (request.Picked.Count == 0)
            return Result.Failure<IReadOnlyList<string>>("Tick the lines to book.");

        var rates = await ExchangeDifferences.RatesAsync(_db, companyId, request.Rates, ct);
        // Match on supplier+currency rather than row id, so a row that drifted since
        // the page rendered is still booked rather than silently dropped.
        var picked = request.Picked.Select(p => (p.SupplierId, Cur: p.Currency.ToUpperInvariant())).ToHashSet();

        var all = await ExchangeDifferences.ComputeAsync(_db, companyId, request.AsOf, rates, ct);
        var rows = all.Where(r => picked.Contains((r.SupplierId, r.Currency.ToUpperInvariant()))).ToList();
        if (rows.Count == 0)
            return Result.Failure<IReadOnlyList<string>>("Nothing to book: these are already at that rate.");

        // Falls back to Username when UserId is null.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // The lines below post to fixed account codes, so the default accounts are ensured before
        // the loop.
        await _accounting.EnsureDefaultAccountsAsync(companyId, userId, ct);

        // Time of day is dropped; the same date stamps the adjustment, the journal and the number
        // prefix.
        var date = request.AsOf.Date;
        var prefix = $"FX-{date:yyyyMM}-";
        // IgnoreQueryFilters makes the count include adjustments hidden by global query filters,
        // so their numbers are not handed out again. With four numbers already under the month's
        // prefix, the next is FX-yyyyMM-00005.
        var count = await _db.ExchangeAdjustments.IgnoreQueryFilters()
            .CountAsync(a => a.CompanyId == companyId && a.DocumentNumber.StartsWith(prefix), ct);

        var made = new List<string>();
        foreach (var row in rows)
        {
            var supplier = await _db.Suppliers.FirstOrDefaultAsync(s => s.Id == row.SupplierId && s.CompanyId == companyId, ct);
            // A missing supplier is skipped before count is incremented, so it uses no number.
            if (supplier is null) continue;

            var number = $"{prefix}{++count:D5}";
            var adjustment = new ExchangeAdjustment(companyId, number, row.SupplierId, row.Currency, date,
                row.Rate, row.ForeignBalance, row.BookedRupees, row.Difference, row.IsRealised,
                _device.DeviceId, userId);
            _db.ExchangeAdjustments.Add(adjustment);
            // Keep the supplier subledger in step with what the journal will show.
            supplier.AdjustBalance(row.Difference, userId);
            // Each row is saved in two steps: first the adjustment and supplier balance, then the
            // journal link. The command is all or nothing, so a failure takes back every row.
            await _db.SaveChangesAsync(userId, ct);

            // Journal lines carry only the absolute difference; IsLoss alone decides which side is
            // debited.
            var magnitude = Math.Abs(row.Difference);
            var narration = $"{(row.IsRealised ? "Realised" : "Unrealised")} exchange {(row.IsLoss ? "loss" : "gain")} "
                            + $"on {supplier.Name}, {row.Currency} {row.ForeignBalance:N2} at {row.Rate:0.####}";

            // Loss lifts the liability and charges the expense; gain does the reverse.
            var lines = row.IsLoss
                ? new[]
                {
                    new JournalLineRequest("6104099", magnitude, 0m, narration),
                    new JournalLineRequest("2101001", 0m, magnitude, supplier.Name),
                }
                : new[]
                {
                    new JournalLineRequest("2101001", magnitude, 0m, supplier.Name),
                    new JournalLineRequest("4201099", 0m, magnitude, narration),
                };

            var journalId = await _accounting.PostJournalEntryAsync(companyId, date,
                JournalEntryType.ExchangeAdjustment, narration, lines,
                DocumentReferenceType.ExchangeAdjustment, adjustment.Id, number, userId, ct);

            adjustment.SetJournalEntry(journalId, userId);
            await _db.SaveChangesAsync(userId, ct);
            made.Add(number);
        }

        return Result.Success<IReadOnlyList<string>>(made);
    }
}
