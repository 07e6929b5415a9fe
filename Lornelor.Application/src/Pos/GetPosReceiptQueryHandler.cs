/*
 * Builds the printable receipt for one point-of-sale invoice in the caller's company. It resolves
 * the tenant and active company, then loads the invoice with its lines untracked. Deleted, foreign
 * or non-POS invoices all get the same not-found failure. It then works out the on-account
 * portion, the amount tendered and the change, looks up the customer's phone and balance, and
 * finds the cashier's name from the invoice creator before building the DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Pos;

public sealed class GetPosReceiptQueryHandler : IRequestHandler<GetPosReceiptQuery, Result<PosReceiptDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public GetPosReceiptQueryHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<PosReceiptDto>> Handle(GetPosReceiptQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<PosReceiptDto>();

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken, companyId);
        if (company == null)
            return Result.Failure<PosReceiptDto>("No active company for this account. Please sign in again.");

        // Filtering on CompanyId here means an invoice id from another company looks the same as a
        // missing one.
        var invoice = await _context.SalesInvoices
            .AsNoTracking()
            .Include(i => i.Lines)
            .FirstOrDefaultAsync(i => i.Id == request.InvoiceId && i.CompanyId == companyId && !i.IsDeleted, cancellationToken);

        if (invoice == null || !invoice.IsPosSale)
            return Result.Failure<PosReceiptDto>("POS receipt not found.");

        var lines = invoice.Lines
            .OrderBy(l => l.LineNumber)
            .Select(l => new PosCartLineDto(
                l.ProductId,
                l.ProductCode,
                l.ProductName,
                l.Quantity,
                l.UnitPrice,
                l.LineTotal,
                l.DiscountAmount))
            .ToList();

        // Only invoices with this exact description carry an on-account balance: the unpaid
        // remainder after cash, card and wallet, floored at zero. For example, a total of 100 with
        // 30 cash and 20 card leaves 50 on account.
        var onAccountAmount = invoice.Description == "POS sale on account" 
            ? Math.Max(0m, invoice.TotalAmount - invoice.PosCashPaid - invoice.PosCardPaid - invoice.PosWalletPaid)
            : 0m;

        // With an on-account part, tendered is only what was paid (100 − 50 = 50); otherwise
        // PaidAmount is used when positive, falling back to the full total.
        var amountTendered = onAccountAmount > 0
            ? invoice.TotalAmount - onAccountAmount
            : invoice.PaidAmount > 0 ? invoice.PaidAmount : invoice.TotalAmount;

        var customer = invoice.CustomerId is { } cid
            ? await _context.Customers.AsNoTracking()
                .Where(c => c.Id == cid)
                .Select(c => new { c.Code, c.Phone, c.OutstandingBalance })
                .FirstOrDefaultAsync(cancellationToken)
            : null;
        // The WALKIN code marks an anonymous customer, so its phone and balance stay off the
        // receipt.
        var hasCustomer = customer != null && customer.Code != "WALKIN";
        // The cashier is who rang the sale up (CreatedBy: user id as text, or username), whoever prints it.
        var soldBy = Guid.TryParse(invoice.CreatedBy, out var soldById) ? soldById : Guid.Empty;
        var cashier = await _context.Users.AsNoTracking()
            .Where(u => u.Id == soldBy || u.Username == invoice.CreatedBy)
            .Select(u => string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName)
            .FirstOrDefaultAsync(cancellationToken);

        // Change is tendered minus total, floored at zero, so 120 paid on 100 gives 20. When no
        // user matches the creator, the current user's name is shown as cashier.
        return Result.Success(new PosReceiptDto(
            invoice.Id,
            invoice.InvoiceNumber,
            invoice.PosTokenNumber,
            company.Name,
            company.Phone,
            invoice.CustomerName,
            cashier ?? _currentUser.FullName ?? _currentUser.Username,
            invoice.InvoiceDate,
            invoice.SubTotal,
            invoice.TaxAmount,
            invoice.DiscountAmount,
            invoice.TotalAmount,
            amountTendered,
            Math.Max(0, amountTendered - invoice.TotalAmount),
            invoice.PosPaymentMethod.GetValueOrDefault(),
            company.CurrencySymbol,
            lines,
            invoice.PosCashPaid,
            invoice.PosCardPaid,
            invoice.PosWalletPaid,
            onAccountAmount,
            hasCustomer ? customer!.Phone : null,
            hasCustomer ? customer!.OutstandingBalance : null,
            invoice.RoundOffAmount));
    }
}
