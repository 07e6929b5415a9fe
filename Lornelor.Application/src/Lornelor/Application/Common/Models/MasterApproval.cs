using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Common.Models;

/// <summary>Which master a maker–checker decision applies to.</summary>
public enum MasterKind
{
    /// <summary>
    /// Item rows come from Products; Account rows come from ChartOfAccounts.
    /// </summary>
    Item,
    Account
}

/// <summary>One item or account awaiting a checker's approval.</summary>
public sealed record MasterAwaitingDto(
    MasterKind Kind,
    Guid Id,
    string Code,
    string Name,
    string EnteredBy,
    DateTime EnteredOn);

/// <summary>Whether a role may approve or reject masters: tenant admins.</summary>
public static class MasterApprovals
{
    /// <summary>
    /// A null, empty or whitespace role never approves, so Roles.Tag only sees non-blank values.
    /// </summary>
    public static bool Approves(string? role) =>
        !string.IsNullOrWhiteSpace(role) && Roles.IsTenantAdmin(Roles.Tag(role));
}
