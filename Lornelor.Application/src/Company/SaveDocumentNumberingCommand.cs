/*
 * Validates and stores the active company's numbering for sales and purchase invoices. The handler
 * checks permission, then the tenant, then the input, and only then loads the tracked company, so
 * a rejected request never reaches the database. It updates the prefixes and sales digit count
 * through UpdateNumbering, sets both next numbers through SetNextNumbers, and commits once with
 * the acting user stamped.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Company;

public record SaveDocumentNumberingCommand(
    string InvoicePrefix,
    int InvoiceDigits,
    int InvoiceNext,
    string PurchasePrefix,
    int PurchaseNext) : IRequest<Result>;

public sealed class SaveDocumentNumberingCommandHandler : IRequestHandler<SaveDocumentNumberingCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public SaveDocumentNumberingCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(SaveDocumentNumberingCommand request, CancellationToken cancellationToken)
    {
        if (PermissionGuard.Deny(_currentUser, "CanManageCompany", "change numbering") is { } blocked)
        {
            return Result.Failure(blocked);
        }

        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany();
        }

        // Keep prefixes short and plain so the numbers stay readable.
        foreach (var prefix in new[] { request.InvoicePrefix, request.PurchasePrefix })
        {
            // A null prefix counts as empty and passes. char.IsLetterOrDigit also accepts
            // non-ASCII letters. For example, "SO/" passes, while "SO#" or any 13-character prefix
            // fails.
            if ((prefix ?? "").Any(ch => !char.IsLetterOrDigit(ch) && ch is not ('-' or '.' or '/' or '_')) ||
                (prefix ?? "").Length > 12)
            {
                return Result.Failure("A prefix can have up to 12 letters, digits and - / . _ only.");
            }
        }

        // Only the sales digit count is checked because the command carries no purchase digit
        // count.
        if (request.InvoiceDigits is < 4 or > 10)
        {
            return Result.Failure("Sales invoices: use 4 to 10 digits.");
        }

        if (request.InvoiceNext < 1 || request.PurchaseNext < 1)
        {
            return Result.Failure("The next number must be 1 or more.");
        }

        var company = await _context.Companies.FirstOrDefaultAsync(c => c.Id == companyId, cancellationToken);
        if (company == null)
        {
            return Result.Failure("No active company.");
        }

        // Changes are stamped with the user id when there is one, otherwise with the username.
        var user = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // The quotation and payment prefixes are passed back unchanged, so this call leaves them
        // as they were.
        company.UpdateNumbering(
            request.InvoicePrefix ?? "",
            request.InvoiceDigits,
            request.PurchasePrefix ?? "",
            company.QuotationPrefix,
            company.PaymentPrefix,
            user);

        company.SetNextNumbers(request.InvoiceNext, request.PurchaseNext, user);

        await _context.SaveChangesAsync(user, cancellationToken);
        return Result.Success();
    }
}
