/*
 * Three check levels numbered 0 to 2 in order, so Off is the default value.
 */
namespace Lornelor.Application.Features.Company;

using System.Text.Json;
using MediatR;
using Lornelor.Domain.Constants;
using Lornelor.Application.Common;
using FluentValidation;
using Lornelor.Domain;

public enum CheckLevel { Off, Warn, Stop }
