/*
 * Tells parties code whether a party is a customer or a supplier; Customer is zero, the value a
 * default PartyKind takes.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Import;
using Lornelor.Application.Features.Verification;
using MediatR;
using FluentValidation;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Parties;

public enum PartyKind { Customer, Supplier }
