/*
 * Declares the MediatR request for adding a business by name, with an industry that defaults to
 * None, answered with a Result wrapping an AccountBusinessDto. Its handler here only takes in the
 * database, current-user, accounting, device, clock, audit and licensing services and keeps them
 * in readonly fields. InvitationSentDto pairs a person id with a message.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Licensing;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Account;

/// <summary>
/// Adds another business under the signed-in account owner's client.
/// </summary>
public sealed record AddAccountBusinessCommand(string Name, CompanyIndustry Industry = CompanyIndustry.None)
    : IRequest<Result<AccountBusinessDto>>;

public sealed partial class AddAccountBusinessCommandHandler : IRequestHandler<AddAccountBusinessCommand, Result<AccountBusinessDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _me;
    private readonly IAccountingService _accounting;
    private readonly IDeviceService _device;
    private readonly IDateTimeProvider _clock;
    private readonly IAuditService _audit;
    private readonly ILicenseAccounts _licenses;

    /// <summary>
    /// All seven dependencies come in through the constructor and are assigned once, so the handler
    /// holds no other state.
    /// </summary>
    public AddAccountBusinessCommandHandler(IApplicationDbContext db, ICurrentUserService me,
        IAccountingService accounting, IDeviceService device, IDateTimeProvider clock, IAuditService audit,
        ILicenseAccounts licenses)
    {
        _db = db; _me = me; _accounting = accounting; _device = device; _clock = clock; _audit = audit; _licenses = licenses;
    }
}

/// <summary>
/// Ties a person's id to the message text returned for them.
/// </summary>
public sealed record InvitationSentDto(Guid PersonId, string Message);
