/*
 * Soft-deletes one attachment of the current company. It first needs a company from TenantScope,
 * then a matching attachment that is not already deleted. Then the caller must be its creator or
 * hold the Admin or Manager role. The flag and audit fields are saved before the stored file is
 * removed, so a storage failure cannot stop the deletion.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Attachments;

public sealed class DeleteAttachmentCommandHandler : IRequestHandler<DeleteAttachmentCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IFileStorageService _fileStorage;

    public DeleteAttachmentCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser, IFileStorageService fileStorage)
    {
        _context = context;
        _currentUser = currentUser;
        _fileStorage = fileStorage;
    }

    public async Task<Result> Handle(DeleteAttachmentCommand request, CancellationToken cancellationToken)
    {
        // With no company in scope it returns TenantScope's failure and never queries.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // Because deleted rows are filtered out, deleting the same attachment twice gives "not
        // found" the second time.
        var attachment = await _context.Attachments
            .FirstOrDefaultAsync(a => a.Id == request.Id && a.CompanyId == companyId && !a.IsDeleted, cancellationToken);

        if (attachment is null)
            return Result.Failure("Attachment not found.");

        // The actor is the user id as a string when one exists, otherwise the username. The same
        // string is checked against CreatedBy and written to ModifiedBy.
        var actorUser = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // Ownership is an exact string match, so an attachment created under a username no longer
        // matches once the user has an id.
        var isOwner = attachment.CreatedBy == actorUser;
        var isAdminOrManager = _currentUser.CurrentRole is UserRole.Admin or UserRole.Manager;

        if (!isOwner && !isAdminOrManager)
            return Result.Failure("Only the person who attached this file, or an administrator or manager, can remove it.");

        // The row is kept and only flagged, so queries that filter on IsDeleted stop returning it.
        attachment.IsDeleted = true;
        attachment.ModifiedBy = actorUser;
        attachment.ModifiedOn = DateTime.UtcNow;
        await _context.SaveChangesAsync(actorUser, cancellationToken);

        // Remove the file too, but don't fail the user over a missing/locked file.
        try { await _fileStorage.DeleteFileAsync(attachment.StoredPath, cancellationToken); }
        catch { }

        // Success is returned even if removing the stored file threw.
        return Result.Success();
    }
}
