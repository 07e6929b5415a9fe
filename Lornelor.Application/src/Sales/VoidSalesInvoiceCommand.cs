/*
 * Defines the command to void a sales invoice, with an optional reason, reversal date and
 * financial year. Every void requires approval, and the approval lookup reads the invoice's total
 * and number. The validator requires a non-empty InvoiceId and limits the reason's length.
 */
using FluentValidation;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public record VoidSalesInvoiceCommand(
    Guid InvoiceId,
    string? Reason = null,
    DateTime? ReversalDate = null,
    Guid? FinancialYearId = null) : IRequest<Result<SalesInvoiceDto>>, IAffectsDashboardStats, INeedsApproval
{
    /// <summary>
    /// The ticket amount is 0 here; the real total comes from the lookup. A null reason becomes an
    /// empty description.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new ApprovalTicket(
        "sales-invoice", ApprovalAction.Delete, 0, Reason ?? "",
        TargetId: InvoiceId)
    {
        Lookup = async (db, ct) =>
        {
            var row = await db.SalesInvoices
                .Where(i => i.Id == InvoiceId)
                .Select(i => new { i.TotalAmount, i.InvoiceNumber })
                .FirstOrDefaultAsync(ct);

            // If the invoice is not found, both the amount and the number are null.
            return new ApprovalFacts(row?.TotalAmount, row?.InvoiceNumber, null);
        }
    };
}

public sealed class VoidSalesInvoiceCommandValidator : AbstractValidator<VoidSalesInvoiceCommand>
{
    public VoidSalesInvoiceCommandValidator()
    {
        RuleFor(x => x.InvoiceId).NotEmpty();
        // A null, empty or whitespace-only reason skips the 500-character limit.
        When(x => !string.IsNullOrWhiteSpace(x.Reason), () =>
        {
            RuleFor(x => x.Reason!)
                .MaximumLength(500);
        });
    }
}
