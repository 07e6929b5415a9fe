namespace Lornelor.Application.Features.Parties;

/// <summary>A customer/supplier's opening balance.</summary>
public record PartyOpeningDto(decimal Net, DateTime? AsOf);
