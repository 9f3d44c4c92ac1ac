/*
 * Checks parts of the digital guide directly, without a host: how a book picks its paper-cost
 * sheet, how Show formats a number by its one-letter code, how Render lays out a form's cells from
 * the shipped flyers book, and what DigitalEngine.Run returns for a small hand-built program.
 */
using Xunit;
using static Nortalix.Pricing.Tests.Guide;

namespace Nortalix.Pricing.Tests;

public class DigitalTests
{
    [Fact]
    public void SheetForTakesTheNearestCostAndTheLowerOnATie()
    {
        // 25 lies 25 from both 0 and 50, so the tie goes to index 0. 76 lies 24 from 100 and 26
        // from 50, so it takes index 2.
        var book = new DigitalBook { Costs = [0, 50, 100] };
        Assert.Equal((0, 2), (book.SheetFor(25), book.SheetFor(76)));
    }

    /// <summary>
    /// The double nearest 2.675 lies just under it, yet it still shows as $2.68. 0.1 + 0.2 is not
    /// exactly 0.3 as a double, but it shows as 0.3.
    /// </summary>
    [Theory]
    [InlineData(-1234.5, '2', "($1,234.50)")]
    [InlineData(2.675, '2', "$2.68")]
    [InlineData(12345.5, 'c', "12,346")]
    [InlineData(0.125, 'p', "13%")]
    [InlineData(3.14159, 'C', "3.14")]
    [InlineData(2.5, 'A', "3")]
    [InlineData(0.1 + 0.2, ' ', "0.3")]
    [InlineData(7, ' ', "7")]
    public void ShowWritesEachCode(double value, char code, string text)
    {
        Assert.Equal(text, DigitalData.Show(value, code));
    }

    [Fact]
    public void RenderPicksTheSheetAndReadsEachFormsFormats()
    {
        var flyers = Digital().Books[0];
        string[] Texts(double cost, int form, bool cents) =>
            DigitalData.Render(flyers, 0, cost, form, 2027, 1.05, cents).Select(c => c.Text).ToArray();
        // The second form reads formats from its FiguresBefore on: "Bp" of "20Bp".
        Assert.Equal(new[] { "Paper per 100", "5.0", "Growth", "105%" }, Texts(20, 1, false));
        // Cost 60 takes the second variant and formats "21Cp": (9 + 12) x 1.05.
        Assert.Equal(new[] { "$22.05", "$15.0" }, Texts(60, 0, false)[^3..].Where(t => t != "Setup"));
        // Passing true for cents gives the setup two decimals.
        Assert.Equal("$15.00", Texts(60, 0, true)[^1]);
        Assert.Equal("ZERO", Texts(0, 0, false)[2]);
    }

    [Fact]
    public void RunFollowsTheLevelComparisonsIfAndRoundUp()
    {
        var program = new DigitalProgram
        {
            Consts = [1, 2, 3, 2.3, 2.301, 2],
            Code = [1, 0, 1, 2,  0, 3, 0, 0,  0, 4, 0, 0,  0, 5, 0, 0,
                    10, 1, 2, 0,  11, 1, 2, 0,  12, 1, 1, 0,  13, 1, 2, 0,  14, 1, 1, 0,  15, 1, 1, 0,
                    16, 4, 1, 2,  16, 5, 1, 2,  17, 1, 3, 0,  17, 2, 3, 0,  8, 2, 0, 0,  17, 14, 3, 0],
        };
        Assert.Equal(new[] { 3, 2.3, 2.301, 2, 1, 0, 1, 0, 1, 0, 2.3, 2.301, 2.3, 2.31, -2.301, -2.31 },
            DigitalEngine.Run(program, 2, 0, 2027));
        Assert.Equal(1, DigitalEngine.Run(program, 0, 0, 2027)[0]);
        Assert.Throws<InvalidOperationException>(() => DigitalEngine.Run(new DigitalProgram { Code = [19, 0, 0, 0] }, 0, 0, 2027));
    }
}
