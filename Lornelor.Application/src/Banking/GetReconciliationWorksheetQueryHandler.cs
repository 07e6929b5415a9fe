/*
 * Builds a bank reconciliation worksheet for one account as of a statement date. It resolves the
 * active company and confirms the requested account is among that company's eligible accounts. It
 * then loads the journal lines already cleared by completed reconciliations, sums them into a book
 * balance, and lists the account's remaining journal lines dated up to the statement date.
 * Failures come back as a failed Result rather than as exceptions.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Banking;

public sealed class GetReconciliationWorksheetQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetReconciliationWorksheetQuery, Result<ReconciliationWorksheetDto>>
{
    private readonly IApplicationDbContext _context = context;

    public async Task<Result<ReconciliationWorksheetDto>> Handle(
        GetReconciliationWorksheetQuery request,
        CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Failure<ReconciliationWorksheetDto>("No active company for this account. Please sign in again.");

        // The account must appear in the company's eligible list, so an unknown id and an
        // ineligible account both produce the same failure message.
        var eligible = await BankAccounts.GetEligibleAsync(_context, company.Id, cancellationToken);
        var account = eligible.FirstOrDefault(a => a.Id == request.BankAccountId);
        if (account is null)
            return Result.Failure<ReconciliationWorksheetDto>("That account cannot be reconciled. Pick a cash or bank account.");

        // Taking the Date part drops the time of day, so the filter on journal entries below
        // compares against midnight at the start of the statement day.
        var statementDate = request.StatementDate.Date;

        // Lines already cleared by a finalised reconciliation for this account.
        var clearedLines = await _context.BankReconciliationLines
                .AsNoTracking()
                .Join(
                    _context.BankReconciliations.AsNoTracking(),
                    line => line.BankReconciliationId,
                    rec => rec.Id,
                    (line, rec) => new { line, rec })
                .Where(x =>
                    x.rec.CompanyId == company.Id &&
                    x.rec.BankAccountId == account.Id &&
                    x.rec.Status == ReconciliationStatus.Completed)
                .Select(x => new
                {
                    x.line.JournalEntryLineId,
                    x.line.Debit,
                    x.line.Credit
                })
                .ToListAsync(cancellationToken);
        // A hash set gives constant-time lookups in the filter below; a line cleared by more than
        // one completed reconciliation collapses to one id.
        var clearedIds = clearedLines
            .Select(l => l.JournalEntryLineId)
            .ToHashSet();

        // Book balance = debits - credits across the lines already cleared.
        var bookBalance = clearedLines.Sum(l => l.Debit - l.Credit);

        // This query returns every line posted to the account up to the statement date, including
        // lines already cleared, ordered by entry date and then entry number. A reference number,
        // when present, is shown in place of the entry number.
        var journalLines = await _context.JournalEntryLines
            .AsNoTracking()
            .Join(
                _context.JournalEntries.AsNoTracking(),
                jel => jel.JournalEntryId,
                je => je.Id,
                (jel, je) => new { jel, je })
            .Where(x =>
                x.je.CompanyId == company.Id &&
                x.jel.AccountId == account.Id &&
                x.je.EntryDate <= statementDate)
            .OrderBy(x => x.je.EntryDate)
            .ThenBy(x => x.je.EntryNumber)
            .Select(x => new
            {
                Id = x.jel.Id,
                JournalEntryId = x.jel.JournalEntryId,
                EntryNumber = x.je.ReferenceNumber ?? x.je.EntryNumber,
                EntryDate = x.je.EntryDate,
                LineDescription = x.jel.Description,
                EntryDescription = x.je.Description,
                DebitAmount = x.jel.DebitAmount,
                CreditAmount = x.jel.CreditAmount
            })
            .ToListAsync(cancellationToken);

        var unreconciled = journalLines
            .Where(p => !clearedIds.Contains(p.Id))
            .Select(p => new ReconcilableLineDto(
                p.Id,
                p.JournalEntryId,
                p.EntryNumber,
                p.EntryDate,
                string.IsNullOrWhiteSpace(p.LineDescription) ? p.EntryDescription : p.LineDescription,
                p.DebitAmount,
                p.CreditAmount))
            .ToList();

        // The book balance comes only from cleared lines; the unreconciled lines listed here are
        // not added into it.
        var dto = new ReconciliationWorksheetDto(
            account.Id,
            account.Code,
            account.Name,
            statementDate,
            bookBalance,
            unreconciled);

        return Result.Success(dto);
    }
}
