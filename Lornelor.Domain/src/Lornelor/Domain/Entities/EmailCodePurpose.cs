namespace Lornelor.Domain.Entities;

/// <summary>
/// What a code sent by email is for.
/// </summary>
public enum EmailCodePurpose
{
    SignIn,
    SignUp,
    Verify
}
