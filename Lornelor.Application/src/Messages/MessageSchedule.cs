/*
 * Schedule choices numbered 0 to 2, with Off as the default value.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Messages;

public enum MessageSchedule
{
   Off,
   Weekly,
   Monthly
}
