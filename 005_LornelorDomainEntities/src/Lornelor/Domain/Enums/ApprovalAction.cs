namespace Lornelor.Domain.Enums;

/// <summary>
/// What a request waiting for approval would do to its document.
/// </summary>
public enum ApprovalAction
{
    Create,
    Update,
    Delete,
    Cancel,
    Post,
    Payment,
    Return,
    Dispose,
    Purge,
    Submit,
    CancelOrReverse,
    Add = Create,
    New = Create,
    Insert = Create,
    Save = Create,
    Edit = Update,
    Change = Update,
    Amend = Update,
    Replace = Update
}
