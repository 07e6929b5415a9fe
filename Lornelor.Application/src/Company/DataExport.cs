namespace Lornelor.Application.Features.Company;

#region Exported data

/// <summary>A table's identity and whether it is exported month by month.</summary>
public sealed record DataExportTable(string Key, string Title, bool ByMonth);

/// <summary>One screen of an export spreadsheet.</summary>
public sealed record DataExportPageDto(IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows, IReadOnlyList<string>? Kinds = null);

/// <summary>The first and last month that hold any rows.</summary>
public sealed record DataExportSpanDto(DateTime? FirstMonth, DateTime? LastMonth);

#endregion
