/*
 * Profit report groupings: by item or customer, or for a single one.
 */
namespace Lornelor.Application.Features.Reporting;

using MediatR;
using FluentValidation;
using Lornelor.Domain;
using Lornelor.Domain.Entities;

public enum ProfitView { ByItem, ByCustomer, OneCustomer, OneItem }
