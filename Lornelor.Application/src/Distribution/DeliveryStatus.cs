/*
 * Four delivery outcomes; a DeliveryStatus left unassigned is Pending, which is numbered zero.
 */
namespace Lornelor.Application.Features.Distribution;

using MediatR;
using Lornelor.Application.Common;
using FluentValidation;
using Lornelor.Domain;
using Lornelor.Domain.Entities;

public enum DeliveryStatus { Pending, Delivered, PartlyReturned, NotDelivered }
