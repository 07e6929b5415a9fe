/*
 * Returns the stored bytes of one attachment in the current company, along with its file name and
 * content type. The metadata row is looked up first, scoped to the company and excluding deleted
 * rows. Only then is the file read from storage. A missing row and a missing file fail with
 * different messages.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Attachments;

public record GetAttachmentContentQuery(Guid Id) : IRequest<Result<AttachmentContentDto>>;

public sealed class GetAttachmentContentQueryHandler : IRequestHandler<GetAttachmentContentQuery, Result<AttachmentContentDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IFileStorageService _fileStorage;

    public GetAttachmentContentQueryHandler(IApplicationDbContext context, IFileStorageService fileStorage)
    {
        _context = context;
        _fileStorage = fileStorage;
    }

    public async Task<Result<AttachmentContentDto>> Handle(GetAttachmentContentQuery request, CancellationToken cancellationToken)
    {
        // Without a company in scope, storage is never touched.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<AttachmentContentDto>();

        // AsNoTracking fits here because the entity is only read and never saved.
        var attachment = await _context.Attachments.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == request.Id && a.CompanyId == companyId && !a.IsDeleted, cancellationToken);

        if (attachment is null)
            return Result.Failure<AttachmentContentDto>("Attachment not found.");

        // LoadImageAsync is used for every attachment, whatever its content type. A null result
        // means the stored path points at nothing.
        var data = await _fileStorage.LoadImageAsync(attachment.StoredPath, cancellationToken);
        if (data is null)
            return Result.Failure<AttachmentContentDto>("The file could not be found in storage. It may have been moved or removed.");

        // The result joins the name and content type from the database with the bytes from
        // storage.
        return Result.Success(new AttachmentContentDto(attachment.FileName, attachment.ContentType, data));
    }
}
