using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Audit.Commands;
using Lornelor.Application.Features.Audit.Queries;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Common;
using Lornelor.Application.Features.Finance.Commands;
using Lornelor.Application.Features.Finance.Queries;
using Lornelor.Application.Features.Parties.Queries;
using Lornelor.Application.Features.Products.Queries;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using MediatR;
using Lornelor.Domain.Constants;
using Lornelor.Domain;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// Outcome of one import row; Ready is 0 and the default.
/// </summary>
public enum ImportRowStatus { Ready, Update, Skip, Error }

public enum ImportKind
{
  /// <summary>
  /// Ten kinds numbered in declared order; add new ones at the end to keep any stored numbers
  /// stable.
  /// </summary>
  ChartOfAccounts, OpeningBalances, Customers, Suppliers, Products, SalesInvoices, JournalVouchers, CashVouchers, PurchaseInvoices, Transfers
}

/// <summary>
/// Skip is 0, so an unset choice means Skip rather than Update.
/// </summary>
public enum ExistingRecords { Skip, Update }
