namespace Lornelor.Application.Features.Reporting;

/// <summary>Aggregation helper: assigns an amount to one of the five given aging buckets based on the number of days past due.</summary>
internal sealed class AgingAccumulator
{
    public decimal Current { get; private set; }
    public decimal Days1To30 { get; private set; }
    public decimal Days31To60 { get; private set; }
    public decimal Days61To90 { get; private set; }
    public decimal Days90Plus { get; private set; }
    /// <summary>
    /// Always equals the sum of the five buckets, because it is computed on each read.
    /// </summary>
    public decimal Total => Current + Days1To30 + Days31To60 + Days61To90 + Days90Plus;

    public void Add(decimal amount, int daysPastDue)
    {
        // Upper bounds are inclusive: day 30 goes to 1–30, day 90 to 61–90, and only day 91 or
        // later to 90+. Zero or negative days count as current.
        if (daysPastDue <= 0)
            Current += amount;
        else if (daysPastDue <= 30)
            Days1To30 += amount;
        else if (daysPastDue <= 60)
            Days31To60 += amount;
        else if (daysPastDue <= 90)
            Days61To90 += amount;
        else
            Days90Plus += amount;
    }

    /// <summary>Number of days past the due date; 0 or less for a not-yet-due obligation.</summary>
    public static int DaysPastDue(DateTime dueDate, DateTime asOf) =>
        (asOf.Date - dueDate.Date).Days;
}
