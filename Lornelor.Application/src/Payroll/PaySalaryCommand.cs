using MediatR;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// PostingDate simply mirrors Date, so a request without a Date carries no posting date for the
/// books.
/// </summary>
public partial record PaySalaryCommand : IPostsToBooks
{
    /// <summary>The date the salary posts to the books.</summary>
    public DateTime? PostingDate => Date;
}
