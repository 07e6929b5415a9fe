using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Storage;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Company.Commands;

/// <summary>
/// Set or replace the active tenant's brand logo.
///
/// Two paths:
///   • UploadedKey — the image was already streamed to storage (chunked upload);
///     just adopt that key. No image bytes in the request.
///   • ImageData   — the raw image bytes in the request body.
/// Allowed with the CanManageCompany permission or an administrative role.
/// </summary>
public record UpdateCompanyLogoCommand(
    byte[] ImageData,
    string FileName,
    /// <summary>Key of an already completed upload. Takes precedence.</summary>
    string? UploadedKey = null) : IRequest<Result<string>>, IAffectsDashboardStats
{
    /// <summary>
    /// Hard ceiling on a tenant logo — ~1 MB.
    /// </summary>
    public const int MaxBytes = 1_000_000;
    /// <summary>Longest edge of a logo image.</summary>
    public const int LongestSide = 800;
}

public sealed class UpdateCompanyLogoCommandHandler : IRequestHandler<UpdateCompanyLogoCommand, Result<string>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IFileStorageService _fileStorage;
    private readonly IObjectStorage _objectStorage;

    public UpdateCompanyLogoCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IFileStorageService fileStorage,
        IObjectStorage objectStorage)
    {
        _context = context;
        _currentUser = currentUser;
        _fileStorage = fileStorage;
        _objectStorage = objectStorage;
    }

    public async Task<Result<string>> Handle(UpdateCompanyLogoCommand request, CancellationToken cancellationToken)
    {
        // Either the CanManageCompany permission or an Administrator or SalesManager role is
        // enough. Both must be missing to refuse.
        if (!_currentUser.HasPermission("CanManageCompany")
            && _currentUser.CurrentRole is not (UserRole.Administrator or UserRole.SalesManager))
        {
            return Result.Failure<string>("You do not have permission to modify company settings.");
        }

        // An empty Guid is treated the same as no company at all.
        if (_currentUser.CompanyId is null || _currentUser.CompanyId == Guid.Empty)
            return Result.Failure<string>("No active company for this account. Please sign in again.");

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        // The active company must be the caller's own, so one tenant can never overwrite another
        // tenant's logo.
        if (company is null || company.Id != _currentUser.CompanyId.Value)
            return Result.Failure<string>("Company not found for this account.");

        // The content type comes from the file name only. It is used for the bucket upload and is
        // also saved on the record.
        var contentType = ObjectStoragePaths.GuessContentType(request.FileName);
        string storedPath;

        if (!string.IsNullOrWhiteSpace(request.UploadedKey))
        {
            // The image is already in storage — just point the record at it.
            var adopted = await _fileStorage.AdoptUploadAsync(
                request.UploadedKey, request.FileName, maxBytes: null, cancellationToken);
            if (adopted is null)
                return Result.Failure<string>("The logo didn't arrive. Please pick it again.");
            // Adoption passes no size limit, so the limit is checked here. A rejected file is
            // deleted so it does not linger in storage. Zero bytes counts as missing, and exactly
            // 1,000,000 bytes passes.
            if (adopted.Value.size == 0 || adopted.Value.size > UpdateCompanyLogoCommand.MaxBytes)
            {
                await _fileStorage.DeleteFileAsync(adopted.Value.path, cancellationToken);
                return Result.Failure<string>(adopted.Value.size == 0
                    ? "Logo image data is required."
                    : "That logo is too large (over 1 MB). Pick it again so LORNELOR can make it smaller.");
            }

            var old = company.LogoPath;
            storedPath = adopted.Value.path;
            // Skip the delete when the old path equals the adopted one, or the new logo would be
            // removed. A failed delete does not stop the update.
            if (!string.IsNullOrWhiteSpace(old) && old != storedPath)
                try { await _fileStorage.DeleteFileAsync(old, cancellationToken); } catch { /* best-effort cleanup */ }
        }
        else
        {
            if (request.ImageData == null || request.ImageData.Length == 0)
                return Result.Failure<string>("Logo image data is required.");
            if (request.ImageData.Length > UpdateCompanyLogoCommand.MaxBytes)
                return Result.Failure<string>("That logo is too large (over 1 MB). Pick it again so LORNELOR can make it smaller.");

            if (_objectStorage.IsConfigured)
            {
                // Into the bucket, at the company's logo key.
                var key = ObjectStoragePaths.CompanyLogo(company.Id);
                // The upload happens before any cleanup, so if it throws the previous logo stays
                // in place.
                await _objectStorage.UploadAsync(key, request.ImageData, contentType, cancellationToken);

                // Don't orphan a previous local file.
                if (!string.IsNullOrWhiteSpace(company.LogoPath)
                    && !ObjectStoragePaths.IsObjectKey(company.LogoPath))
                {
                    try { await _fileStorage.DeleteFileAsync(company.LogoPath, cancellationToken); } catch { /* best-effort */ }
                }

                storedPath = key;
            }
            else
            {
                // No object storage: save through the file storage service.
                storedPath = await _fileStorage.SaveImageAsync(request.ImageData, request.FileName, cancellationToken);
            }
        }

        // The record changes only after storage has succeeded. The audit actor is the user id,
        // falling back to the username.
        company.UpdateLogo(storedPath, _currentUser.Username, contentType);
        await _context.SaveChangesAsync(
            _currentUser.UserId?.ToString() ?? _currentUser.Username,
            cancellationToken);

        return Result.Success(storedPath);
    }
}
