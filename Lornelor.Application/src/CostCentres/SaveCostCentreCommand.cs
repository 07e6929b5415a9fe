using Lornelor.Application.Common;
using Lornelor.Domain.Entities;
using MediatR;

namespace Lornelor.Application.Features.CostCentres;

// --- حفظ مركز التكلفة (إضافة جديد أو تعديل) ---
public record SaveCostCentreCommand(
    Guid? Id,
    string Code,
    string Name,
    bool IsActive = true,
    string? Kind = null,
    Guid? ParentId = null,
    string? Manager = null,
    string? Location = null,
    string? Phone = null,
    string? Email = null,
    DateTime? StartDate = null,
    DateTime? EndDate = null,
    decimal AnnualBudget = 0,
    string? Notes = null,
    bool WithDetails = false
) : IRequest<Result<Guid>>;
