/*
 * Records money a field collector hands in against the balance they owe, for the signed-in user's
 * active company. Handle runs a fixed sequence of checks: manager permission, a positive amount, a
 * defined payment mode, the active company, and an active collector in that company with a
 * field-collector role. It then compares the amount with the collector's amount owed. If every
 * check passes, it saves the remittance, posts a balanced two-line journal entry, links the entry
 * back to the remittance and saves again. Finally it writes an audit record and returns the new
 * balance and the account codes used.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Sales;

public sealed record CreateCollectorRemittanceResult(
    Guid RemittanceId,
    string DocumentNumber,
    Guid JournalEntryId,
    decimal CollectorBalanceAfter,
    string DebitAccount,
    string CreditAccount);

public sealed class CreateCollectorRemittanceCommandHandler : IRequestHandler<CreateCollectorRemittanceCommand, Result<CreateCollectorRemittanceResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;
    private readonly IDateTimeProvider _dateTime;
    private readonly IAuditService _auditService;

    public CreateCollectorRemittanceCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDeviceService deviceService,
        IDateTimeProvider dateTime,
        IAuditService auditService)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
        _deviceService = deviceService;
        _dateTime = dateTime;
        _auditService = auditService;
    }

    public async Task<Result<CreateCollectorRemittanceResult>> Handle(
        CreateCollectorRemittanceCommand request,
        CancellationToken cancellationToken)
    {
        if (!_currentUser.HasPermission("CanManageCompany"))
        {
            return Result.Failure<CreateCollectorRemittanceResult>(
                "Only managers can record collector remittances.");
        }

        // Zero and negative amounts are both rejected here, so every later step can assume a
        // positive amount.
        if (request.Amount <= 0)
        {
            return Result.Failure<CreateCollectorRemittanceResult>("Amount must be greater than zero.");
        }

        // A cast integer that matches no named InvoicePaymentMode member is rejected here, before
        // it can pick a debit account.
        if (!Enum.IsDefined(typeof(InvoicePaymentMode), request.PaymentMode))
        {
            return Result.Failure<CreateCollectorRemittanceResult>("Invalid payment mode.");
        }

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
        {
            return Result.Failure<CreateCollectorRemittanceResult>(
                "No active company for this account. Please sign in again.");
        }

        // The company and state filters mean a user from another company, or a deleted or inactive
        // user, gets the same "not found" answer.
        var collector = await _context.Users
            .FirstOrDefaultAsync(u =>
                u.Id == request.CollectorUserId && u.CompanyId == company.Id && !u.IsDeleted && u.IsActive,
                cancellationToken);

        if (collector is null)
        {
            return Result.Failure<CreateCollectorRemittanceResult>("Collector not found.");
        }

        if (!CollectorLiabilityHelper.IsFieldCollector(collector.Role))
        {
            return Result.Failure<CreateCollectorRemittanceResult>(
                "Remittances apply to Salesman or Cashier users only.");
        }

        var owed = await CollectorBalanceCalculator.GetAmountOwedAsync(
            _context, company.Id, collector.Id, cancellationToken);

        // Paying the full balance is allowed. With 5,000.00 owed, an amount of 5,000.00 passes and
        // leaves 0, while 5,000.01 is rejected.
        if (request.Amount > owed)
        {
            return Result.Failure<CreateCollectorRemittanceResult>(
                $"Amount exceeds collector balance owed (₨ {owed:N2}).");
        }

        // When the current user has no UserId, the username is recorded as the acting user.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // The time of day is dropped. When no date is given, today's local date is used.
        var date = (request.Date ?? _dateTime.LocalNow).Date;

        // The document number is drawn from the company entity before the remittance exists. It is
        // reused in the journal description, the audit text and the result.
        var docNo = company.GetNextRemittanceNumber();
        var remittance = new CollectorRemittance(
            company.Id,
            docNo,
            collector.Id,
            request.Amount,
            date,
            request.PaymentMode,
            request.Reference,
            _deviceService.DeviceId,
            userId);

        // The remittance is saved before the journal entry is posted, and its Id becomes the
        // entry's document reference.
        _context.CollectorRemittances.Add(remittance);
        await _context.SaveChangesAsync(userId, cancellationToken);

        // This runs before posting an entry that names account codes.
        await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, cancellationToken);

        // The debit account depends on how the money was received. The credit account is the same
        // fixed code for every remittance.
        var debitAccount = SalesInvoicePaymentHelper.CollectionAccountCode(request.PaymentMode);
        const string creditAccount = "1103002";

        // Both lines carry the same amount, so the entry balances.
        var journalEntryId = await _accounting.PostJournalEntryAsync(
            company.Id,
            date,
            JournalEntryType.CollectorRemittance,
            $"Collector remittance {docNo} from {collector.FullName}",
            new[]
            {
                new JournalLineRequest(debitAccount, request.Amount, 0m),
                new JournalLineRequest(creditAccount, 0m, request.Amount)
            },
            DocumentReferenceType.CollectorRemittance,
            remittance.Id,
            docNo,
            userId,
            cancellationToken);

        // This second save persists the link to the posted journal entry.
        remittance.SetJournalEntry(journalEntryId, userId);
        await _context.SaveChangesAsync(userId, cancellationToken);

        // The balance is worked out from the owed figure read earlier, not re-queried. For
        // example, 8,000 owed minus a 3,000 remittance gives 5,000.
        var balanceAfter = owed - request.Amount;
        // The audit record stores the owed amount as the prior state and the balance after the
        // remittance in the new state.
        await _auditService.LogAsync(
            "Sales",
            "CollectorRemittance",
            remittance.Id,
            AuditAction.Create,
            $"Remittance {docNo} of {request.Amount:N2} from {collector.FullName}. " +
            $"Dr {debitAccount} / Cr {creditAccount}.",
            new { AmountOwed = owed },
            new
            {
                remittance.DocumentNumber,
                CollectorUserId = remittance.CollectorUserId,
                remittance.Amount,
                request.PaymentMode,
                JournalEntryId = journalEntryId,
                CollectorBalanceAfter = balanceAfter
            },
            cancellationToken);

        return Result.Success(new CreateCollectorRemittanceResult(
            remittance.Id,
            docNo,
            journalEntryId,
            balanceAfter,
            debitAccount,
            creditAccount));
    }
}
