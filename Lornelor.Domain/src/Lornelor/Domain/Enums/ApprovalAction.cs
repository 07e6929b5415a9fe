namespace Lornelor.Domain.Enums;

/// <summary>
/// What a request waiting for approval would do to its document.
/// </summary>
/// <remarks>The other names are declared in this order so that ToString and the JSON name give each
/// value its own name.</remarks>
public enum ApprovalAction
{
    Create = 0,
    Update = 1,
    Delete = 2,
    Cancel = 3,
    Payment = 5,
    Return = 6,
    Dispose = 7,
    Purge = 8,
    Submit = 9,
    CancelOrReverse = 10,
    Add = Create,
    Save = Create,
    Edit = Update,
    Replace = Update,
    Change = Update,
    Amend = Update,
    Insert = Create,
    New = Create,
    Post = Create
}
