namespace Lornelor.Domain.Enums;

/// <summary>
/// Whether a post-dated cheque is coming in or going out.
/// </summary>
public enum ChequeDirection
{
    Receivable,
    Payable,
    Received = Receivable
}
