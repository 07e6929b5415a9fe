/*
 * Completes a bank reconciliation for one cash or bank account of the active company. After
 * permission, company and account checks, it takes the ticked journal lines, rejects any already
 * claimed by an earlier completed reconciliation of the account, and reloads the rest from the
 * database. It then requires that the prior cleared total plus the new lines equals the statement
 * ending balance to the cent. On success it builds a completed reconciliation holding one cleared
 * line per ticked line and saves it with a single SaveChangesAsync call. Every rejection returns a
 * failed Result with a message, and nothing is added to the context before that final step.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Banking;

/// <summary>
/// Outcome of a completed bank reconciliation: its id, the number of cleared
/// lines and the cleared balance.
/// </summary>
public sealed record CompleteReconciliationResultDto(Guid Id, int LineCount, decimal ClearedBalance);

public sealed class CompleteBankReconciliationCommandHandler
	: IRequestHandler<CompleteBankReconciliationCommand, Result<CompleteReconciliationResultDto>>
{
	private readonly IApplicationDbContext _context;
	private readonly ICurrentUserService _currentUser;
	private readonly IDateTimeProvider _clock;

	public CompleteBankReconciliationCommandHandler(
		IApplicationDbContext context,
		ICurrentUserService currentUser,
		IDateTimeProvider clock)
	{
		_context = context;
		_currentUser = currentUser;
		_clock = clock;
	}

	public async Task<Result<CompleteReconciliationResultDto>> Handle(
		CompleteBankReconciliationCommand request, CancellationToken cancellationToken)
	{
		// A non-null value is the denial message, which is passed straight back as the failure.
		var denied = PermissionGuard.Deny(_currentUser, "CanCreateJournalEntry",
			"reconcile a bank account");
		if (denied is not null)
			return Result.Failure<CompleteReconciliationResultDto>(denied);

		var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
		if (company is null)
			return Result.Failure<CompleteReconciliationResultDto>(
				"No active company for this account. Please sign in again.");

		// Looking the id up only among the company's eligible accounts means an id from another
		// company or of an ineligible account ends as null here and is rejected.
		var eligible = await BankAccounts.GetEligibleAsync(_context, company.Id, cancellationToken);
		var account = eligible.FirstOrDefault(a => a.Id == request.BankAccountId);
		if (account is null)
			return Result.Failure<CompleteReconciliationResultDto>(
				"That account cannot be reconciled. Pick a cash or bank account.");

		// Distinct matters for the count check further down: a duplicated tick would otherwise
		// make the requested count exceed the rows found and always fail. A null list becomes
		// empty and is rejected.
		var requestedIds = request.ClearedLineIds?.Distinct().ToList() ?? [];
		if (requestedIds.Count == 0)
			return Result.Failure<CompleteReconciliationResultDto>(
				"Tick at least one line that appears on the statement.");

		var statementDate = request.StatementDate.Date;

		// Lines already cleared by a completed reconciliation of this account.
		// Their net amount is the opening cleared balance of this run.
		var priorCleared = await _context.BankReconciliationLines.AsNoTracking()
			.Join(_context.BankReconciliations.AsNoTracking(),
				line => line.BankReconciliationId, rec => rec.Id,
				(line, rec) => new { line, rec })
			.Where(x => x.rec.CompanyId == company.Id &&
			            x.rec.BankAccountId == account.Id &&
			            x.rec.Status == ReconciliationStatus.Completed)
			.Select(x => new
			{
				x.line.JournalEntryLineId,
				x.line.Debit,
				x.line.Credit
			})
			.ToListAsync(cancellationToken);

		var claimedLineIds = priorCleared.Select(l => l.JournalEntryLineId).ToHashSet();
		// Net of debit minus credit, e.g. earlier cleared lines of 500 debit and 120 credit open
		// this run at 380.
		var openingBalance = priorCleared.Sum(l => l.Debit - l.Credit);

		// Any overlap rejects the whole request rather than silently skipping lines, so one
		// journal line is never cleared twice.
		var alreadyCleared = requestedIds.Where(claimedLineIds.Contains).ToList();
		if (alreadyCleared.Count > 0)
			return Result.Failure<CompleteReconciliationResultDto>(
				"One or more lines were already reconciled. Reload the worksheet and try again.");

		// Every ticked line has to be real, belong to this company and account,
		// and sit at or before the statement date. The amounts come from the
		// database, not the browser, so the arithmetic below has something
		// trustworthy to work with.
		var lines = await _context.JournalEntryLines.AsNoTracking()
			.Join(_context.JournalEntries.AsNoTracking(),
				jel => jel.JournalEntryId, je => je.Id,
				(jel, je) => new { jel, je })
			.Where(x => x.je.CompanyId == company.Id &&
			            x.jel.AccountId == account.Id &&
			            x.je.EntryDate <= statementDate &&
			            requestedIds.Contains(x.jel.Id))
			.Select(x => new
			{
				x.jel.Id,
				JournalEntryId = x.jel.JournalEntryId,
				EntryNumber = x.je.EntryNumber,
				EntryDate = x.je.EntryDate,
				LineDescription = x.jel.Description,
				EntryDescription = x.je.Description,
				DebitAmount = x.jel.DebitAmount,
				CreditAmount = x.jel.CreditAmount
			})
			.ToListAsync(cancellationToken);

		// Each id that is unknown, on another account or company, or dated after the statement
		// date drops out of the query, e.g. three ticks with one dated later give two rows and a
		// failure.
		if (lines.Count != requestedIds.Count)
			return Result.Failure<CompleteReconciliationResultDto>(
				"Some ticked lines no longer match this account or date. Reload the worksheet and try again.");

		var clearedBalance = lines.Sum(l => l.DebitAmount - l.CreditAmount);
		var bookBalance = openingBalance + clearedBalance;

		// Both sides are rounded to two places before comparing. With opening 380 and new lines of
		// 245.50 debit and 100 credit, the book balance is 525.50; a statement of 530 fails with
		// an off-by of 4.5.
		if (Math.Round(bookBalance, 2) != Math.Round(request.StatementEndingBalance, 2))
		{
			var off = Math.Round(request.StatementEndingBalance - bookBalance, 2);
			return Result.Failure<CompleteReconciliationResultDto>(
				$"Reconciliation is off by {off:0.##}. The cleared balance ({bookBalance:0.##}) must equal the statement balance ({request.StatementEndingBalance:0.##}).");
		}

		var deviceId = _currentUser.DeviceId;
		// The user id, when present, is recorded in preference to the username.
		var username = _currentUser.UserId?.ToString() ?? _currentUser.Username;

		var reconciliation = new BankReconciliation(
			company.Id,
			account.Id,
			account.Code,
			account.Name,
			statementDate,
			openingBalance,
			request.StatementEndingBalance,
			deviceId,
			username);

		foreach (var found in lines)
		{
			reconciliation.AddClearedLine(new BankReconciliationLine(
				reconciliation.Id,
				found.JournalEntryId,
				found.Id,
				found.EntryNumber,
				found.EntryDate,
				// The line's own memo falls back to the whole entry's, so an
				// unmemoed line still carries a description.
				string.IsNullOrWhiteSpace(found.LineDescription) ? found.EntryDescription : found.LineDescription,
				found.DebitAmount,
				found.CreditAmount,
				deviceId,
				username));
		}

		// The reconciliation is marked complete before it is added, so it is saved already
		// completed and its lines count as prior cleared for the next run.
		reconciliation.Complete(_clock.UtcNow, username);
		_context.BankReconciliations.Add(reconciliation);
		await _context.SaveChangesAsync(cancellationToken);

		return Result.Success(new CompleteReconciliationResultDto(
			reconciliation.Id, reconciliation.Lines.Count, reconciliation.ClearedBalance));
	}
}
