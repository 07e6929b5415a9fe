/*
 * Pay items are either allowances or deductions; Allowance is the default.
 */
using FluentValidation;
using Lornelor.Domain;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

public enum PayItemKind { Allowance, Deduction }
