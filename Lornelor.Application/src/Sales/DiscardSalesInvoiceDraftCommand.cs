/*
 * Discards a draft sales invoice by soft-deleting it. Handle checks the permission, scopes the
 * lookup to the active company, treats an invoice that is already missing as success, and refuses
 * anything that is not an unsubmitted draft. The invoice and all its loaded lines are then flagged
 * in one save, and a Delete audit entry follows.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

// Removes a draft invoice. A confirmed invoice, or one that already carries an FBR
// invoice number, cannot be discarded this way; it is cancelled instead.
public record DiscardSalesInvoiceDraftCommand(Guid InvoiceId)
    : IRequest<Result>;

public sealed class DiscardSalesInvoiceDraftCommandHandler
    : IRequestHandler<DiscardSalesInvoiceDraftCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _audit;

    public DiscardSalesInvoiceDraftCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IAuditService audit)
    {
        _context = context;
        _currentUser = currentUser;
        _audit = audit;
    }

    public async Task<Result> Handle(
        DiscardSalesInvoiceDraftCommand request,
        CancellationToken cancellationToken)
    {
        // Discarding reuses the invoice-creation permission rather than a separate one.
        if (!_currentUser.HasPermission("CanCreateInvoice"))
        {
            return Result.Failure("You do not have permission to discard invoices.");
        }

        global::Lornelor.Domain.Entities.Company? company =
            await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
        {
            return Result.Failure("No active company for this account. Please sign in again.");
        }

        // Lines are loaded with the invoice so the loop below has them to flag; the lookup ignores
        // rows that are already soft-deleted.
        global::Lornelor.Domain.Entities.SalesInvoice? invoice = await _context.SalesInvoices
            .Include(i => i.Lines)
            .FirstOrDefaultAsync(i =>
                i.Id == request.InvoiceId
                && i.CompanyId == company.Id
                && !i.IsDeleted,
            cancellationToken);

        // Already gone (another tab, or a concurrent discard): the goal is reached.
        if (invoice is null)
        {
            return Result.Success();
        }

        // The second test also blocks a draft that already holds an FBR number.
        if (invoice.Status != DocumentStatus.Draft
            || !string.IsNullOrWhiteSpace(invoice.FbrInvoiceNumber))
        {
            return Result.Failure("Only a draft can be discarded. A confirmed invoice is cancelled instead.");
        }

        // The username stands in as the actor when there is no user id.
        string userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // A single UTC timestamp is shared by the invoice and every line, so the whole discard
        // carries the same ModifiedOn.
        DateTime now = DateTime.UtcNow;

        foreach (global::Lornelor.Domain.Entities.SalesInvoiceLine line in invoice.Lines)
        {
            MarkDeleted(line, userId, now);
        }

        MarkDeleted(invoice, userId, now);

        // One save commits the flags on the invoice and its lines together, and the audit entry is
        // written only after that save returns.
        await _context.SaveChangesAsync(cancellationToken);
        await _audit.LogAsync(
            "Sales",
            nameof(global::Lornelor.Domain.Entities.SalesInvoice),
            invoice.Id,
            AuditAction.Delete,
            $"Draft invoice {invoice.InvoiceNumber} discarded",
            cancellationToken: cancellationToken);

        return Result.Success();
    }

    // Soft delete: the record stays, flagged and stamped with who removed it and when.
    private static void MarkDeleted(
        global::Lornelor.Domain.Entities.BaseEntity entity,
        string userId,
        DateTime now)
    {
        // Along with the deleted flag and the modifier stamp, the sync status is set back to
        // Draft.
        entity.IsDeleted = true;
        entity.ModifiedBy = userId;
        entity.ModifiedOn = now;
        entity.SyncStatus = SyncStatus.Draft;
    }
}
