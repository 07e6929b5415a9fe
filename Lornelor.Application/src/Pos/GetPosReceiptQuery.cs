/*
 * Request for the POS receipt of one invoice, given its Id; its response is a Result holding
 * either a PosReceiptDto or a failure.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Pos;

public record GetPosReceiptQuery(Guid InvoiceId) : IRequest<Result<PosReceiptDto>>;
