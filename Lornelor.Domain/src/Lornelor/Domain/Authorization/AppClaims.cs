namespace Lornelor.Domain.Authorization;

/// <summary>The permission names (<see cref="Lornelor.Domain.Permissions"/>) as the sign-in claims call them.</summary>
public sealed class AppClaims : Permissions
{
    private AppClaims() { }
}
