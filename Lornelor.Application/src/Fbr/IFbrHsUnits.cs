/*
 * Looks up units for HS codes: Known answers synchronously, while GetAsync takes a token and
 * returns a Result.
 */
namespace Lornelor.Application.Features.Fbr;

using Lornelor.Application.Common;

public interface IFbrHsUnits
{
  IReadOnlyList<string> Known(string hsCode);

  Task<Result<IReadOnlyList<string>>> GetAsync(string hsCode, string token, CancellationToken cancellationToken);
  FbrHsUnitsInfo Info { get; }

  IReadOnlyList<FbrHsUnitsRow> All();
}
