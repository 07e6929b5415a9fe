using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.FixedAssets;

/// <summary>
/// Logs a repair, a service or anything else that kept a fixed asset usable.
/// </summary>
public sealed record AddFixedAssetMaintenanceCommand(
    Guid AssetId,
    DateTime Date,
    string Description,
    decimal Cost = 0m,
    string? Vendor = null,
    string? PaidFromAccountCode = null,
    Guid? SupplierId = null) : IRequest<Result<Guid>>, IPostsToBooks
{
    /// <summary>Books only when a repair that cost something says money left — to a person, or from an account.</summary>
    public bool IsBooked => Cost > 0m && (SupplierId.HasValue || !string.IsNullOrWhiteSpace(PaidFromAccountCode));
    /// <summary>
    /// Null unless the entry is booked, so a note-only record carries no posting date.
    /// </summary>
    public DateTime? PostingDate => IsBooked ? Date : null;
}

/// <summary>
/// Ordinary repairs and service — the kind that are allowed as an expense rather than
/// capitalised. Not a Chart of Accounts setting: these codes are fixed by the code.
/// </summary>
public sealed class AddFixedAssetMaintenanceCommandHandler
    : IRequestHandler<AddFixedAssetMaintenanceCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    /// <summary>
    /// Debited for every booked maintenance and also handed to FixedAssetFunding.ResolveAsync along
    /// with the paying account or supplier.
    /// </summary>
    private const string RepairsExpense = "6101006";

    public AddFixedAssetMaintenanceCommandHandler(IApplicationDbContext context, IAccountingService accounting,
        ICurrentUserService currentUser, IDeviceService device)
    {
        _context = context; _accounting = accounting; _currentUser = currentUser; _device = device;
    }

    public async Task<Result<Guid>> Handle(AddFixedAssetMaintenanceCommand request, CancellationToken ct)
    {
        // Checked before anything is read, so a denied user gets this failure and no company or
        // asset lookup runs.
        if (PermissionGuard.Deny(_currentUser, nameof(ICurrentUserService.CanManageCompany), "record asset maintenance") is { } denied)
            return Result.Failure<Guid>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, ct);
        if (company == null)
            return Result.Failure<Guid>("No active company for this account. Please sign in again.");

        if (string.IsNullOrWhiteSpace(request.Description))
            return Result.Failure<Guid>("Enter what the maintenance was.");
        // Zero is accepted and is stored as a note, because IsBooked needs a cost above zero.
        if (request.Cost < 0m)
            return Result.Failure<Guid>("Cost can't be below zero.");

        // An asset of another company or a deleted one gets the same "not found" answer.
        var asset = await _context.FixedAssets
            .FirstOrDefaultAsync(a => a.Id == request.AssetId && a.CompanyId == company.Id && !a.IsDeleted, ct);
        if (asset == null)
            return Result.Failure<Guid>("Asset not found.");

        // Falls back to Username when there is no UserId.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // Rounded to cents with to-even rounding, so 12.345 becomes 12.34 and 12.355 becomes
        // 12.36.
        var record = new FixedAssetMaintenance(company.Id, asset.Id, request.Date, request.Description,
            Math.Round(request.Cost, 2), request.Vendor, _device.DeviceId, userId);

        // Free text: a note of it, no books.
        if (!request.IsBooked)
        {
            _context.FixedAssetMaintenances.Add(record);
            await _context.SaveChangesAsync(userId, ct);
            return Result.Success(record.Id);
        }

        // Runs only on the booked path, before funding is resolved.
        await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, ct);

        var (funding, fundingError) = await FixedAssetFunding.ResolveAsync(
            _context, company.Id, request.PaidFromAccountCode, request.SupplierId, RepairsExpense, ct);
        // Returns before the record is added, so nothing of this request is saved.
        if (funding == null)
            return Result.Failure<Guid>(fundingError);

        // This handler saves the record only together with its journal link further down. If
        // posting throws, it returns without saving.
        _context.FixedAssetMaintenances.Add(record);

        // Maintenance never splits: the whole amount is the expense and owing it is owing the
        // whole bill. The memo carries the merchant/person.
        var amount = Math.Round(request.Cost, 2);

        // If it went on account, remember who is owed and how much, so paying them is easy later.
        if (funding.Supplier != null)
        {
            record.OwedTo(funding.Supplier.Id);
            // Raised by the same rounded amount that is credited on the funding line.
            funding.Supplier.AdjustBalance(amount, userId);
        }

        // A supplier-funded repair is labelled with the supplier and request.Vendor is ignored.
        // For example, asset "Van" with no vendor gives the memo "Maintenance — Van".
        var who = funding.Supplier != null ? funding.Label : request.Vendor?.Trim();
        var memo = $"Maintenance — {asset.Name}" + (string.IsNullOrWhiteSpace(who) ? "" : $" ({who})");

        try
        {
            // The time of day is dropped. The two lines always balance, with the expense debited
            // and the funding account credited for the same amount.
            var entryId = await _accounting.PostJournalEntryAsync(company.Id,
                request.Date.Date,
                JournalEntryType.Normal,
                memo,
                new[]
                {
                    new JournalLineRequest(RepairsExpense, amount, 0m, memo),
                    new JournalLineRequest(funding.AccountCode, 0m, amount, memo)
                },
                sourceDocumentType: DocumentReferenceType.FixedAssetMaintenance,
                sourceDocumentId: record.Id,
                userId: userId,
                cancellationToken: ct);
            // Setting this makes the maintenance list show the record as booked.
            record.SetJournalEntry(entryId, userId);
            await _context.SaveChangesAsync(userId, ct);
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException or ArgumentException)
        {
            // Only these three exception types become a failure. Any other exception propagates.
            return Result.Failure<Guid>($"The maintenance was not saved: {ex.Message}");
        }
        return Result.Success(record.Id);
    }
}
