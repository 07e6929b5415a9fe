using System.IO.Compression;
using System.Text;
using Lornelor.Api;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Vouchers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.C;

/// <summary>The start's daily check takes the income tax ATL in from a workbook served on this machine, then it answers lookups.</summary>
public class IncomeTaxAtlTests
{
    /// <summary>An ATL workbook as FBR lays it out: serial, then the NTN or CNIC in the second cell of each row;
    /// the <paramref name="shared"/> numbers are kept in the shared-string table, as Excel keeps text.</summary>
    static byte[] Workbook(IEnumerable<string> numbers, params string[] shared)
    {
        var sheet = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        sheet.Append("<row><c t=\"str\"><v>SR</v></c><c t=\"str\"><v>NTN</v></c><c t=\"str\"><v>NAME</v></c></row>");
        var i = 0;
        foreach (var n in numbers)
            sheet.Append($"<row><c><v>{++i}</v></c><c t=\"str\"><v>{n}</v></c><c t=\"str\"><v>Taxpayer {i}</v></c></row>");
        for (var s = 0; s < shared.Length; s++)
            sheet.Append($"<row><c><v>{++i}</v></c><c t=\"s\"><v>{s}</v></c></row>");
        sheet.Append("</sheetData></worksheet>");
        using var bytes = new MemoryStream();
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open()))
                writer.Write(sheet);
            using (var writer = new StreamWriter(zip.CreateEntry("xl/sharedStrings.xml").Open()))
                writer.Write($"<sst>{string.Concat(shared.Select(n => $"<si><t>{n}</t></si>"))}</sst>");
        }
        return bytes.ToArray();
    }

    [Fact]
    public async Task List_downloads_from_the_served_file_and_answers_listed_and_unlisted_numbers()
    {
        var file = Workbook(Enumerable.Range(0, 1200).Select(i => (3520200000000L + i).ToString()), "0788762");
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        server.MapMethods("/ATL_IT.xlsx", ["GET", "HEAD"], () => Results.File(file, "application/octet-stream"));
        await server.StartAsync();
        var url = server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

        await using var host = new TestHost(new() { ["Fbr:AtlUrl"] = url + "/ATL_IT.xlsx" });
        await host.SignUpAsync();
        var listed = (await host.SendAsync(new CreateSupplierCommand("S-1", "Listed Traders", NTNCNIC: "0788762-1"))).Value;
        var unlisted = (await host.SendAsync(new CreateSupplierCommand("S-2", "Unlisted Traders", NTNCNIC: "7654321"))).Value;

        // No list yet: lookups answer unknown, not "not on list".
        Assert.False((await host.SendAsync(new GetIncomeTaxAtlInfoQuery())).Value.HasList);
        Assert.Null((await host.SendAsync(new CheckIncomeTaxAtlQuery(["0788762"]))).Value.OnList);
        Assert.Null((await host.SendAsync(new GetSupplierIncomeTaxAtlQuery(listed))).Value);
        Assert.Equal("\"12, abc\" isn't an NTN (7 digits) or CNIC (13 digits).",
            (await host.SendAsync(new CheckIncomeTaxAtlQuery(["12", " ", "abc"]))).Error);

        // The download runs in the background: wait until its status line changes and it is done.
        async Task<IncomeTaxAtlInfo> UpdateAsync(bool force, string? before)
        {
            Assert.StartsWith("Getting FBR's latest", (await host.SendAsync(new UpdateIncomeTaxAtlCommand(force))).Value);
            var now = (await host.SendAsync(new GetIncomeTaxAtlInfoQuery())).Value;
            for (var tries = 0; tries < 300 && (now.Status == before || now.IsUpdating); tries++, await Task.Delay(100))
                now = (await host.SendAsync(new GetIncomeTaxAtlInfoQuery())).Value;
            return now;
        }
        // The first list comes from the start's daily check (its first look is 15 seconds in); the
        // rate card it also starts reads its saved copy from this test's folder.
        Environment.SetEnvironmentVariable("LORNELOR_DATA_DIR", host.Folder);
        host.Services.StartDailyChecks();
        Environment.SetEnvironmentVariable("LORNELOR_DATA_DIR", null);
        var info = (await host.SendAsync(new GetIncomeTaxAtlInfoQuery())).Value;
        for (var tries = 0; tries < 300 && (info.Status is null || info.IsUpdating); tries++, await Task.Delay(100))
            info = (await host.SendAsync(new GetIncomeTaxAtlInfoQuery())).Value;
        Assert.Equal(1201, info.Count);
        Assert.Equal($"Updated: 1,201 taxpayers on the list of {info.ListDate:dd MMM yyyy}.", info.Status);

        var hit = (await host.SendAsync(new CheckIncomeTaxAtlQuery(["7654321", "35202-0000001-5", "0788762"]))).Value;
        Assert.Equal((true, "35202-0000001-5"), (hit.OnList, hit.Number));
        Assert.Equal("Income tax ATL: not on list", (await host.SendAsync(new CheckIncomeTaxAtlQuery(["7654321", "4210100000000"]))).Value.Text);

        Assert.True((await host.SendAsync(new GetSupplierIncomeTaxAtlQuery(listed))).Value);
        Assert.False((await host.SendAsync(new GetSupplierIncomeTaxAtlQuery(unlisted))).Value);
        Assert.Null((await host.SendAsync(new GetSupplierIncomeTaxAtlQuery(Guid.NewGuid()))).Value);
        var stamp = (await host.SendAsync(new GetSupplierIncomeTaxAtlStatusQuery(listed))).Value;
        Assert.Equal((true, info.ListDate), (stamp.OnList, stamp.ListDate));

        // The same file again is not fetched; a forced fetch of a file too short to be FBR's keeps the list.
        Assert.Equal("FBR's list hasn't changed.", (info = await UpdateAsync(false, info.Status)).Status);
        file = Workbook(["0788762", "7654321"]);
        info = await UpdateAsync(true, info.Status);
        Assert.StartsWith("Couldn't get FBR's list: FBR's file had only 2 numbers; the list LORNELOR has was kept.", info.Status);
        Assert.Equal(1201, info.Count);
        Assert.False((await host.SendAsync(new CheckIncomeTaxAtlQuery(["7654321"]))).Value.OnList);
        await server.StopAsync();
    }
}
