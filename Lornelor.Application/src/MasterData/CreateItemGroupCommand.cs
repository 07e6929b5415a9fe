/*
 * Adds an item group for the current company and returns its new id. Handle checks permission,
 * then the company scope, then the trimmed name. Any failed check returns a failed Result before
 * anything is added or saved.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

/// <summary>
/// Add an item group: its name, whether it is something you stock (a good) or
/// something you do (a service), and an optional description.
/// </summary>
public record CreateItemGroupCommand(string Name, bool IsService, string? Description = null) : IRequest<Result<Guid>>;

public sealed class CreateItemGroupCommandHandler : IRequestHandler<CreateItemGroupCommand, Result<Guid>>
{
    private readonly IApplicationDbContext context;
    private readonly ICurrentUserService currentUser;
    private readonly IDeviceService device;

    public CreateItemGroupCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser, IDeviceService device)
    {
        this.context = context;
        this.currentUser = currentUser;
        this.device = device;
    }

    public async Task<Result<Guid>> Handle(CreateItemGroupCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(currentUser, "CanCreateProduct", "add item groups") is { } denied)
            return Result.Failure<Guid>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<Guid>();

        // A null name becomes empty, so it fails the empty-name check instead of throwing.
        // Trimming means "   " also fails, and the 100-character limit applies to the trimmed
        // text.
        var name = request.Name?.Trim() ?? "";
        if (name.Length == 0) return Result.Failure<Guid>("Enter the item group's name.");
        if (name.Length > 100) return Result.Failure<Guid>("An item group's name can be up to 100 characters.");
        // NameTakenAsync yields a message only when the name is already used, and that message
        // becomes the failure text.
        if (await ItemGroupRules.NameTakenAsync(context, companyId, name, ct: ct) is { } taken)
            return Result.Failure<Guid>(taken);

        // Without a UserId, the creator is recorded as the Username, the same value given to
        // SaveChangesAsync.
        var group = new ItemGroup(companyId, name, request.IsService, request.Description,
            device.DeviceId, currentUser.UserId?.ToString() ?? currentUser.Username);
        context.ItemGroups.Add(group);
        await context.SaveChangesAsync(currentUser.UserId?.ToString() ?? currentUser.Username, ct);
        return Result.Success(group.Id);
    }
}
