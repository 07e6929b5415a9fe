using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using MediatR;
using Lornelor.Domain;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// Outcome of one import row; Ready is 0 and the default.
/// </summary>
public enum ImportRowStatus
{
    Ready, Update, Skip, Error,
    /// <summary>The names the planners use: a new row is Ready, a row already saved the same way
    /// is skipped, and one saved differently before is an error that is not imported.</summary>
    New = Ready, Create = Ready, AlreadyThere = Skip, Done = Skip, AlreadyInLornelor = Skip,
    WillChange = Error, Conflict = Error, ExistsButDifferent = Error,
}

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
