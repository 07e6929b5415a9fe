/*
 * Declares the MediatR requests for FBR reference lists: SRO schedules by sale type, rate and
 * date, SRO items by schedule id and date, and rates by sale type and date.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Fbr;

// One SRO schedule row (id + description), shown by its description.
public sealed record FbrSroOption(int Id, string Description)
{
    /// <summary>
    /// Controls that display items through ToString show the description, not the record's default
    /// text.
    /// </summary>
    public override string ToString() => Description;
}

public record GetFbrSroSchedulesQuery(string SaleType, string Rate, DateTime Date) : IRequest<Result<IReadOnlyList<FbrSroOption>>>;
public record GetFbrSroItemsQuery(int SroId, DateTime Date) : IRequest<Result<IReadOnlyList<FbrSroOption>>>;
public record GetFbrRatesQuery(string SaleType, DateTime Date) : IRequest<Result<IReadOnlyList<string>>>;
