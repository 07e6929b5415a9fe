/*
 * Three report period choices; default(ReportPeriod) is AllDates, the first member.
 */
namespace Lornelor.Application.Features.Auth.Roles;

using MediatR;
using Lornelor.Application.Common;
using FluentValidation;
using Lornelor.Domain;
using Lornelor.Domain.Entities;

public enum ReportPeriod { AllDates, FinancialYear, CurrentMonth }
