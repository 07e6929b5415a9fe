using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Put a payroll run through to the books. It goes through the usual approval steps first,
/// so it respects the company's maker-checker rules.
/// </summary>
public sealed record PostPayrollRunCommand(Guid RunId, DateTime PaymentDate)
    : IRequest<Result<PayrollRunDto>>, IPostsToBooks, INeedsApproval
{
    /// <summary>
    /// Amount stays 0 here; Lookup supplies the run's gross total and number.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new(
        DocumentType: "payroll", Action: ApprovalAction.Payment, Amount: 0,
        Reference: "Payroll", Date: PaymentDate, DocumentId: RunId)
    {
        Lookup = async (db, ct) =>
        {
            var run = await db.PayrollRuns
                .Where(r => r.Id == RunId)
                .Select(r => new ApprovalFacts(r.TotalGross, r.Number, null))
                .FirstOrDefaultAsync(ct);
            // An unknown run yields empty facts rather than null.
            return run ?? new ApprovalFacts(null, null, null);
        }
    };

    /// <summary>
    /// The run is posted on its payment date.
    /// </summary>
    public DateTime? PostingDate => PaymentDate;
}
