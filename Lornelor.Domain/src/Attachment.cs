/*
 * Records the metadata of one stored picture file and ties it to its owning record through
 * EntityType plus EntityId. The constructor requires a file name and a stored path and trims the
 * text. It falls back to application/octet-stream when the content type is blank and turns a blank
 * caption into null. MoveTo re-points the picture at another record, SetCaption replaces the
 * caption, and both stamp who changed it and when.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

/// <summary>
/// A picture. The picture itself is one file, and this row says which record it belongs to,
/// so pictures of a job order, of a battery and of a scrap are all of the same sort.
/// </summary>
public sealed class Attachment : BaseEntity
{
    public Guid CompanyId { get; private set; }

    public AttachmentEntityType EntityType { get; private set; }

    public Guid EntityId { get; private set; }

    public string FileName { get; private set; } = string.Empty;

    /// <summary>Where the picture is stored.</summary>
    public string StoredPath { get; private set; } = string.Empty;

    public string ContentType { get; private set; } = "application/octet-stream";

    public long FileSizeBytes { get; private set; }

    public string? Caption { get; private set; }

    private Attachment()
    {
    }

    public Attachment(
        Guid companyId,
        AttachmentEntityType entityType,
        Guid entityId,
        string fileName,
        string storedPath,
        string contentType,
        long fileSizeBytes,
        string? caption,
        string deviceId,
        string createdBy)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            throw new ArgumentException("File name is required.", nameof(fileName));
        if (string.IsNullOrWhiteSpace(storedPath))
            throw new ArgumentException("Stored path is required.", nameof(storedPath));

        CompanyId = companyId;
        EntityType = entityType;
        EntityId = entityId;
        FileName = fileName.Trim();
        StoredPath = storedPath.Trim();
        ContentType = string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType.Trim();
        FileSizeBytes = fileSizeBytes;
        Caption = string.IsNullOrWhiteSpace(caption) ? null : caption.Trim();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    /// <summary>
    /// Only the owner reference changes; StoredPath keeps its value.
    /// </summary>
    public void MoveTo(AttachmentEntityType entityType, Guid entityId, string modifiedBy)
    {
        EntityType = entityType;
        EntityId = entityId;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetCaption(string? caption, string modifiedBy)
    {
        Caption = string.IsNullOrWhiteSpace(caption) ? null : caption.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
