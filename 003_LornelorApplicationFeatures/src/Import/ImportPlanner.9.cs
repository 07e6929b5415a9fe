namespace Lornelor.Application.Features.Import;

internal sealed partial class ImportPlanner
{
}
