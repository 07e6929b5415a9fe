/*
 * Scope rule for which parties a role may reach: All, Only or AllExcept.
 */
namespace Lornelor.Application.Features.Auth.Roles;

public enum PartyAccess
{
    All,
    Only,
    AllExcept,
}
