/*
 * Per-company preferences row linked by CompanyId, with public setters and defaults for theme,
 * language, auto-backup, audit trail, offline mode, document prefixes and decimal places.
 */
namespace Lornelor.Domain.Entities;

public class CompanySettings : BaseEntity
{
    public Guid CompanyId { get; set; }
    public string? LogoPath { get; set; }
    public string Theme { get; set; } = "Light"; // Light, Dark
    public string Language { get; set; } = "en-US";
    public bool EnableAutoBackup { get; set; } = true;
    /// <summary>
    /// Backup interval in days; it defaults to daily and is not range-checked here.
    /// </summary>
    public int AutoBackupIntervalDays { get; set; } = 1;
    public string? LastBackupPath { get; set; }
    public DateTime? LastBackupDate { get; set; }
    public bool EnableAuditTrail { get; set; } = true;
    public bool EnableOfflineMode { get; set; } = true;
    public string? InvoicePrefix { get; set; } = "INV";
    public string? PurchaseOrderPrefix { get; set; } = "PO";
    public string? QuotationPrefix { get; set; } = "QT";
    public int DecimalPlaces { get; set; } = 2;
}
