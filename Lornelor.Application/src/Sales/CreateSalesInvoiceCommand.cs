using FluentValidation;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public record CreateSalesInvoiceCommand(
    Guid? CustomerId,
    string CustomerName,
    decimal TotalAmount,
    string Description,
    DateTime? InvoiceDate = null,
    DateTime? DueDate = null,
    InvoicePaymentMode? PaymentMode = null,
    bool SaveAsDraft = false
) : IRequest<Result<SalesInvoiceDto>>, IAffectsDashboardStats, IPostsToBooks, INeedsApproval
{
    /// <summary>
    /// Build an approval ticket, or null if this save bypasses approval
    /// (a draft never needs approval — it is filed, not committed).
    /// </summary>
    ApprovalTicket? INeedsApproval.Approval => SaveAsDraft ? null : new(
        Document: "sales-invoice", Action: ApprovalAction.Create,
        Amount: TotalAmount, Description: Description, Date: InvoiceDate,
        CustomerId: CustomerId);

    /// <summary>The day this invoice hits the books — its invoice date.</summary>
    public DateTime? PostingDate => InvoiceDate;
}

public sealed class CreateSalesInvoiceCommandValidator : AbstractValidator<CreateSalesInvoiceCommand>
{
    public CreateSalesInvoiceCommandValidator()
    {
        // Zero and negative totals are rejected; there is no upper bound.
        RuleFor(x => x.TotalAmount).GreaterThan(0);
        // Description is the memo for the whole sale — mandatory.
        RuleFor(x => x.Description).NotEmpty().WithMessage("Description is required.")
            .MaximumLength(500);
        // A customer is mandatory — either an existing one or a typed name.
        RuleFor(x => x.CustomerName).NotEmpty().WithMessage("Customer is required.")
            .MaximumLength(200).When(x => !x.CustomerId.HasValue);
        // The When above covers both name checks, so a name goes unchecked once CustomerId is set.
        // This rule reports a missing customer against the whole command.
        RuleFor(x => x)
            .Must(x => x.CustomerId.HasValue || !string.IsNullOrWhiteSpace(x.CustomerName))
            .WithMessage("Select a customer or enter a customer name.");
        // Only the calendar days are compared, so a due date earlier on the same day passes:
        // invoice 10 Mar 15:00 with due 10 Mar 09:00 is accepted. With no invoice date, any due
        // date passes.
        RuleFor(x => x.DueDate)
            .Must((cmd, due) => !due.HasValue || !cmd.InvoiceDate.HasValue
                || due.Value.Date >= cmd.InvoiceDate.Value.Date)
            .WithMessage("Due date cannot be before the invoice date.")
            .When(x => x.DueDate.HasValue);
    }
}
