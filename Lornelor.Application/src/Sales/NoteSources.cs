using MediatR;

namespace Lornelor.Application.Features.Sales;

public sealed record NoteSourceDto(
  Guid Id,
  string Number,
  DateTime Date,
  decimal Value,
  decimal TaxAmount,
  decimal Total,
  string? FbrInvoiceNumber,
  IReadOnlyList<NoteSourceLineDto> Lines,

  // The invoice's "other tax" header field: taxes the line rows do not carry.
  decimal OtherTaxes = 0m,
  decimal RoundOff = 0m)
{
  /// <summary>
  /// The round-off this note must carry: the source's, when the note covers all that
  /// is left on every source line; otherwise nothing.
  /// </summary>
  public decimal RoundOffFor(IEnumerable<(Guid ProductId, decimal Quantity)> quantities)
  {
    if (RoundOff == 0m)
    {
      return 0m;
    }

    // Non-positive quantities are ignored, and repeated products are summed.
    var noted = quantities
        .Where(q => q.Quantity > 0m)
        .GroupBy(q => q.ProductId)
        .ToDictionary(g => g.Key, g => g.Sum(q => q.Quantity));

    var source = Lines
        .Where(l => l.Quantity > 0m)
        .GroupBy(l => l.ProductId)
        .ToDictionary(g => g.Key, g => g.Sum(l => l.Left));

    // The 0.00001 margin absorbs decimal drift. With no positive source lines there is no
    // round-off, and extra noted products do not matter.
    return source.Count > 0 && source.All(l => noted.GetValueOrDefault(l.Key) + 0.00001m >= l.Value)
        ? RoundOff
        : 0m;
  }

  public bool PostedToFbr => !string.IsNullOrWhiteSpace(FbrInvoiceNumber);

  /// <summary>The share of the source's other taxes that falls on these goods.</summary>
  public decimal OtherTaxesOn(decimal goods)
  {
    return Value <= 0m || goods <= 0m || OtherTaxes <= 0m
        ? 0m
        : decimal.Round(OtherTaxes * Math.Min(1m, goods / Value), 2, MidpointRounding.AwayFromZero);
  }

  /// <summary>
  /// This is a fraction, so 18% reads 0.18.
  /// </summary>
  public decimal TaxRate => Value > 0m ? TaxAmount / Value : 0m;

  public string Text => $"{Number} · {Date:dd MMM yyyy} · Rs {Total:N0}" + (PostedToFbr ? " · FBR" : string.Empty);

  public override string ToString() => Text;
}

public sealed record NoteSourceLineDto(Guid ProductId, string ProductName, decimal Quantity, decimal Left, decimal UnitPrice);
