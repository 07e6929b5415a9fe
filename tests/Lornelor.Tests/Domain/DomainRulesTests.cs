/*
 * Exercises two entity rules directly, with no database. A journal entry validates as balanced
 * only when its debits equal its credits exactly, and a stock record keeps a weighted average cost
 * and refuses to go below zero unless allowNegative is passed.
 */
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;
using Xunit;

namespace Lornelor.Tests.Domain;

/// <summary>The posting and stock rules every posting job rests on.</summary>
public class DomainRulesTests
{
    static JournalEntryLine Line(JournalEntry entry, decimal debit, decimal credit) =>
        new(entry.Id, Guid.NewGuid(), "1000", "Cash", debit, credit, "line", "dev", "user");

    [Fact]
    public void Journal_entry_balances_only_on_exact_totals()
    {
        var entry = new JournalEntry(Guid.NewGuid(), "JV-1", DateTime.Today, default, "test", null, null, null, "dev", "user");
        entry.AddLine(Line(entry, 100m, 0));
        entry.AddLine(Line(entry, 0, 100m));
        entry.ValidateBalanced();

        // One extra cent of debit (100.01 against 100) is enough for ValidateBalanced to throw.
        entry.AddLine(Line(entry, 0.01m, 0));
        Assert.Throws<InvalidOperationException>(entry.ValidateBalanced);
    }

    [Fact]
    public void Stock_movement_averages_receipts_and_refuses_negative_stock()
    {
        var stock = new ProductStock(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "dev", "user");
        stock.ApplyMovement(10, 5, ValuationMethod.WeightedAverage, "user");
        // Average after both receipts: (10 × 5 + 5 × 8) / 15 = 90 / 15 = 6.
        stock.ApplyMovement(5, 8, ValuationMethod.WeightedAverage, "user");
        Assert.Equal(15, stock.Quantity);
        Assert.Equal(6, stock.AverageCost);

        // Issuing everything leaves the quantity at 0 but keeps the average at 6.
        stock.ApplyMovement(-15, 0, ValuationMethod.WeightedAverage, "user");
        Assert.Equal(6, stock.AverageCost);
        Assert.Throws<InsufficientStockException>(() => stock.ApplyMovement(-1, 0, ValuationMethod.WeightedAverage, "user"));

        stock.ApplyMovement(-1, 0, ValuationMethod.WeightedAverage, "user", allowNegative: true);
        Assert.Equal(-1, stock.Quantity);
    }
}
