using FluentValidation;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Behaviors;
