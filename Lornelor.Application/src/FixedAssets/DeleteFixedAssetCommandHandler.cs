using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.FixedAssets;

/// <summary>
/// Removes a fixed asset that shouldn't be on the register — one booked by
/// mistake — but only if nothing has happened to it: no depreciation charged
/// beyond its opening amount, no booked paid service, and not disposed.
/// Once anything has hit the books, dispose of it instead.
/// </summary>
public sealed class DeleteFixedAssetCommandHandler : IRequestHandler<DeleteFixedAssetCommand, Result>
{
    private IApplicationDbContext _context;
    private IAccountingService _accounting;
    private ICurrentUserService _currentUser;

    public DeleteFixedAssetCommandHandler(IApplicationDbContext context,
        IAccountingService accounting, ICurrentUserService currentUser)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(DeleteFixedAssetCommand request, CancellationToken ct)
    {
        string? denied = PermissionGuard.Deny(_currentUser, nameof(_currentUser.CanManageCompany),
            "remove fixed assets");
        if (denied is not null) return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out Guid companyId)) return TenantScope.MissingCompany();

        // Filtering on company and IsDeleted makes another company's asset, or one already
        // removed, read as not found.
        FixedAsset? asset = await _context.FixedAssets.FirstOrDefaultAsync(a => a.Id == request.AssetId
            && a.CompanyId == companyId && !a.IsDeleted, ct);
        if (asset is null) return Result.Failure("Asset not found.");

        // Only services with a journal entry count. Unbooked service records don't block removal
        // and are dropped below.
        bool hasBookedService = await _context.FixedAssetMaintenances.AnyAsync(m =>
            m.FixedAssetId == asset.Id && !m.IsDeleted && m.JournalEntryId != null, ct);

        // Can't remove an asset once it's been disposed, charged depreciation, or
        // had a paid service booked — dispose of it instead.
        if (!FixedAssetEditing.CanDelete(asset, hasBookedService))
        {
            return Result.Failure(asset.IsDisposed ? "This asset has been disposed of, so it can't be removed."
                : hasBookedService ? "A paid service is booked on this asset, so it can't be removed. Dispose of it instead."
                : "Depreciation has been charged on this asset, so it can't be removed. Dispose of it instead.");
        }

        // Falls back to the user name when there is no user id.
        string username = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        await _accounting.EnsureDefaultAccountsAsync(companyId, username, ct);

        if (asset.SupplierId is Guid supplierId)
        {
            Supplier? supplier = await _context.Suppliers.FirstOrDefaultAsync(s => s.Id == supplierId, ct);
            // A missing supplier is skipped without failing. A cost of 5,000 lowers the supplier
            // balance by 5,000.
            supplier?.AdjustBalance(-asset.Cost, username); // back out the asset purchase credit
        }

        foreach (FixedAssetMaintenance m in await _context.FixedAssetMaintenances.Where(m =>
            m.FixedAssetId == asset.Id && !m.IsDeleted).ToListAsync(ct))
            m.IsDeleted = true;

        asset.IsDeleted = true;

        // Reverse the asset's purchase entry, swapping its debits and credits.
        Guid? entryId = asset.PurchaseJournalEntryId;
        // Expression trees can't hold tuple literals, so rows load as anonymous objects and become
        // tuples in memory.
        List<(string AccountCode, decimal DebitAmount, decimal CreditAmount)> entryLines = entryId is null
            ? new List<(string, decimal, decimal)>()
            : (await _context.JournalEntryLines.AsNoTracking()
                .Where(l => l.JournalEntryId == entryId)
                .Select(l => new { l.AccountCode, l.DebitAmount, l.CreditAmount })
                .ToListAsync(ct))
                .Select(l => (l.AccountCode, l.DebitAmount, l.CreditAmount)).ToList();

        // Only this path saves here. The posting path calls no SaveChangesAsync in this handler.
        if (entryLines.Count == 0)
        {
            // Owned at opening balance — no journal entry to reverse.
            await _context.SaveChangesAsync(username, ct);
            return Result.Success();
        }

        string description = "Fixed asset removed — " + asset.Name;
        string classAccount = FixedAssetGroups.AccountCode(asset.Group);
        string classAccumulated = FixedAssetGroups.AccumulatedAccountCode(asset.Group);

        try
        {
            // Debit and credit swap, so a 5,000 debit becomes a 5,000 credit. Debits on a class
            // account and accumulated-depreciation lines go to the asset's current group accounts.
            // The entry is dated today, not the purchase date.
            await _accounting.PostJournalEntryAsync(companyId, DateTime.Today, JournalEntryType.Adjusting,
                description, entryLines.Select(l => new JournalLineRequest(
                    l.DebitAmount > decimal.Zero && FixedAssetGroups.IsClassAccount(l.AccountCode) ? classAccount
                        : FixedAssetGroups.IsAccumulatedAccount(l.AccountCode) ? classAccumulated
                        : l.AccountCode, l.CreditAmount, l.DebitAmount, description)).ToList(),
                DocumentReferenceType.FixedAsset, asset.Id, createdBy: username, ct: ct);
        }
        catch (Exception ex) when (ex is Lornelor.Domain.Exceptions.DomainException or InvalidOperationException or ArgumentException)
        {
            // Nothing is saved on this path, so the marks made above are not written here.
            return Result.Failure("The asset was not removed: " + ex.Message);
        }

        return Result.Success();
    }
}
