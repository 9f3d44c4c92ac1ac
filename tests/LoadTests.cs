/*
 * Loads the shipped data after one edit, to check that loading fails outright rather than falling
 * back on defaults.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Nortalix.Pricing.Tests;

public class LoadTests
{
    /// <summary>
    /// Parses the shipped file, applies the edit to the tree and returns the result as a fresh
    /// UTF-8 stream.
    /// </summary>
    static Stream Without(string file, Action<JsonNode> change)
    {
        using var data = Guide.Data(file);
        var root = JsonNode.Parse(data)!;
        change(root);
        return new MemoryStream(Encoding.UTF8.GetBytes(root.ToJsonString()));
    }

    [Fact]
    public void AMissingPropertyFailsTheWholeLoad()
    {
        Assert.Throws<KeyNotFoundException>(() => PricingData.Load(Without("offset.json", r => r["tables"]![1]!.AsObject().Remove("iph"))));
        Assert.Throws<KeyNotFoundException>(() => PricingData.Load(Without("offset.json", r => r["crash"]!.AsObject().Remove("Z"))));
        Assert.Throws<KeyNotFoundException>(() => StaticPages.Load(Without("pages.json", r => r["pages"]![2]!.AsObject().Remove("subtitle"))));
    }

    [Fact]
    public void DigitalLoadRefusesAnotherGuidesData()
    {
        // Data whose product field names the other guide is refused.
        Assert.Throws<InvalidDataException>(() => DigitalData.Load(Without("digital.json", r => r["product"] = "offset")));
    }
}
