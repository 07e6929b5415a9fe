/*
 * Two problem levels for journal checks: Wrong, which is zero and the default, and Check.
 */
namespace Lornelor.Application.Features.Reporting;

using MediatR;
using FluentValidation;
using Lornelor.Domain.Constants;
using Lornelor.Domain;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

public enum JournalProblemLevel { Wrong, Check }
