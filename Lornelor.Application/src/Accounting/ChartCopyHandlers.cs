/*
 * MediatR requests that preview or perform copying a chart from the business given by
 * FromBusinessId, with parties left out unless IncludeParties is true.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Accounting;

public record PreviewChartCopyQuery(Guid FromBusinessId, bool IncludeParties = false) : IRequest<Result<ChartCopyPreviewDto>>;
public record CopyChartCommand(Guid FromBusinessId, bool IncludeParties = false) : IRequest<Result<string>>;
