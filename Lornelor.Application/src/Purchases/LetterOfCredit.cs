/*
 * Turns stored letters of credit into DTOs and answers a query that lists the current company's
 * non-deleted letters, newest opening first. The handler loads rows without change tracking,
 * LcStore deserializes each row's JSON history into events, and the DTO's totals are summed from
 * those events every time they are read.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Purchases;

/// <summary>One movement on a letter of credit — the history markers are read from these.</summary>
public sealed record LcEvent(
    Guid Id, LcEventKind Kind, DateTime Date, decimal Amount,
    Guid? AccountId, string Note, Guid? JournalEntryId,
    Guid? PaymentId = null, Guid? BillId = null, decimal MarginUsed = 0);

/// <summary>A letter of credit with its position worked out from its events.</summary>
public sealed record LetterOfCreditDto(
    Guid Id, string Number,
    Guid SupplierId, string SupplierName,
    Guid BankAccountId,
    string Currency, decimal ForeignAmount, decimal Rate,
    DateTime OpenedOn, DateTime? ExpiresOn,
    string? Notes, LcStatus Status,
    IReadOnlyList<LcEvent> Events)
{
    /// <summary>
    /// Rounded to two places, so 10,000 foreign at a rate of 83.256 gives 832,560.00.
    /// </summary>
    public decimal RupeeAmount   => Math.Round(ForeignAmount * Rate, 2);
    public decimal MarginPaid   => Events.Where(e => e.Kind == LcEventKind.Margin).Sum(e => e.Amount);
    /// <summary>
    /// Margin used on events of any kind is subtracted. For example, 50,000 paid less 20,000 and
    /// 10,000 used leaves 20,000. If more is used than paid, the result goes negative.
    /// </summary>
    public decimal MarginLeft   => MarginPaid - Events.Sum(e => e.MarginUsed);
    public decimal Charges      => Events.Where(e => e.Kind == LcEventKind.Charges).Sum(e => e.Amount);
    public decimal Retired      => Events.Where(e => e.Kind == LcEventKind.Retirement).Sum(e => e.Amount);
}

/// <summary>
/// LCs live on their own table with their history in JSON.
/// </summary>
internal static class LcStore
{
    /// <summary>
    /// A JSON null literal yields an empty list instead of null. Malformed JSON throws.
    /// </summary>
    public static List<LcEvent> Events(string json)
        => JsonSerializer.Deserialize<List<LcEvent>>(json) ?? [];

    public static LetterOfCreditDto ToDto(LetterOfCredit lc) => new(
        lc.Id, lc.Number,
        lc.SupplierId, lc.SupplierName,
        lc.BankAccountId,
        lc.Currency, lc.ForeignAmount, lc.Rate,
        lc.OpenedOn, lc.ExpiresOn, lc.Notes, lc.Status,
        Events(lc.EventsJson));
}

public static class LcAccounts
{
    public const string Margin   = "LC Margin";
    public const string Expenses = "LC Expenses (for landed cost)";

    public static readonly string[] Groups = ["1105", "1140"];
}

public sealed record GetLettersOfCreditQuery : IRequest<Result<IReadOnlyList<LetterOfCreditDto>>>;

public sealed class GetLettersOfCreditQueryHandler
    : IRequestHandler<GetLettersOfCreditQuery, Result<IReadOnlyList<LetterOfCreditDto>>>
{
    private readonly IApplicationDbContext _db;
    public GetLettersOfCreditQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<LetterOfCreditDto>>> Handle(GetLettersOfCreditQuery request, CancellationToken ct)
    {
        // Without a company in scope, a failure result is returned before any database query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<LetterOfCreditDto>>();

        var lcs = await _db.LettersOfCredit
            .AsNoTracking()
            .Where(l => l.CompanyId == companyId && !l.IsDeleted)
            .OrderByDescending(l => l.OpenedOn)
            .ToListAsync(ct);

        // Mapping to DTOs happens in memory after ToListAsync, because ToDto deserializes JSON,
        // which cannot be translated into the database query.
        return Result.Success<IReadOnlyList<LetterOfCreditDto>>(
            lcs.Select(LcStore.ToDto).ToList());
    }
}
