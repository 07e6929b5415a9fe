/*
 * Tests the WHT rate card store against two process-wide values, WhtRateCard.Current and
 * LORNELOR_DATA_DIR, so the tests run in the shared settings collection. A saved copy in the data
 * folder is put in force on load. A fetched card whose signature fails is not applied, announced
 * or saved.
 */
using System.Text;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Update.Core;

namespace Lornelor.Update.Tests;

/// <summary>The WHT rate card's saved copy and the signed daily fetch.</summary>
[Collection("settings")]
public sealed class WhtRateCardStoreTests
{
    /// <summary>
    /// The $$ raw string keeps single braces literal and fills in {{title}} and {{year}}; the card
    /// takes effect on 1 July of that year.
    /// </summary>
    private static string CardJson(string title, int year) =>
        $$"""
        {
          "title": "{{title}}",
          "effectiveFrom": "{{year}}-07-01",
          "sections": [ { "code": "153(1)(a)", "name": "Goods", "atlRate": 4.5, "nonAtlRate": 9 } ]
        }
        """;

    [Fact]
    public void Saved_copy_is_put_in_force_on_load()
    {
        using var data = new TempFolder();
        File.WriteAllText(data.File("wht-rate-card.json"), CardJson("Saved card", 2199));
        Environment.SetEnvironmentVariable("LORNELOR_DATA_DIR", data.Path);
        try
        {
            new WhtRateCardStore().LoadSaved();
        }
        finally
        {
            // Reset to null in finally so that a failed load does not leave the data folder set
            // for later tests.
            Environment.SetEnvironmentVariable("LORNELOR_DATA_DIR", null);
        }

        Assert.Equal("Saved card", WhtRateCard.Current.Title);
    }

    [Fact]
    public async Task Fetched_card_that_is_not_signed_is_neither_used_nor_saved()
    {
        using var data = new TempFolder();
        using var bucket = new PublicBucket();
        bucket.Put("config/wht-rate-card.json", Encoding.UTF8.GetBytes(CardJson("Unsigned card", 2299)));
        bucket.Put("config/wht-rate-card.json.sig", Encoding.UTF8.GetBytes("bm90IGEgc2lnbmF0dXJl"));
        // Captured so the test can check by reference that Current was not replaced.
        var before = WhtRateCard.Current;
        var store = new WhtRateCardStore();
        var announced = false;
        store.Updated += _ => announced = true;

        Environment.SetEnvironmentVariable("LORNELOR_DATA_DIR", data.Path);
        try
        {
            await store.CheckAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("LORNELOR_DATA_DIR", null);
        }

        Assert.Same(before, WhtRateCard.Current);
        Assert.False(announced);
        Assert.False(File.Exists(data.File("wht-rate-card.json")));
    }
}
