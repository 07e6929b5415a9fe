/*
 * Lists the current company's live attachments for one entity, newest first, as AttachmentDto
 * values projected inside the database query.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Attachments;

public record GetAttachmentsQuery(AttachmentEntityType EntityType, Guid EntityId) : IRequest<Result<IReadOnlyList<AttachmentDto>>>;

public sealed class GetAttachmentsQueryHandler : IRequestHandler<GetAttachmentsQuery, Result<IReadOnlyList<AttachmentDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetAttachmentsQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<AttachmentDto>>> Handle(GetAttachmentsQuery request, CancellationToken cancellationToken)
    {
        // With no company in scope it returns a failure rather than an empty list.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<AttachmentDto>>();

        // All four conditions must hold, so an id shared by a different entity type or another
        // company never matches.
        var attachments = await _context.Attachments.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted && a.EntityType == request.EntityType && a.EntityId == request.EntityId)
            .OrderByDescending(a => a.CreatedOn)
            .Select(a => new AttachmentDto(a.Id, a.EntityType, a.EntityId, a.FileName, a.ContentType, a.FileSizeBytes, a.Caption, a.CreatedOn, a.CreatedBy, a.StoredPath))
            .ToListAsync(cancellationToken);

        // No matches give a successful empty list, not a failure.
        return Result.Success<IReadOnlyList<AttachmentDto>>(attachments);
    }
}
