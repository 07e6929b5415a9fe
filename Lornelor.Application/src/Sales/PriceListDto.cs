namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Tabela de preço + quem atribuiu. Sem CustomerIds e sem ShopTypes ⇒ a tabela
/// vale pra todos os clientes (automática).
/// </summary>
public sealed record PriceListDto(
    Guid Id,
    string Name,
    bool IsActive,
    DateTime? ValidFrom,
    DateTime? ValidTo,
    IReadOnlyList<PriceListItem> Items,
    IReadOnlyList<Guid> CustomerIds,
    IReadOnlyList<string>? ShopTypes = null)
{
    /// <summary>
    /// Null ShopTypes counts as empty; with no CustomerIds too, the list applies to every customer.
    /// </summary>
    public bool ForEveryone => CustomerIds.Count == 0 && (ShopTypes?.Count ?? 0) == 0;
}
