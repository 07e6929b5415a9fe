using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// A closing-stock balance a month.
/// </summary>
public sealed record ClosingStockEntry {
    public DateTime Month { get; init; }
    public decimal Amount { get; init; }
    public bool Frozen { get; init; }
}

/// <summary>One line of a statement layout.</summary>
public sealed record StatementLine {
    /// <summary>
    /// Text members start empty rather than null.
    /// </summary>
    public string Key { get; init; } = "";

    public string Caption { get; init; } = "";

    /// <summary>
    /// A line sits at level 1 unless set.
    /// </summary>
    public int Level { get; init; } = 1;

    public StatementLineType Type { get; init; }

    public string Codes { get; init; } = "";

    public string Formula { get; init; } = "";

    /// <summary>Plus or minus one.</summary>
    public int Sign { get; init; } = 1;

    /// <summary>0 to 100. 100 gives the whole amount; anything else gives that share of it.</summary>
    public decimal Percent { get; init; } = 100m;

    public bool IncludesProfit { get; init; }

    /// <summary>Points at an entry in the Notes sheet, or is blank.</summary>
    public string NoteNo { get; init; } = "";

    /// <summary>
    /// A line prints unless this is turned off.
    /// </summary>
    public bool Print { get; init; } = true;

    public bool IsTotal { get; init; }
}

/// <summary>One statement — P&amp;L and Balance Sheet each have their own.</summary>
public sealed record StatementLayout {
    public string Name { get; init; } = "";

    /// <summary>
    /// Holds a FinancialReportKind name as text. A layout that never sets it reads as a balance
    /// sheet.
    /// </summary>
    public string Kind { get; init; } = nameof(FinancialReportKind.BalanceSheet);

    public string Title { get; init; } = "";

    public List<StatementLine> Lines { get; init; } = [];
}

/// <summary>An accumulated depreciation account, chosen per fixed-asset group.</summary>
public sealed record DepreciationAccount {
    public FixedAssetGroup Group { get; init; }

    public string AccountCode { get; init; } = "";
}

public sealed record StatementOptions {
    /// <summary>
    /// Lists start empty rather than null, so a new options object can be enumerated straight away.
    /// </summary>
    public List<ClosingStockEntry> ClosingStock { get; init; } = [];

    public List<StatementLayout> Layouts { get; init; } = [];

    /// <summary>Who signs each statement.</summary>
    public string SignatoryOne { get; init; } = "Chief Executive";

    public string SignatoryTwo { get; init; } = "Director";

    public List<DepreciationAccount> DepreciationAccounts { get; init; } = [];
}
