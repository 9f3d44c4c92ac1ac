/*
 * Feeds request lines straight to Handle on unlicensed, wrongly licensed and licensed hosts of
 * both products, and checks the error text each refusal carries. Replies carry the request's id,
 * an ok flag and, on refusal, an error text, and the tests read them through Guide.Call and
 * Guide.Error.
 */
using System.Text.Json.Nodes;
using Xunit;
using static Nortalix.Pricing.Tests.Guide;

namespace Nortalix.Pricing.Tests;

public class HandleTests
{
    [Theory]
    [InlineData("offset")]
    [InlineData("digital")]
    public void UnreadableAndUnknownRequestsKeepTheirId(string product)
    {
        using var guide = new Guide();
        var host = guide.Host(product);
        // A line that is not complete JSON has no id to echo, so the reply carries null.
        Assert.Equal("{\"id\":null,\"ok\":false,\"error\":\"The request could not be read.\"}", host.Handle("{\"id\":3,"));
        // A string id comes back as the same string and is not turned into a number.
        Assert.Equal("a", (string)Call(host, "license", id: "a")["id"]!);
        var unknown = Call(host, "quote", id: 5);
        Assert.Equal((5, "Unknown request."), ((int)unknown["id"]!, (string)unknown["error"]!));
    }

    [Theory]
    [InlineData("offset", "catalog", "price", "standards", "page")]
    [InlineData("digital", "catalog", "form", "page")]
    public void DataMethodsAreRefusedForAnotherYearsLicence(string product, params string[] methods)
    {
        using var guide = new Guide();
        // The licence is written straight into the folder under the product-year name the manager
        // reads, but it is signed for the previous year. The host therefore picks it up without
        // any install and reports wrongYear.
        File.WriteAllText(Path.Combine(guide.Folder, product + "-2027.lic"), guide.License(product, 2026, "2027-12-31"));
        var host = guide.Host(product);
        Assert.Equal("wrongYear", (string)Call(host, "license")["result"]!["status"]!);
        foreach (var method in methods) Assert.Equal("A valid license is required.", Error(host, method));
    }

    [Fact]
    public void AHostWillNotStartForAnotherYearsData()
    {
        using var guide = new Guide();
        // A manager for any year other than the data's year makes the constructor throw before any
        // request is handled.
        Assert.Throws<ArgumentException>(() => new OffsetHost(Offset(), guide.Manager("offset", 2026)));
        Assert.Throws<ArgumentException>(() => new DigitalHost(Digital(), guide.Manager("digital", 2028)));
    }

    [Fact]
    public void OffsetRequestsAnswerTheirOwnErrors()
    {
        using var guide = new Guide();
        var host = guide.Licensed("offset");
        object Price(object level, double cpm, params double[] quantities) => new { tableId = 1, level, cpm, quantities };

        foreach (var method in new[] { "price", "standards", "page" }) Assert.Equal("Missing arguments.", Error(host, method));
        Assert.Equal("Unknown table.", Error(host, "price", new { tableId = 9 }));
        Assert.Equal("Unknown table.", Error(host, "standards", new { tableId = 9 }));
        // The offset host serves no cost-indicators page, so that id is unknown even with a good
        // level.
        Assert.Equal("Unknown page.", Error(host, "page", new { id = "cost-indicators", level = "X" }));
        // Levels are matched case-sensitively, so lower-case x is refused.
        Assert.Equal("Unknown price level.", Error(host, "page", new { id = "folding", level = "x" }));
        Assert.Equal("Unknown price level.", Error(host, "price", Price("x", 20, 100)));
        Assert.Equal("Paper cost is out of range.", Error(host, "price", Price("X", -0.01, 100)));
        Assert.Equal("Paper cost is out of range.", Error(host, "price", Price("X", 100_000, 100)));
        Assert.Equal("Quantities are missing or too many.", Error(host, "price", Price("X", 20)));
        Assert.Equal("Quantities are missing or too many.", Error(host, "price", Price("X", 20, new double[201])));
        // One fractional quantity among good ones fails the whole request: ok is false and there
        // is no result.
        var fraction = Call(host, "price", Price("X", 20, 100, 2.5));
        Assert.Equal((false, "Quantity is out of range.", null), ((bool)fraction["ok"]!, (string)fraction["error"]!, fraction["result"]));
        Assert.Equal("Quantity is out of range.", Error(host, "price", Price("X", 20, 1_000_001)));
    }

    [Fact]
    public void DigitalRequestsAnswerTheirOwnErrors()
    {
        using var guide = new Guide();
        var host = guide.Licensed("digital");

        Assert.Equal("Missing arguments.", Error(host, "form"));
        Assert.Equal("Missing arguments.", Error(host, "page"));
        Assert.Equal("Unknown book.", Error(host, "form", new { book = "posters", level = "X", cost = 20, form = 0 }));
        // The section 1 page is served only as the cost indicators.
        Assert.Equal("Unknown page.", Error(host, "page", new { id = "budget-hours", level = "X" }));
        Assert.Equal("Unknown price level.", Error(host, "form", new { book = "flyers", level = "y", cost = 20, form = 0 }));
        // A page request with an id but no level counts as an unknown level, not as missing
        // arguments.
        Assert.Equal("Unknown price level.", Error(host, "page", new { id = "folding" }));
        Assert.Equal("Paper cost is out of range.", Error(host, "form", new { book = "flyers", level = "X", cost = 1e7, form = 0 }));
        // Forms are counted from 0 and flyers has two, so index 2 is past the end.
        Assert.Equal("Unknown form.", Error(host, "form", new { book = "flyers", level = "X", cost = 20, form = 2 }));
        // A book without costs reads none, and prices its program at cost 0.
        var cards = Call(host, "form", new { book = "cards", level = "Z", form = 0 })["result"]!["cells"]!.AsArray();
        // Each cell is an array whose fourth item is a set of flags, and only cells with bit 4 set
        // are kept.
        Assert.Equal(new[] { "$48.00", "2" }, cards.Where(c => ((int)c![3]! & 4) != 0).Select(c => (string)c![2]!));
    }
}
