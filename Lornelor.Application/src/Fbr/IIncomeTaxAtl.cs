/*
 * Contains returns a nullable bool, so callers must handle null as well as true and false.
 */
namespace Lornelor.Application.Features.Fbr;

public interface IIncomeTaxAtl
{
  bool? Contains(string ntnOrCnic);
  IncomeTaxAtlInfo Info { get; }

  Task<string> UpdateAsync(bool force, CancellationToken cancellationToken);
}
