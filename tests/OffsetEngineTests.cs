/*
 * Checks OffsetEngine's arithmetic on the shipped offset tables. It covers rounding, the
 * paper-cost list, worked prices, interpolation and extrapolation in quantity, the four-pass
 * columns, the several-up column and the crash minimum.
 */
using Xunit;
using static Nortalix.Pricing.Tests.Guide;

namespace Nortalix.Pricing.Tests;

public class OffsetEngineTests
{
    static double OnePass(TableParams table, double q) => OffsetEngine.PriceRow(table, Level.X, 30, q).OnePass;

    [Fact]
    public void RoundHalvesAwayFromZero()
    {
        // 0.125 and 0.0625 are exact in binary, so these are true ties, and each rounds away from
        // zero.
        Assert.Equal(0.13, OffsetEngine.Round(0.125, 2));
        Assert.Equal(-0.13, OffsetEngine.Round(-0.125, 2));
        Assert.Equal(0.063, OffsetEngine.Round(0.0625, 3));
        Assert.Equal(0.13, OffsetEngine.Round(0.125, 0));
    }

    [Fact]
    public void PaperCostChoicesSortTheCostsAndPutOneZeroLast()
    {
        var table = new TableParams { PaperCosts = [3, 0, 1, 0], ExtraPaperCosts = [3, 0, 2] };
        // The two lists merge, repeats drop, the zeros collapse to one, and 1, 2 and 3 sort ahead
        // of that zero.
        Assert.Equal(new[] { 1.0, 2, 3, 0 }, OffsetEngine.PaperCostChoices(table));
    }

    [Fact]
    public void PriceRowValuesWorkedByHand()
    {
        // 1,000 sheets at 20: paper 21.20 after 6% spoilage, 31.80 with 50% markup; press
        // 1000 / 6000 h at 60 / 0.70; setup 5.50 + 6 + 15. Cost 72.59 takes the 55% markup.
        Assert.Equal(112.51, OffsetEngine.PriceRow(Offset().Tables[0].Params, Level.X, 20, 1000).OnePass);
        // 500 two-part sets at 30: 1,150 sheets of paper, 37.26 after 8% spoilage, 57.75 with 55%;
        // press 1000 / 5000 h at 66 / 0.65; setup 12.60 + 11 + 22. Cost 123.66 takes the 55% markup,
        // and so does the cutting, 3 + 0.50 a thousand sheets.
        Assert.Equal(197.10, OffsetEngine.PriceRow(Offset().Tables[1].Params, Level.X, 30, 500).OnePass);
    }

    [Theory]
    [InlineData(0, 25000)]
    [InlineData(1, 20000)]
    public void PricesBetweenBreakpointsInterpolateAndBeyondTheCapExtrapolate(int index, double cap)
    {
        var table = Offset().Tables[index].Params;
        // 750 lies halfway between 500 and 1,000, so its price is their mean, within a cent of
        // rounding.
        Assert.Equal((OnePass(table, 500) + OnePass(table, 1000)) / 2, OnePass(table, 750), 0.011);
        var slope = (OnePass(table, cap) - OnePass(table, 10000)) / (cap - 10000);
        // Past the cap, 2,000 more sheets add 2,000 times the slope from 10,000 to the cap.
        Assert.Equal(OnePass(table, cap) + 2000 * slope, OnePass(table, cap + 2000), 0.012);
    }

    [Fact]
    public void NoAdditionalSheetsPricesTheCloserAsItsOwnRun()
    {
        var data = Offset();
        var one = OffsetEngine.PriceRow(data.Tables[0].Params, Level.Y, 30, 5000);
        Assert.Equal(OffsetEngine.Round(one.OnePass + one.AddReg * 3, 2), one.FourReg);
        Assert.Equal(OffsetEngine.Round(one.AddClo * 3 + one.OnePass, 2), one.FourClo);
        var two = OffsetEngine.PriceRow(data.Tables[1].Params, Level.Y, 30, 5000);
        // For the two-part table, AddClo is AddReg less 9, and both four-pass columns build on
        // TwoReg plus two AddReg.
        Assert.Equal(OffsetEngine.Round(two.AddReg - 9, 2), two.AddClo);
        Assert.Equal(OffsetEngine.Round(two.TwoReg + 2 * two.AddReg, 2), two.FourReg);
        Assert.Equal(OffsetEngine.Round(two.TwoReg + 2 * two.AddReg, 2), two.FourClo);
    }

    [Fact]
    public void SeveralUpAddsItsUpCostAndAtLeastThreeToCut()
    {
        var table = Offset().Tables[0].Params;
        // 2-up at X: set-up 4, and cutting 1 a thousand sheets, at least 3.
        Assert.Equal(OffsetEngine.Round(OnePass(table, 50) + 4 + 3, 2), OffsetEngine.PriceRow(table, Level.X, 30, 100).TwoOn1);
        // 10,001 halves to 5,000.5, which rounds up to 5,001 sheets. Their cutting at 1 a thousand
        // comes to 5.001, above the minimum of 3.
        Assert.Equal(OffsetEngine.Round(OnePass(table, 5001) + 4 + 5.001, 2), OffsetEngine.PriceRow(table, Level.X, 30, 10001).TwoOn1);
    }

    [Fact]
    public void CrashNumberingNeverGoesBelowItsMinimum()
    {
        // At a quantity of 100 the floor of 25 applies.
        Assert.Equal(25, OffsetEngine.CrashNumbering(Offset().Crash[0], 100));
    }
}
