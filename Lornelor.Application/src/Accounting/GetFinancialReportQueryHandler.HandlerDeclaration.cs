using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetFinancialReportQueryHandler : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
}
