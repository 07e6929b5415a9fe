/*
 * Says whether an invoicing document is a sales or a purchase invoice; Sales is the default.
 */
using System.Text.Json;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Company;
using MediatR;
using FluentValidation;
using Lornelor.Domain;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Invoicing;

public enum InvoiceDocumentKind
{
  Sales,
  Purchase
}
