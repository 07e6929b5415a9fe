/*
 * Carries one notification for display: its text, a route with an optional record id, a buzz flag,
 * its creation time and its read state.
 */
using System;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Verification;

public sealed record NotificationDto(
    Guid Id,
    string Title,
    string Body,
    string Route,
    Guid? RecordId,
    bool IsBuzz,
    DateTime CreatedOn,
    bool IsRead);
