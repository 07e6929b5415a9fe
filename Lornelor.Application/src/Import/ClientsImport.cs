namespace Lornelor.Application.Features.Import;

/// <summary>A workbook we could read — the first usable sheet in it.</summary>
public sealed record ImportSheet(IReadOnlyList<string> Headers, IReadOnlyList<ImportSheetRow> Rows);

/// <summary>One row of an uploaded sheet, with its real row number kept for messages.</summary>
public sealed record ImportSheetRow(int RowNumber, IReadOnlyList<string> Cells);

/// <summary>One column the import understands.</summary>
/// <param name="Key">Our name for it — what the registry and the UI talk about.</param>
/// <param name="Heading">The exact heading the template uses today.</param>
/// <param name="Required">Must have a value on every row.</param>
/// <param name="Help">What it holds, shown next to the field on the screen.</param>
/// <param name="Example">A plausible value, for the download template.</param>
/// <param name="Aliases">Other headings a hand-rolled sheet might use and still get through.</param>
public sealed record ImportColumn(
    string Key,
    string Heading,
    bool Required,
    string Help,
    string Example,
    params string[] Aliases)
{
    /// <summary>Every heading we will accept for this column, preferred one first.</summary>
    public IEnumerable<string> AllHeadings => Aliases.Prepend(Heading);
}
