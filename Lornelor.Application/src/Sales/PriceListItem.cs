namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Item de tabela de preço — preço fixo que sobrepõe o preço base do produto.
/// </summary>
public sealed record PriceListItem(Guid ProductId, string Code, string Name, decimal Price);
