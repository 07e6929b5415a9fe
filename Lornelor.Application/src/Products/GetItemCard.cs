using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Products {

    /// <summary>
    /// One sales or purchase invoice entry on the product card.
    /// <paramref name="Quantity"/> - quantity on the invoice;
    /// <paramref name="Rate"/> - rate of the line;
    /// <paramref name="Amount"/> - the value of that entry.
    /// </summary>
    public sealed record ItemCardDocumentDto(
        DateTime Date,
        string Number,
        string Party,
        decimal Quantity,
        decimal Rate,
        decimal Amount
    );

    /// <summary>
    /// The product card: stock across warehouses, and the product's sales
    /// and purchase history for the accounting year from
    /// <paramref name="YearFrom"/>.
    /// </summary>
    public sealed record ItemCardDto(
        DateTime YearFrom,
        IReadOnlyList<ItemCardWarehouseDto> Warehouses,
        bool ShowsSales,
        decimal SoldQuantity,
        decimal SoldValue,
        int SalesInvoices,
        IReadOnlyList<ItemCardDocumentDto> RecentSales,
        bool ShowsPurchases,
        decimal BoughtQuantity,
        decimal BoughtValue,
        int PurchaseBills,
        IReadOnlyList<ItemCardDocumentDto> RecentPurchases,
        bool HidesCosts
    ) {
        /// <summary>Total quantity across all warehouses.</summary>
        public decimal TotalQuantity => Warehouses.Sum(w => w.Quantity);

        /// <summary>Total stock value across all warehouses (zero where the user cannot see cost).</summary>
        public decimal TotalValue => Warehouses.Sum(w => w.Value);

        /// <summary>The most recent sales entry, or null if none.</summary>
        public ItemCardDocumentDto? LastSale => RecentSales.Count > 0 ? RecentSales[0] : null;

        /// <summary>The most recent purchase entry, or null if none.</summary>
        public ItemCardDocumentDto? LastPurchase => RecentPurchases.Count > 0 ? RecentPurchases[0] : null;
    }

    /// <summary>
    /// The product card for one product: stock by warehouse, plus the
    /// product's most recent sales and purchases for the year. See
    /// <see cref="ItemCardDto"/>.
    /// </summary>
    public sealed record GetItemCardQuery(
        Guid ProductId,
        int Recent = 10
    ) : IRequest<Result<ItemCardDto>>;

    /// <summary>
    /// Fills the product card from warehouse pieces, sales lines and purchase lines. The sales part
    /// and the purchase part each run only when the user's cost visibility allows it.
    /// </summary>
    public sealed class GetItemCardQueryHandler
        : IRequestHandler<GetItemCardQuery, Result<ItemCardDto>> {

        private readonly IApplicationDbContext _db;

        public GetItemCardQueryHandler(IApplicationDbContext db) {
            _db = db;
        }

        public async Task<Result<ItemCardDto>> Handle(
            GetItemCardQuery request,
            CancellationToken ct) {

            var id = request.ProductId;
            // Without a company in scope nothing is queried at all.
            if (!TenantScope.TryGetCompanyId(out var companyId))
                return TenantScope.MissingCompany<ItemCardDto>();
            // Read once so the year start and every upper bound refer to the same day, even if the
            // request runs across midnight.
            var today = DateTime.Today;
            // This one flag zeroes each warehouse value and also gates the sales and purchase
            // sections below.
            var hidesCosts = Lornelor.Application.Features.Auth.Roles.ReportGate.HidesCosts;

            // The accounting year the company works in. Every figure on the
            // card is asked only of that range.
            var yearFrom = (await Features.Accounting.AccountingPeriod.CurrentAsync(_db, companyId, today, ct)).Start;

            // Stock by warehouse. Totals are quantity and value of the
            // product's stock per warehouse.
            var pieces = await (
                    from p in _db.ProductStocks.AsNoTracking()
                    where p.ProductId == id && p.CompanyId == companyId
                        // A left join keeps a stray row whose
                        // warehouse id has no matching warehouse at all.
                        && p.WarehouseId != Guid.Empty
                        && !p.IsDeleted
                    join w in _db.Warehouses.AsNoTracking() on p.WarehouseId equals w.Id into ws
                    from w in ws.DefaultIfEmpty()
                    select new { p.WarehouseId, WarehouseName = w != null ? w.Name : null, p.Quantity, p.AverageCost })
                .ToListAsync(ct);
            var warehouses = pieces
                .Select(p => new {
                    Name = p.WarehouseName ?? "WAREHOUSE " + p.WarehouseId.ToString(),
                    p.Quantity,
                    Value = p.Quantity * p.AverageCost,
                })
                .GroupBy(p => p.Name)
                .OrderBy(g => g.Key)
                .Select(g => {
                    var quantity = g.Sum(p => p.Quantity);
                    // The warehouse's cost per unit, so the card's value is quantity × cost.
                    return new ItemCardWarehouseDto(
                        g.Key,
                        quantity,
                        hidesCosts || quantity == 0m ? 0m : g.Sum(p => p.Value) / quantity);
                })
                .ToList();

            // Sales: all invoices of the year for this product.
            var recentSales = new List<ItemCardDocumentDto>();
            // When this is false the sales totals stay zero and the list stays empty, and
            // ShowsSales tells the caller why.
            bool sells = PersonBalances.CanSell(hidesCosts);
            decimal soldQuantity = 0m;
            decimal soldValue = 0m;
            int soldInvoices = 0;
            if (sells) {
                // Loads every matching line of the year so the totals below cover all of them, not
                // just the entries kept by Take.
                var salesLines = await (
                        from l in _db.SalesInvoiceLines.AsNoTracking()
                        join v in _db.SalesInvoices.AsNoTracking() on l.SalesInvoiceId equals v.Id
                        where l.ProductId == id
                            && !l.IsDeleted
                            && v.CompanyId == companyId
                            && !v.IsDeleted
                            && v.Status != DocumentStatus.Cancelled
                            && v.InvoiceDate >= yearFrom
                            && v.InvoiceDate <= today
                        select new {
                            Id = v.Id, v.InvoiceDate, v.InvoiceNumber, v.CustomerName,
                            l.Quantity, Rate = l.UnitPrice, Value = l.LineTotal,
                        })
                    .ToListAsync(ct);

                // Totals are plain sums of the stored line totals. Lines with zero or negative
                // quantity are included, unlike in the recent list.
                soldQuantity = salesLines.Sum(s => s.Quantity);
                soldValue = salesLines.Sum(s => s.Value);
                // Counts invoices, not lines: an invoice with three lines for this product adds
                // one.
                soldInvoices = salesLines.Select(s => s.Id).Distinct().Count();

                // Net of tax (line totals), one entry per invoice and rate.
                var salesQuery = salesLines
                    .GroupBy(l => new {
                        l.Id,
                        Date = l.InvoiceDate,
                        Number = l.InvoiceNumber,
                        Party = l.CustomerName,
                        l.Rate,
                    })
                    .Select(g => new {
                        Id = g.Key.Id,
                        InvoiceDate = g.Key.Date,
                        InvoiceNumber = g.Key.Number,
                        CustomerName = g.Key.Party,
                        Quantity = g.Sum(l => l.Quantity),
                        UnitPrice = g.Key.Rate,
                        Value = g.Sum(l => l.Value),
                    })
                    .Where(g => g.Quantity > 0m && g.Value > 0.01m)
                    .OrderByDescending(g => g.InvoiceDate)
                    .ThenByDescending(g => g.InvoiceNumber)
                    .ThenByDescending(g => g.Id)
                    .Take(request.Recent);

                var salesRows = salesQuery.ToList();
                // Values are rounded here rather than in SQL. Decimal Math.Round uses banker's
                // rounding by default, so 12.345 becomes 12.34 and 12.355 becomes 12.36.
                recentSales = salesRows
                    .Select(s => new ItemCardDocumentDto(
                        s.InvoiceDate,
                        s.InvoiceNumber,
                        s.CustomerName,
                        s.Quantity,
                        s.UnitPrice,
                        Math.Round(s.Value, 2)))
                    .ToList();
            }

            // Purchases: all bills of the year for this product.
            var recentPurchases = new List<ItemCardDocumentDto>();
            // When this is false the purchase totals stay zero and the list stays empty, and
            // ShowsPurchases carries that to the caller.
            bool buys = PersonBalances.CanBuy(hidesCosts);
            decimal boughtQuantity = 0m;
            decimal boughtValue = 0m;
            int boughtBills = 0;
            if (buys) {
                var purchaseLines = await (
                        from l in _db.PurchaseInvoiceLines.AsNoTracking()
                        join b in _db.PurchaseInvoices.AsNoTracking() on l.PurchaseInvoiceId equals b.Id
                        join u in _db.Suppliers.AsNoTracking() on b.SupplierId equals u.Id into us
                        from u in us.DefaultIfEmpty()
                        where l.ProductId == id
                            && !l.IsDeleted
                            && b.CompanyId == companyId
                            && !b.IsDeleted
                            && b.Status != DocumentStatus.Cancelled
                            && b.InvoiceDate >= yearFrom
                            && b.InvoiceDate <= today
                        select new {
                            Id = b.Id, b.InvoiceDate, b.DocumentNumber, Supplier = u != null ? u.Name : "",
                            l.Quantity, Rate = l.UnitPrice, Value = l.LineTotal,
                        })
                    .ToListAsync(ct);

                // Same gross sums as the sales totals: every line of the year, whatever its
                // quantity or net value.
                boughtQuantity = purchaseLines.Sum(p => p.Quantity);
                boughtValue = purchaseLines.Sum(p => p.Value);
                // One bill with several lines for the product counts once.
                boughtBills = purchaseLines.Select(p => p.Id).Distinct().Count();

                // One entry per bill and rate, so a bill carrying two rates for this product gives
                // two entries. The filter runs before Take, so entries with no quantity or a net
                // value of a cent or less never use up a slot. The list can therefore be shorter
                // than Recent even when more bills exist. Ordering by number and then id after
                // date keeps Take stable for bills on the same day.
                var purchaseQuery = purchaseLines
                    .GroupBy(l => new {
                        l.Id,
                        Date = l.InvoiceDate,
                        Number = l.DocumentNumber,
                        Party = l.Supplier,
                        l.Rate,
                    })
                    .Select(g => new {
                        Id = g.Key.Id,
                        InvoiceDate = g.Key.Date,
                        DocumentNumber = g.Key.Number,
                        Supplier = g.Key.Party,
                        Quantity = g.Sum(l => l.Quantity),
                        UnitPrice = g.Key.Rate,
                        Value = g.Sum(l => l.Value),
                    })
                    .Where(g => g.Quantity > 0m && g.Value > 0.01m)
                    .OrderByDescending(g => g.InvoiceDate)
                    .ThenByDescending(g => g.DocumentNumber)
                    .ThenByDescending(g => g.Id)
                    .Take(request.Recent);

                // The first row is the newest entry, which LastPurchase relies on.
                var purchaseRows = purchaseQuery.ToList();
                recentPurchases = purchaseRows
                    .Select(p => new ItemCardDocumentDto(
                        p.InvoiceDate,
                        p.DocumentNumber,
                        p.Supplier,
                        p.Quantity,
                        p.UnitPrice,
                        Math.Round(p.Value, 2)))
                    .ToList();
            }

            // Always succeeds. A product with no pieces and no invoices gives empty lists and zero
            // totals, not a failure.
            return Result<ItemCardDto>.Success(new ItemCardDto(
                YearFrom: yearFrom,
                Warehouses: warehouses,
                ShowsSales: sells,
                SoldQuantity: soldQuantity,
                SoldValue: soldValue,
                SalesInvoices: soldInvoices,
                RecentSales: recentSales,
                ShowsPurchases: buys,
                BoughtQuantity: boughtQuantity,
                BoughtValue: boughtValue,
                PurchaseBills: boughtBills,
                RecentPurchases: recentPurchases,
                HidesCosts: hidesCosts));
        }
    }
}
