/*
 * Defines the attachment records and the handler that stores a new file for the current business.
 * The handler gets the tenant company and checks the file extension against an allow-list. It then
 * takes either inline bytes or a key from an earlier upload, enforces the 10 MB per-file limit and
 * the per-business quota, and saves an Attachment row. On the key path the file is already in
 * storage, so a rejection deletes it; the inline path checks everything before writing.
 */
using MediatR;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Lornelor.Application.Features.Attachments;

/// <summary>
/// SizeText picks its unit by 1024 thresholds: 1,500 bytes falls in the KB band, and 1500 / 1024.0
/// = 1.46 is shown as 1.5 KB.
/// </summary>
public record AttachmentDto(
    Guid Id,
    AttachmentEntityType EntityType,
    Guid EntityId,
    string FileName,
    string? ContentType,
    long FileSizeBytes,
    string? Caption,
    DateTime CreatedOn,
    string? CreatedBy,
    string? StoredPath = null
)
{
    /// <summary>Human-readable size: 812 B / 431.2 KB / 2.3 MB.</summary>
    public string SizeText => FileSizeBytes switch
    {
        < 1024 => $"{FileSizeBytes} B",
        < 1024 * 1024 => $"{FileSizeBytes / 1024.0:N1} KB",
        _ => $"{FileSizeBytes / 1048576.0:N1} MB"
    };
}

public record AttachmentContentDto(string FileName, string? ContentType, byte[] Data);

public record AddAttachmentCommand(
    AttachmentEntityType EntityType,
    Guid EntityId,
    string FileName,
    string? ContentType,
    // Small files arrive inline; big ones are uploaded beforehand along the
    // chunked path and only their key comes through here.
    byte[]? Data,
    string? Caption = null,
    string? UploadedKey = null
) : IRequest<Result<Guid>>;

public sealed class AddAttachmentCommandHandler(
    IApplicationDbContext context,
    ICurrentUserService currentUser,
    IFileStorageService fileStorage
) : IRequestHandler<AddAttachmentCommand, Result<Guid>>
{
    /// <summary>Accepted document types — the files a business keeps about its work.</summary>
    public static readonly IReadOnlySet<string> AllowedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf",
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".tif", ".tiff", ".heic",
        ".doc", ".docx", ".xls", ".xlsx", ".csv", ".txt",
        ".ppt", ".pptx", ".odt", ".ods",
    };

    /// <summary>
    /// The size checks use strictly greater-than, so a file of exactly 10,485,760 bytes is
    /// accepted.
    /// </summary>
    public const long MaxFileSizeBytes = 10L * 1024 * 1024;   // 10 MB per file

    /// <summary>Storage available to a business for attached files. 0 = unlimited.</summary>
    public static long ShopMaxBytes { get; set; } = 1024L * 1024 * 1024;

    private static readonly string TooLarge = "The file is too large. The limit is 10 MB.";

    /// <summary>
    /// Both figures are whole megabytes by integer division: with the 1 GB default and 734,003,200
    /// bytes used, the message reads 1,024 MB and 700 MB.
    /// </summary>
    private static string Full(long used) =>
        $"This business's attached files have reached their limit " +
        $"({ShopMaxBytes / 1048576L:N0} MB; {used / 1048576L:N0} MB in use). " +
        "Remove files no longer needed, or contact LORNELOR for more space.";

    /// <summary>
    /// The cast to long? makes the sum over no rows come back null, which then becomes 0.
    /// </summary>
    private async Task<long> UsedAsync(Guid companyId, CancellationToken ct) =>
        await context.Attachments.Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .SumAsync(a => (long?)a.FileSizeBytes, ct) ?? 0;

    public async Task<Result<Guid>> Handle(AddAttachmentCommand request, CancellationToken cancellationToken)
    {
        // The quota sum and the new row are both scoped to this company id.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();

        // Only documents — so the back office can never be used to store or serve
        // executables or scripts addressed at anyone who downloads them.
        if (string.IsNullOrWhiteSpace(request.FileName))
            return Result.Failure<Guid>("Choose a file to attach.");

        // GetExtension keeps the leading dot, which matches the set's entries, and the set ignores
        // case, so ".PDF" passes.
        var extension = Path.GetExtension(request.FileName.Trim());
        if (!AllowedExtensions.Contains(extension))
            return Result.Failure<Guid>("LORNELOR keeps PDFs, pictures, Word, Excel and text files. Save the file as one of those, then attach it.");

        // A file can arrive inline (small) or already saved along the chunked path (big).
        string storedPath;
        long size;

        if (!string.IsNullOrWhiteSpace(request.UploadedKey))
        {
            // Adoption returns the stored path and byte size, or null, which is reported as a
            // failed upload.
            var adopted = await fileStorage.AdoptUploadAsync(request.UploadedKey!, request.FileName, null, cancellationToken);
            if (adopted is null)
                return Result.Failure<Guid>("The file didn't arrive. Please attach it again.");

            (storedPath, size) = adopted.Value;

            // The size is known only after adoption, so the file is deleted on rejection rather
            // than being left without a row.
            if (size == 0 || size > MaxFileSizeBytes)
            {
                await fileStorage.DeleteFileAsync(storedPath, cancellationToken);
                return Result.Failure<Guid>(size == 0 ? "The file is empty." : TooLarge);
            }

            if (ShopMaxBytes > 0)
            {
                var used = await UsedAsync(companyId, cancellationToken);
                // With the 1 GB quota and 1,020 MB in use, a 5 MB file would bring the total to
                // 1,025 MB and is refused.
                if (used + size > ShopMaxBytes)
                {
                    await fileStorage.DeleteFileAsync(storedPath, cancellationToken);
                    return Result.Failure<Guid>(Full(used));
                }
            }
        }
        else
        {
            // Everything is checked before anything is written here, so no cleanup is needed on
            // failure.
            if (request.Data is null || request.Data.Length == 0)
                return Result.Failure<Guid>("The file is empty.");
            if (request.Data.Length > MaxFileSizeBytes)
                return Result.Failure<Guid>(TooLarge);

            if (ShopMaxBytes > 0)
            {
                var used = await UsedAsync(companyId, cancellationToken);
                if (used + request.Data.Length > ShopMaxBytes)
                    return Result.Failure<Guid>(Full(used));
            }

            // Every allowed type goes through SaveImageAsync, not only pictures.
            storedPath = await fileStorage.SaveImageAsync(request.Data, request.FileName, cancellationToken);
            size = request.Data.Length;
        }

        // The user id as text is preferred, and the username is used when there is none. The same
        // value is recorded as the creator and passed to SaveChangesAsync.
        var username = currentUser.UserId?.ToString() ?? currentUser.Username;

        var attachment = new Attachment(
            companyId,
            request.EntityType,
            request.EntityId,
            request.FileName,
            storedPath,
            request.ContentType,
            size,
            request.Caption,
            currentUser.DeviceId,
            username
        );

        context.Attachments.Add(attachment);
        await context.SaveChangesAsync(username, cancellationToken);

        return Result.Success(attachment.Id);
    }
}

public record DeleteAttachmentCommand(Guid Id) : IRequest<Result>;
