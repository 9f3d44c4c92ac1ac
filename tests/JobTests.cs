/*
 * Drives each request through a host built from the shipped data, as the start builds it. Offset
 * covers license, installLicense, catalog, price, standards and page, and digital covers catalog,
 * form and page, with a few direct engine calls alongside. A last test launches the built example
 * as its own process and talks to it over standard input and output.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;
using static Nortalix.Pricing.Tests.Guide;

namespace Nortalix.Pricing.Tests;

/// <summary>One short test for each job, through Handle as the start joins the hosts.</summary>
public class JobTests
{
    /// <summary>
    /// Reads one string property from each object of a JSON array.
    /// </summary>
    static string[] Strings(JsonNode? array, string key) => array!.AsArray().Select(n => (string)n![key]!).ToArray();

    [Fact]
    public void LicenseTellsTheInstalledStatus()
    {
        using var guide = new Guide();
        var host = guide.Host("offset");
        Assert.Equal("missing", (string)Call(host, "license")["result"]!["status"]!);
        // The licence runs through the ninth day after the guide's date, and daysLeft counts both
        // ends, giving 10.
        Install(host, guide.License("offset", validThrough: "2027-03-10"));
        var info = Call(host, "license")["result"]!;
        Assert.Equal(("valid", "Ann Lee", "Lee Print", 2027, "2027-03-10", 10),
            ((string)info["status"]!, (string)info["name"]!, (string)info["company"]!, (int)info["licenseYear"]!,
             (string)info["validThrough"]!, (int)info["daysLeft"]!));
    }

    [Fact]
    public void InstallLicenseWritesOnlyThisProductsLicence()
    {
        using var guide = new Guide();
        Assert.Equal("wrongProduct", (string)Install(guide.Host("digital"), guide.License("offset"))["status"]!);
        // A fresh host on the same folder still finds no licence, so the refused install wrote
        // nothing.
        Assert.Equal("missing", (string)Call(guide.Host("digital"), "license")["result"]!["status"]!);
        Assert.Equal("valid", (string)Install(guide.Host("digital"), guide.License("digital"))["status"]!);
        // The good install persisted, so a new host reads it from the folder.
        Assert.Equal("valid", (string)Call(guide.Host("digital"), "license")["result"]!["status"]!);
    }

    [Fact]
    public void OffsetCatalogListsSectionsTablesAndPages()
    {
        using var guide = new Guide();
        var host = guide.Licensed("offset");
        var catalog = Call(host, "catalog")["result"]!;
        // Sections come back in an order that is not numeric.
        Assert.Equal(new[] { 2, 3, 1, 11, 12 }, catalog["sections"]!.AsArray().Select(s => (int)s!["id"]!));
        Assert.Equal(new[] { "budget-hours", "paper-sizes", "folding" }, Strings(catalog["pages"], "id"));
        var tables = catalog["tables"]!.AsArray();
        // A zero cost sits last, after the sorted costs.
        Assert.Equal(new[] { 8.0, 20, 35, 0 }, tables[0]!["paperCosts"]!.AsArray().Select(c => (double)c!));
        Assert.Equal(new[] { 30.0, 45 }, tables[1]!["paperCosts"]!.AsArray().Select(c => (double)c!));
        Assert.Equal(2, (int)tables[1]!["parts"]!);
    }

    [Fact]
    public void PriceGivesARowAQuantityAndTheAdditionalThousand()
    {
        using var guide = new Guide();
        var host = guide.Licensed("offset");
        var result = Call(host, "price", new { tableId = 1, level = "X", cpm = 20, quantities = new[] { 24000, 25000 } })["result"]!;
        var rows = result["rows"]!.AsArray();
        Assert.Equal(new[] { 24000.0, 25000 }, rows.Select(r => (double)r!["quantity"]!));
        // Crash X: 10 setup and 1.50 a hundred.
        Assert.Equal(new[] { 370.0, 385 }, rows.Select(r => (double)r!["crash"]!));
        var thousand = result["additionalThousand"]!;
        // The additional thousand for crash is 10 hundreds at 1.50 with no setup, which makes 15.
        Assert.Equal(15, (double)thousand["crash"]!);
        // Its one-pass value is the 25,000 row less the 24,000 row, rounded to cents.
        Assert.Equal(OffsetEngine.Round((double)rows[1]!["onePass"]! - (double)rows[0]!["onePass"]!, 2), (double)thousand["onePass"]!);
        // Two passes of two-part sets beyond the 20,000 cap lie on the line through 10,000 and 20,000.
        var sets = Call(host, "price", new { tableId = 2, level = "X", cpm = 30, quantities = new[] { 10000, 20000, 22000 } })["result"]!["rows"]!;
        var twoReg = sets.AsArray().Select(r => (double)r!["twoReg"]!).ToArray();
        // 22,000 is 2,000 past the cap, a fifth of the 10,000 between the two rows, so its rise is
        // a fifth of theirs. The tolerance allows for rounding to cents.
        Assert.Equal(twoReg[1] + (twoReg[1] - twoReg[0]) / 5, twoReg[2], 0.012);
    }

    [Fact]
    public void StandardsGiveATablesEstimatingStandards()
    {
        using var guide = new Guide();
        var host = guide.Licensed("offset");
        var result = Call(host, "standards", new { tableId = 2 })["result"]!;
        Assert.Equal((20.0, 10.0, 2, 5000.0, 0.75, 150.0),
            ((double)result["pressSetup"]!, (double)result["plateSetup"]!, (int)result["plates"]!, (double)result["iph"]!,
             (double)result["productionFactor"]!, (double)result["additionalSheets"]!));
        // 1,000 sheets at 5,000 an hour run 12 minutes: (12 + 20 + 10) / 60 and (12 + 10) / 60 hours.
        var row = result["rows"]!.AsArray().Single(r => (double)r!["quantity"]! == 1000)!;
        // 0.7 is 42 minutes, and 0.525 is that times the 0.75 production factor. 22 minutes is
        // 0.367 hours to three places, and 22 / 60 x 0.75 gives 0.275.
        Assert.Equal((0.7, 0.525, 0.367, 0.275),
            ((double)row["firstEstimating"]!, (double)row["firstProduction"]!, (double)row["additionalEstimating"]!,
             (double)row["additionalProduction"]!));
    }

    [Fact]
    public void OffsetPageGivesOneLevelsRowsWithItsArt()
    {
        using var guide = new Guide();
        var host = guide.Licensed("offset");
        var result = Call(host, "page", new { id = "folding", level = "Y" })["result"]!;
        Assert.Equal("[[\"Half fold\",14],[\"Tri-fold\",17.5]]", result["rows"]!.ToJsonString());
        // A page without art has no art value.
        Assert.Null(result["art"]);
        Assert.Equal("paper-sizes.png", (string)Call(host, "page", new { id = "paper-sizes", level = "X" })["result"]!["art"]!);
    }

    [Fact]
    public void DigitalCatalogListsBooksAndTheServedPages()
    {
        using var guide = new Guide();
        var host = guide.Licensed("digital");
        var catalog = Call(host, "catalog")["result"]!;
        var books = catalog["books"]!.AsArray();
        Assert.Equal(new[] { "flyers", "cards" }, Strings(books, "id"));
        Assert.Equal("[20,60]", books[0]!["costs"]!.ToJsonString());
        // A book without costs lists an empty array rather than leaving the property out.
        Assert.Equal("[]", books[1]!["costs"]!.ToJsonString());
        Assert.Equal(new[] { 2, 1 }, books.Select(b => (int)b!["forms"]!));
        // The digital host lists cost-indicators where the offset catalog lists budget-hours.
        Assert.Equal(new[] { "cost-indicators", "paper-sizes", "folding" }, Strings(catalog["pages"], "id"));
    }

    [Fact]
    public void FormGivesTheAreaAndCells()
    {
        using var guide = new Guide();
        var host = guide.Licensed("digital");
        var result = Call(host, "form", new { book = "flyers", level = "Y", cost = 20, form = 0 })["result"]!;
        // The area and each cell come as arrays. A cell holds two position numbers, its text and
        // its flags.
        Assert.Equal("[1,1,3,3]", result["area"]!.ToJsonString());
        // Y: (12 + 20 x 0.25) x 1.05 growth = 17.85, and the setup of 15 in cents.
        Assert.Equal("[[1,1,\"Flyers\",1],[2,1,\"Y\",8],[3,1,\"20\",8],[1,2,\"Per 100\",0],[2,2,\"$17.85\",7],"
            + "[1,3,\"Setup\",0],[2,3,\"$15.00\",6]]", result["cells"]!.ToJsonString());
    }

    [Fact]
    public void DigitalPageServesSection11AndTheCostIndicators()
    {
        using var guide = new Guide();
        var host = guide.Licensed("digital");
        var page = Call(host, "page", new { id = "paper-sizes", level = "Z" })["result"]!;
        Assert.Equal(("[[\"Letter\",4],[\"Legal\",3]]", "paper-sizes.png"), (page["rows"]!.ToJsonString(), (string)page["art"]!));
        var indicators = Call(host, "page", new { id = "cost-indicators", level = "X" })["result"]!;
        Assert.Equal("[[\"Small press\",60],[\"Forms press\",66]]", indicators["rows"]!.ToJsonString());
    }

    [Fact]
    public void CloseRegisterPassWithAndWithoutAQuantity()
    {
        var table = Offset().Tables[0].Params;
        // With a quantity, CloseRegisterPass matches the AddClo of the full row priced at that
        // quantity.
        Assert.Equal(OffsetEngine.PriceRow(table, Level.Z, 8, 1000).AddClo, OffsetEngine.CloseRegisterPass(table, Level.Z, 8, 1000));
        // With null it gives the per-thousand figure, the same as the AddClo from
        // AdditionalThousand.
        var perThousand = OffsetEngine.CloseRegisterPass(table, Level.Z, 8, null);
        Assert.True(perThousand > 0);
        Assert.Equal(OffsetEngine.AdditionalThousand(table, Level.Z, 8).AddClo, perThousand);
    }

    [Fact]
    public void TheStartRefusesEveryLicence()
    {
        using var guide = new Guide();
        // Runs the built example under dotnet with the offset data, using this guide's empty
        // temporary folder as the licence folder.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "offset",
                     Path.Combine(AppContext.BaseDirectory, "data"), guide.Folder })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.StandardInput.WriteLine("{\"id\":1,\"method\":\"license\"}");
        process.StandardInput.WriteLine("{\"id\":2,\"method\":\"catalog\"}");
        // Closing standard input ends the example's read loop, so it exits and ReadToEnd returns.
        process.StandardInput.Close();
        var replies = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        process.WaitForExit();
        // With no licence file the first reply is missing, and the catalog request is refused.
        Assert.Equal("missing", (string)JsonNode.Parse(replies[0])!["result"]!["status"]!);
        Assert.Equal("A valid license is required.", (string)JsonNode.Parse(replies[1])!["error"]!);
    }
}
