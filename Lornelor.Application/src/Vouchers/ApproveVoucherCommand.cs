/*
 * MediatR request to approve by Id, with an optional note, answered with a string result.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Vouchers;

public record ApproveVoucherCommand(Guid Id, string? Note = null) : IRequest<Result<string>>;
