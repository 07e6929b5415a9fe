using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// One provident-fund payment made outside a payroll run: both shares, the journal that posted it
/// and the payout row it was recorded with.
/// </summary>
public sealed class ProvidentFundContribution : BaseEntity
{
    public Guid CompanyId { get; set; }
    public DateTime Date { get; set; }
    public string DocumentNumber { get; set; } = string.Empty;
    public Guid EmployeeId { get; set; }
    public string EmployeeName { get; set; } = string.Empty;
    public decimal EmployeeShare { get; set; }
    public decimal EmployerShare { get; set; }
    public string? Notes { get; set; }
    public Guid JournalEntryId { get; set; }
    /// <summary>The payout row recorded with this payment.</summary>
    public Guid? PayoutId { get; set; }
}
