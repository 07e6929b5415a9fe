/*
 * Holds a month's annex lines and an optional posted entry id, and sums the lines' Fed amounts.
 */
namespace Lornelor.Application.Features.Fbr;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed partial record FedAnnexDto(DateTime Month, IReadOnlyList<FedAnnexLine> Lines, Guid? PostedEntryId)
{
    /// <summary>
    /// Recomputed on every read; an empty Lines list gives 0.
    /// </summary>
    public decimal TotalFed => Lines.Sum(l => l.Fed);
}
