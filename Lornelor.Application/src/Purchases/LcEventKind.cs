/*
 * Three kinds of LC event, margin, charges and retirement, numbered 0 to 2, so Margin is the
 * default.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Sales;
using MediatR;
using Lornelor.Domain;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

public enum LcEventKind { Margin, Charges, Retirement }
