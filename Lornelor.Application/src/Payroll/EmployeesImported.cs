/*
 * A record that holds two counts, Added and Changed, of employees.
 */
namespace Lornelor.Application.Features.Payroll;

public sealed record EmployeesImported(int Added, int Changed);
