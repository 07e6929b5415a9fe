/*
 * Handles the command that adds a category. It follows the same path as brand creation: a
 * CanManageSettings check, then the active company lookup, then construction with the device id
 * and username, then the save. It returns the new category id, or a failure message from the first
 * check that fails.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

public record CreateCategoryCommand(string Name, string? Description = null) : IRequest<Result<Guid>>;

public sealed class CreateCategoryCommandHandler : IRequestHandler<CreateCategoryCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;

    public CreateCategoryCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IDeviceService deviceService)
    {
        _context = context;
        _currentUser = currentUser;
        _deviceService = deviceService;
    }

    public async Task<Result<Guid>> Handle(CreateCategoryCommand request, CancellationToken cancellationToken)
    {
        if (PermissionGuard.Deny(_currentUser, "CanManageSettings", "change categories") is { } denied)
            return Result.Failure<Guid>(denied);

        var company = await _context.GetActiveCompanyAsync(cancellationToken);
        if (company is null)
            return Result.Failure<Guid>("No active company for this account. Please sign in again.");

        var category = new Category(company.Id, request.Name, _deviceService.DeviceId, _currentUser.Username);
        // A whitespace-only or missing description skips Update entirely; otherwise only the
        // description argument is given, the others passed as null.
        if (!string.IsNullOrWhiteSpace(request.Description))
            category.Update(null, request.Description, null, _currentUser.Username);

        _context.Categories.Add(category);
        // The save is attributed to the user id as a string when one exists, falling back to the
        // username when UserId is null.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);

        return Result.Success(category.Id);
    }
}
