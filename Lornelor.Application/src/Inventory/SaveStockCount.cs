/*
 * Saves entered counts onto a draft stock count without touching stock. It loads the count within
 * the current company, overlays the supplied quantities onto the stored lines, and writes the
 * lines back as JSON together with the new date and notes.
 */
using System.Text.Json;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// Saves a draft stock count — the counter's entered quantities — WITHOUT
/// touching stock. The variance is only posted over in
/// <see cref="PostStockCountCommand"/>, so a count can be entered and left to
/// be re-checked.
/// </summary>
public sealed record SaveStockCountCommand(Guid CountId, DateTime CountDate,
    string? Notes, IReadOnlyDictionary<Guid, decimal?> Counted) : IRequest<Result<StockCountDto>>;

public sealed class SaveStockCountCommandHandler
    : IRequestHandler<SaveStockCountCommand, Result<StockCountDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public SaveStockCountCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result<StockCountDto>> Handle(SaveStockCountCommand request, CancellationToken ct)
    {
        var deny = PermissionGuard.Deny(_currentUser, "CanAdjustStock", "count stock");
        if (deny is not null) return Result.Failure<StockCountDto>(deny);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<StockCountDto>();

        var sc = await _db.StockCounts.FirstOrDefaultAsync(
            c => c.Id == request.CountId && c.CompanyId == companyId && !c.IsDeleted, ct);
        if (sc is null) return Result.Failure<StockCountDto>("Stock count not found.");
        // Once a count is posted, its lines are frozen.
        if (sc.Status != StockCountStatus.Draft)
            return Result.Failure<StockCountDto>("This count is posted; it can't be changed.");
        // Null values pass this check, since a null is never below zero; a null clears a line's
        // count.
        if (request.Counted.Values.Any(v => v < 0))
            return Result.Failure<StockCountDto>("A counted quantity can't be below zero.");

        // Only products present in Counted are changed. Lines absent from it keep their earlier
        // count, and dictionary keys that match no line are ignored, so no line is ever added
        // here.
        var lines = StockCountStore.Parse(sc.LinesJson)
            .Select(l => request.Counted.TryGetValue(l.ProductId, out var c) ? l with { CountedQuantity = c } : l)
            .ToList();

        // Date and notes are overwritten on every save, even when no quantity changed.
        sc.Save(request.CountDate, request.Notes, JsonSerializer.Serialize(lines),
            _currentUser.UserId?.ToString() ?? _currentUser.Username);
        await _db.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, ct);

        return Result.Success(await StockCountStore.ToDtoAsync(_db, sc, ct));
    }
}
