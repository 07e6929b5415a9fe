/*
 * Implemented by items that carry an ApprovalTicket, which is exposed read-only through Approval.
 */
using FluentValidation;
using Lornelor.Application.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Vouchers;

public interface INeedsApproval
{
  ApprovalTicket Approval { get; }
}
