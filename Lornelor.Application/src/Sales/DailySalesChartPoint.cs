using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// One bar on the dashboard's net-sales chart — a day or a calendar month.
/// </summary>
public sealed record DailySalesChartPoint(string Label, decimal Amount);
