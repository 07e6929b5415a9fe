/*
 * Three MediatR commands look after fixed-asset records of the signed-in user's active company.
 * Create stores a new asset and posts nothing. Update changes its descriptive details and useful
 * life. Register posts the purchase as a two-line journal entry through IAccountingService. Each
 * handler first checks the CanManageCompany permission and then resolves the active company, and
 * every lookup is limited to that company's rows that are not deleted. Register refuses an asset
 * with no linked account, so an asset has to get its link at create or through Update before it
 * can be registered.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.FixedAssets;

// =================================================================
// CreateFixedAsset - UpdateFixedAsset - RegisterFixedAsset
//   Create waits in LORNELOR; Register books the asset onto the ledger
//   (debit the fixed-asset account, credit the acquisition account).
// =================================================================

public sealed record CreateFixedAssetCommand(
    string Name, string? AssetCode, string? Description, AssetCategory Category,
    Guid? LinkedAccountId, DateTime PurchaseDate, decimal PurchaseCost, decimal SalvageValue,
    int UsefulLifeMonths, DepreciationMethod Method, DateTime StartDate) : IRequest<Result<Guid>>;

/// <summary>
/// FluentValidation rules that run on the request before the handler; useful life is capped at 1200
/// months and must be at least one month.
/// </summary>
public sealed class CreateFixedAssetCommandValidator : AbstractValidator<CreateFixedAssetCommand>
{
    public CreateFixedAssetCommandValidator()
    {
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.AssetCode).MaximumLength(30);
        RuleFor(x => x.PurchaseCost).GreaterThan(0);
        // The upper bound reads PurchaseCost from the same command, so on a 5000 cost a salvage of
        // 5000 passes and 5001 fails; a salvage of zero is allowed.
        RuleFor(x => x.SalvageValue).GreaterThanOrEqualTo(0)
            .LessThanOrEqualTo(x => x.PurchaseCost);
        RuleFor(x => x.UsefulLifeMonths).InclusiveBetween(1, 1200);
    }
}

/// <summary>
/// Saves the asset record only; its cost reaches the ledger later through
/// RegisterFixedAssetCommand.
/// </summary>
public sealed class CreateFixedAssetCommandHandler : IRequestHandler<CreateFixedAssetCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public CreateFixedAssetCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<Guid>> Handle(CreateFixedAssetCommand request, CancellationToken ct)
    {
        // Deny gives back a message when the user lacks the permission and null otherwise; a
        // message becomes the failure result before any data is read.
        var denied = PermissionGuard.Deny(_currentUser, Permissions.CanManageCompany, "add fixed assets");
        if (denied != null) return Result.Failure<Guid>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, ct);
        if (company is null) return Result.Failure<Guid>("No active company for this account. Please sign in again.");

        // the linked account, if one was given, must be this company's fixed-asset account
        if (request.LinkedAccountId.HasValue)
        {
            // The filter on company and IsDeleted means an account id from another company, or a
            // deleted account, is reported as not found rather than as the wrong type.
            var linked = await _context.Accounts.FirstOrDefaultAsync(
                a => a.Id == request.LinkedAccountId.Value && a.CompanyId == company.Id && !a.IsDeleted, ct);
            if (linked is null) return Result.Failure<Guid>("The linked account was not found.");
            if (linked.AccountType != AccountType.FixedAsset)
                return Result.Failure<Guid>("Link the fixed-asset cost account - the one with the specific asset on it, not the accumulated-depreciation account.");
        }

        // The audit name is the user id as a string when there is one, otherwise the username.
        var username = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        var asset = FixedAsset.Create(company.Id, request.Name.Trim(), request.AssetCode?.Trim(),
            request.Description, request.Category, request.LinkedAccountId, request.PurchaseDate,
            request.PurchaseCost, request.SalvageValue, request.UsefulLifeMonths, request.Method,
            request.StartDate, username);

        _context.FixedAssets.Add(asset);
        // A single save, with no journal entry alongside it.
        await _context.SaveChangesAsync(ct);
        return Result.Success(asset.Id);
    }
}

public sealed record UpdateFixedAssetCommand(
    Guid AssetId, string Name, string? AssetCode, string? Description, AssetCategory Category,
    Guid? LinkedAccountId, int UsefulLifeMonths) : IRequest<Result<bool>>;

/// <summary>
/// There are no rules for cost, salvage or method here because the update command carries none of
/// them.
/// </summary>
public sealed class UpdateFixedAssetCommandValidator : AbstractValidator<UpdateFixedAssetCommand>
{
    public UpdateFixedAssetCommandValidator()
    {
        RuleFor(x => x.AssetId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.AssetCode).MaximumLength(30);
        RuleFor(x => x.UsefulLifeMonths).InclusiveBetween(1, 1200);
    }
}

/// <summary>
/// Edits an existing asset in place; its purchase figures stay as they were created.
/// </summary>
public sealed class UpdateFixedAssetCommandHandler : IRequestHandler<UpdateFixedAssetCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public UpdateFixedAssetCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<bool>> Handle(UpdateFixedAssetCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, Permissions.CanManageCompany, "change fixed assets");
        if (denied != null) return Result.Failure<bool>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, ct);
        if (company is null) return Result.Failure<bool>("No active company for this account. Please sign in again.");

        // Filtering by company as well as by id keeps another company's asset from being edited
        // even when its id is known.
        var asset = await _context.FixedAssets.FirstOrDefaultAsync(
            a => a.Id == request.AssetId && a.CompanyId == company.Id && !a.IsDeleted, ct);
        if (asset is null) return Result.Failure<bool>("Asset not found.");

        // Any change of link, including clearing it to null, is refused once the asset is
        // registered or has depreciation charged. For example, an unregistered asset with 250
        // accumulated depreciation fails at the second check.
        if (request.LinkedAccountId != asset.LinkedAccountId && asset.IsRegistered)
            return Result.Failure<bool>("A registered asset's ledger account can't be changed - its history is already there.");
        if (request.LinkedAccountId != asset.LinkedAccountId && asset.AccumulatedDepreciation > 0)
            return Result.Failure<bool>("Depreciation has already been charged on this asset, so its account can't be switched. Make any correction with a Journal Voucher.");

        // Only a new, non-null link is looked up. Clearing the link on an asset that is neither
        // registered nor depreciated skips the lookup and passes null on to UpdateDetails.
        if (request.LinkedAccountId.HasValue
            && request.LinkedAccountId != asset.LinkedAccountId)
        {
            var linked = await _context.Accounts.FirstOrDefaultAsync(
                a => a.Id == request.LinkedAccountId && a.CompanyId == company.Id && !a.IsDeleted, ct);
            if (linked is null) return Result.Failure<bool>("The linked account was not found.");
            if (linked.AccountType != AccountType.FixedAsset)
                return Result.Failure<bool>("Link the fixed-asset cost account - the one with the specific asset on it, not the accumulated-depreciation account.");
        }

        // The link is passed even when it is unchanged, so UpdateDetails always receives the full
        // set of editable fields.
        asset.UpdateDetails(request.Name.Trim(), request.AssetCode?.Trim(), request.Description,
            request.Category, request.LinkedAccountId, request.UsefulLifeMonths);

        await _context.SaveChangesAsync(ct);
        return Result.Success(true);
    }
}

/// <summary>
/// Books the asset onto the ledger by posting an ordinary journal entry: debit the fixed-asset
/// account, credit the acquisition account. From then on it's on the balance sheet, and the
/// monthly depreciation run sees it.
/// </summary>
public sealed record RegisterFixedAssetCommand(Guid AssetId) : IRequest<Result<Guid>>;

/// <summary>
/// Posts the purchase journal entry for one asset and returns the Guid that PostJournalEntryAsync
/// gives back.
/// </summary>
public sealed class RegisterFixedAssetCommandHandler : IRequestHandler<RegisterFixedAssetCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;

    public RegisterFixedAssetCommandHandler(
        IApplicationDbContext context, IAccountingService accounting, ICurrentUserService currentUser)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
    }

    public async Task<Result<Guid>> Handle(RegisterFixedAssetCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, Permissions.CanManageCompany, "put an asset on the ledger");
        if (denied != null) return Result.Failure<Guid>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, ct);
        if (company is null) return Result.Failure<Guid>("No active company for this account. Please sign in again.");

        var asset = await _context.FixedAssets.FirstOrDefaultAsync(
            a => a.Id == request.AssetId && a.CompanyId == company.Id && !a.IsDeleted, ct);
        if (asset is null) return Result.Failure<Guid>("Asset not found.");

        // The linked account is the debit side of the entry, so without it there is nothing to
        // post to.
        if (asset.LinkedAccountId is null)
            return Result.Failure<Guid>("Link the fixed-asset account this cost sits on before putting it on the ledger.");

        // The accounting service picks the credit side from the linked account and the asset's
        // category.
        var credit = await _accounting.FindFixedAssetCreditAccountAsync(company.Id, asset.LinkedAccountId.Value, asset.Category, ct);
        // The entry is dated on the purchase date and balances by construction. For a 12000 cost,
        // line one debits 12000 to the linked account and line two credits 12000 to the chosen
        // account. The FixedAssetRegistration reference with the asset id ties the entry back to
        // this asset.
        return Result.Success(await _accounting.PostJournalEntryAsync(
            company.Id, asset.PurchaseDate, JournalEntryType.FixedAsset, $"{asset.Name} ({asset.AssetCode}) - purchase",
            new[]
            {
                new JournalLineRequest(asset.LinkedAccountId.Value, asset.PurchaseCost, 0),
                new JournalLineRequest(credit.Id, 0, asset.PurchaseCost)
            },
            DocumentReferenceType.FixedAssetRegistration, asset.Id, null,
            _currentUser.UserId?.ToString() ?? _currentUser.Username, ct));
    }
}
