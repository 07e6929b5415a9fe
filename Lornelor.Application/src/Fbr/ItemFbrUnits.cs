using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// Checks every item's unit against the units FBR names for its HS code, and corrects the wrong
/// ones to FBR's first choice. An item with more than one FBR unit is never changed — Lornelor
/// cannot say which of its tins is the one FBR means.
/// </summary>
/// <param name="Apply">False reports without saving; true corrects the items.</param>
public sealed record CheckItemFbrUnitsCommand(bool Apply = false) : IRequest<Result<ItemFbrUnitsReport>>;

/// <summary>One item, against FBR.</summary>
public sealed record ItemFbrUnitRow(
    Guid ProductId,
    string Code,
    string Name,
    string HsCode,
    string CurrentUnit,
    IReadOnlyList<string> FbrUnits,
    string? NewUnit,
    bool ChangesUnitForFbr,
    string Note);

/// <summary>The result of a check, or a check and its corrections.</summary>
/// <param name="AlreadyRight">Items that needed nothing done, to them or their unit.</param>
public sealed record ItemFbrUnitsReport(
    IReadOnlyList<ItemFbrUnitRow> Rows,
    int Checked,
    int Wrong,
    int Fixed,
    int NotChecked,
    int AlreadyRight = 0);
