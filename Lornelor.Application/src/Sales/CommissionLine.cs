/*
 * Holds one salesperson's figures and works out commission from either net sales or collections.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Sales;

public sealed record class CommissionLine(Guid EmployeeId, string Name, int Customers, decimal Sales, decimal Returns, decimal Collections, bool OnCollections, decimal Percent)
{
	public decimal Base
	{
		get
		{
			if (!OnCollections)
			{
				return Sales - Returns;
			}
			return Collections;
		}
	}

	/// <summary>
	/// For example, a base of 900 at 2.5 percent gives 22.5, which rounds to 23. Negative results
	/// become 0.
	/// </summary>
	public decimal Commission => Math.Max(0m, Math.Round(Base * Percent / 100m, 0, MidpointRounding.AwayFromZero));
}
