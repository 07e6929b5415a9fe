using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// A standard account definition used for seeding the Chart of Accounts.
/// </summary>
/// <param name="Code">Account code (e.g., "1", "10", "101")</param>
/// <param name="Name">Account name</param>
/// <param name="Type">Account type (Asset/Liability/Equity/Revenue/Expense)</param>
/// <param name="ParentCode">Parent account code, or null for top-level</param>
/// <param name="IsGroup">True if this is a group/summary account</param>
public sealed record StandardAccount(
    string Code,
    string Name,
    AccountType Type,
    string? ParentCode,
    bool IsGroup);
