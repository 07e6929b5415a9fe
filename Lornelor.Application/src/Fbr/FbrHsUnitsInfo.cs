/*
 * Turns the HS code check counts into one status line: a hint when none is checked yet, otherwise
 * the checked count, codes taking several units, the last lookup time and any pause note.
 */
namespace Lornelor.Application.Features.Fbr;

/// <summary>How far the HS code unit checks with FBR have got.</summary>
public sealed record FbrHsUnitsInfo(int Checked, int TwoOrMore, int LookupsToday, DateTime? LastLookup, string? Paused)
{
    public string Summary
    {
        get
        {
            if (Checked == 0)
                return "No HS code checked with FBR yet. Each code is checked the first time an item with it is saved.";
            // With no lookup recorded, the time part is left out entirely.
            var last = LastLookup is { } at ? $" · last asked {at:dd MMM, hh:mm tt}" : "";
            return $"{Checked:N0} HS codes checked with FBR ({TwoOrMore:N0} take more than one unit)"
                + last
                + (Paused is null ? "" : " · " + Paused);
        }
    }
}
