namespace Lornelor.Domain.Entities;

/// <summary>
/// One level of an approval rule: it applies to amounts from <see cref="From"/> upwards, and
/// <see cref="Approvers"/> names who may sign it off ("role:…", "shoprole:{id}", "user:{id}").
/// No one named leaves it to the built-in roles.
/// </summary>
public sealed record ApprovalLevel(decimal From, List<string>? Approvers);
