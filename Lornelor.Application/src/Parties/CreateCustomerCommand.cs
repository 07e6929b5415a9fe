using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Parties;

/// <summary>
/// Adds a debtor — a sales customer, the receivable counterpart of a supplier. When an opening balance is given it posts the
/// opening-balance journal (Dr Accounts Receivable / Cr Opening Balance Equity), and records the device that created the
/// customer. The server assigns an automatic code when none is given.
/// </summary>
public record CreateCustomerCommand(
    string Code,
    string Name,
    string? Phone = null,
    string? Email = null,
    string? Address = null,
    string? NTNCNIC = null,
    string? Province = null,
    string? RegistrationType = null,
    decimal CreditLimit = 0m,
    decimal OpeningBalance = 0m,
    // The 13-digit NTN (filer) or CNIC (unregistered person) checked when something's set to print this customer's tax invoice
    // (ITA §148) — separate from <see cref="NTNCNIC"/> above, which is general contact info.
    string? SalesTaxRegistrationNo = null,
    string? Cnic = null,
    string? City = null,
    string? PrintName = null,
    Guid? ParentCustomerId = null) : IRequest<Result<Guid>>, IPostsToBooks
{
    /// <summary>
    /// The request carries no posting date. The opening journal is dated from the provider's local
    /// date at the time the request is handled.
    /// </summary>
    public DateTime? PostingDate => null;
}

/// <summary>
/// Checks run in order: permission, active company, role limit, code setting, code uniqueness, then
/// parent. Writing starts only after all of them pass, so the first failure returns with nothing
/// saved.
/// </summary>
public sealed class CreateCustomerCommandHandler(
    IApplicationDbContext context,
    ICurrentUserService currentUser,
    IDeviceService deviceService,
    IAccountingService accounting,
    IDateTimeProvider dateTime)
    : IRequestHandler<CreateCustomerCommand, Result<Guid>>
{
    public async Task<Result<Guid>> Handle(CreateCustomerCommand request, CancellationToken cancellationToken)
    {
        // Before any work — no need to generate a code for a request that'll be refused anyway.
        var denied = PermissionGuard.Deny(currentUser, "CanCreateCustomer", "add customers");
        if (denied is not null)
            return Result.Failure<Guid>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(context, cancellationToken);
        if (company is null)
            return Result.Failure<Guid>("No active company for this account. Please sign in again.");

        // A custom role restricted to only-specific customers can't create one — it wouldn't already be on its allowed list,
        // so it'd show up in the picker it can't actually use. Owners (no role) and custom roles without the restriction are
        // unaffected.
        if (RoleLimitsAccessor.Limits?.Customers.Access == PartyAccess.Only)
            return Result.Failure<Guid>(
                "Your role sees only chosen customers, so it can't add new ones. Ask the business's owner to add the customer and include it in your role.");

        // This (server-side) check, not just the web form's textbox enabled/disabled flag, is what makes the "Disable
        // auto-customer code" setting a real guarantee — otherwise any caller (mobile/desktop app, raw API call) could
        // still get a generated code by just sending an empty one.
        if (string.IsNullOrWhiteSpace(request.Code) &&
            !(await CompanyOptions.LoadAsync(context, company.Id, cancellationToken)).Features.AutoCustomerCodes)
            return Result.Failure<Guid>(
                "Type a code for the customer. (Automatic customer codes are switched off in Company Settings › Sales.)");

        // A typed code is trimmed and upper-cased, so " ab1" and "AB1" count as the same code in
        // the uniqueness check below.
        var code = string.IsNullOrWhiteSpace(request.Code)
            ? await PartyCodes.NextAsync(context, company.Id, true, cancellationToken)
            : request.Code.Trim().ToUpperInvariant();

        // The same code is allowed on a supplier (parties are two separate lists), but a duplicate on the
        // same side would make search ambiguous and break the unique `(CompanyId, Code)` index.
        var codeInUse = await context.Customers.IgnoreQueryFilters()
            .AnyAsync(c => c.CompanyId == company.Id && c.Code == code && !c.IsDeleted, cancellationToken);
        // IgnoreQueryFilters lifts every global filter, so the company and deletion conditions are
        // written out by hand. A soft-deleted customer's code can be used again.
        if (codeInUse)
            return Result.Failure<Guid>("Customer code already exists.");

        // Only one level of nesting, and a top-level one can't itself be someone's sub-customer.
        var parentProblem = await SubCustomers.RefusesAsync(context, company.Id, excludingCustomerId: null, request.ParentCustomerId, cancellationToken);
        if (parentProblem is not null) return Result.Failure<Guid>(parentProblem);

        // A user signed on as an Employee/Manager on another Owner's company has no Users row underneath CompanyId, so the
        // real UserId fails the CreatedByUser FK — falling back to Username keeps that working while still blaming the right person.
        var userId = currentUser.UserId?.ToString() ?? currentUser.Username;

        var customer = new Customer(company.Id, code, request.Name, deviceService.DeviceId, userId);
        customer.Update(null, null, request.Phone, request.Email, request.Address, request.NTNCNIC, request.Province,
            request.RegistrationType, request.CreditLimit, null, userId);
        customer.UpdateTaxIdentity(request.SalesTaxRegistrationNo, request.Cnic, request.City, userId);
        customer.SetPrintName(request.PrintName, userId);
        customer.SetParent(request.ParentCustomerId, userId);

        // Only a debit (receivable) is allowed as an opening balance, matching the Opening Balances screen.
        if (request.OpeningBalance > 0) customer.SetOpeningBalance(request.OpeningBalance, userId);

        context.Customers.Add(customer);
        // The customer is committed here, before the journal exists, because the journal refers
        // back to it by customer.Id and Code. Posting is a separate call made after this save.
        await context.SaveChangesAsync(userId, cancellationToken);

        // A zero or negative OpeningBalance is not refused. The customer is still created, with no
        // opening balance set and no journal posted.
        if (request.OpeningBalance > 0)
        {
            // The journal lines name their accounts by code, so the company's default accounts are
            // ensured before posting.
            await accounting.EnsureDefaultAccountsAsync(company.Id, userId, cancellationToken);

            // Dr Accounts Receivable / Cr Opening Balance Equity for the amount owed by this new customer.
            await accounting.PostJournalEntryAsync(
                company.Id, dateTime.LocalNow.Date, JournalEntryType.Opening,
                $"Opening balance – customer {customer.Name} ({customer.Code})",
                new[]
                {
                    new JournalLineRequest("1103001", request.OpeningBalance, 0),
                    new JournalLineRequest("3101005", 0, request.OpeningBalance)
                },
                DocumentReferenceType.Customer, customer.Id, customer.Code, userId, cancellationToken);
        }

        return Result.Success(customer.Id);
    }
}
