/*
 * Reports whether the current user's company has finished setup, returning false when the user has
 * no company id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Company.Queries
{
    public sealed class IsSetupCompleteQueryHandler
        : IRequestHandler<IsSetupCompleteQuery, bool>
    {
        private readonly IApplicationDbContext _context;
        private readonly ICurrentUserService   _currentUser;

        public IsSetupCompleteQueryHandler(IApplicationDbContext context,
                                           ICurrentUserService currentUser)
        {
            _context     = context;
            _currentUser = currentUser;
        }

        public async Task<bool> Handle(
            IsSetupCompleteQuery request,
            CancellationToken cancellationToken)
        {
            var companyId = _currentUser.CompanyId;
            // A missing or empty company id returns false without querying the database.
            if (companyId is null || companyId == Guid.Empty)
                return false;

            // The read-only existence check runs untracked and yields false when the company is
            // absent, soft-deleted or not yet marked complete.
            return await _context.Companies
                .AsNoTracking()
                .AnyAsync(c => c.Id == companyId
                            && c.IsSetupComplete
                            && !c.IsDeleted,
                          cancellationToken);
        }
    }
}
