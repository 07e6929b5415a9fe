/*
 * Attaches an uploaded image to a product. The handler checks the edit permission and the active
 * company, loads the company's non-deleted product, stores the bytes through the file storage
 * service, records the returned path on the product and saves, returning that path.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Products;

/// <summary>
/// Saves an uploaded image to storage and points a product at it. Uploading again
/// replaces the reference.
/// </summary>
public record UpdateProductImageCommand(Guid ProductId, byte[] ImageData, string FileName)
    : IRequest<Result<string>>;

public sealed class UpdateProductImageCommandHandler : IRequestHandler<UpdateProductImageCommand, Result<string>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IFileStorageService _fileStorage;

    public UpdateProductImageCommandHandler(
        IApplicationDbContext context, ICurrentUserService currentUser, IFileStorageService fileStorage)
    {
        _context = context;
        _currentUser = currentUser;
        _fileStorage = fileStorage;
    }

    public async Task<Result<string>> Handle(UpdateProductImageCommand request, CancellationToken cancellationToken)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanEditProduct", "edit products");
        if (denied is not null)
            return Result.Failure<string>(denied);

        // The company comes from the tenant scope, not the request, so a product id from another
        // company matches nothing and reads as not found.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure<string>("No active company for this account. Please sign in again.");

        var entity = await _context.Products
            .FirstOrDefaultAsync(p => p.Id == request.ProductId && p.CompanyId == companyId && !p.IsDeleted, cancellationToken);
        if (entity is null)
            return Result.Failure<string>("Product not found.");

        // The product keeps the path returned by storage, not the uploaded FileName.
        var path = await _fileStorage.SaveImageAsync(request.ImageData, request.FileName, cancellationToken);
        entity.UpdateImage(path, _currentUser.Username);

        // The save is attributed to the user id as text, or the username when there is no id.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);
        return Result.Success(path);
    }
}
