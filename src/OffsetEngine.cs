using System;
using System.Collections.Generic;

namespace Nortalix.Pricing;

public sealed class Plate
{
    public double Cost, Spoil, Setup;
}

/// <summary>
/// The parameters of one press table, as consumed by <see cref="OffsetEngine"/>.
/// </summary>
public sealed class TableParams
{
    public int Id;
    public string Name, Size;
    public double Iph;
    public double Psu;
    /// <summary>
    /// Parts above one switch pricing to the 20,000 run cap and multiply run quantities by the part
    /// count to get sheets.
    /// </summary>
    public int Parts = 1;
    public double RegPen;
    /// <summary>
    /// One hourly rate per price level, indexed by the level's integer value.
    /// </summary>
    public double[] Bhr = new double[3];
    public double[] Spoil;
    public double[] Overcap;
    public double[] PaperMu;
    public int Plates = 1;
    public Plate Plate = new();
    public double[] Tcm;
    public double AdditionalSheets;
    /// <summary>
    /// Indexed by price level. Each inner array holds the 1-up to 4-up costs in slots 0 to 3.
    /// </summary>
    public double[][] UpSet = new double[3][];
    public double[][] UpCut = new double[3][];
    public double[] PaperCosts;
    public double[] ExtraPaperCosts = new double[0];
}

/// <summary>The parameters of the off-line numbering ("crash") run.</summary>
public sealed class CrashParams
{
    public double Setup, Per100, Minimum;
}

/// <summary>One quantity row of the price schedule.</summary>
public sealed class PriceRow
{
    public double OnePass, TwoReg, AddReg, AddClo, FourReg, FourClo, EstStd;
    public double TwoOn1, TwoOn2, ThreeOn1, ThreeOn2, FourOn1, FourOn2;

    public double[] ToArray() => new[] { OnePass, TwoReg, AddReg, AddClo, FourReg, FourClo, EstStd,
                                         TwoOn1, TwoOn2, ThreeOn1, ThreeOn2, FourOn1, FourOn2 };
}

public sealed class StandardRow
{
    public double Quantity, FirstEstimating, FirstProduction, AdditionalEstimating, AdditionalProduction;
}

public sealed class Standards
{
    public double PressSetup, PlateSetup;
    public int Plates;
    public double Iph, ProductionFactor, AdditionalSheets;
    public List<StandardRow> Rows = new();
}

/// <summary>
/// The offset quoting engine: prices schedule rows from a press table, a price level and the
/// paper cost per thousand, with a run cap of 20,000 when the table has several parts and
/// 25,000 otherwise.
/// </summary>
public static class OffsetEngine
{
    public const double ProductionFactor = 0.75;

    // Schedule quantities of the estimating-standards block.
    private static readonly double[] StandardQuantities = {
        100, 200, 300, 400, 500, 600, 700, 800, 900,
        1000, 1250, 1500, 1750, 2000, 3000, 4000, 5000, 6000, 7000, 8000, 9000,
        10000, 11000, 12000, 13000, 14000, 15000, 17500, 20000, 25000, 30000, 35000,
        40000, 45000, 50000, 60000, 70000, 80000, 90000, 100000 };
    /// <summary>
    /// Exact breakpoints are priced directly and quantities between them are interpolated. The last
    /// entry is the run cap.
    /// </summary>
    private static readonly int[] Breaks = { 50, 100, 500, 1000, 5000, 10000, 25000 };
    private static readonly int[] CarbonBreaks = { 50, 100, 500, 1000, 5000, 10000, 20000 };
    private static readonly double[] SpoilEdges = { 100, 500, 1000, 5000, 10000 };
    /// <summary>
    /// These sit one above the spoilage edges, so 100 sheets takes the second spoilage band but the
    /// first overhead band.
    /// </summary>
    private static readonly double[] OverheadEdges = { 101, 501, 1001, 5001, 10001 };

    // ---- public surface -------------------------------------------------

    /// <summary>
    /// The candidate paper costs for a table: the distinct non-zero costs in ascending order,
    /// followed by a 0.00 entry when the base list holds a zero.
    /// </summary>
    public static double[] PaperCostChoices(TableParams T)
    {
        var set = new SortedSet<double>();
        bool hasZero = false;
        // Zeros in the base list become a single trailing 0 entry, and zeros in the extra list are
        // dropped. Base {3, 0, 1} with extra {3} gives {1, 3, 0}.
        foreach (var c in T.PaperCosts) if (c == 0) hasZero = true; else set.Add(c);
        foreach (var c in T.ExtraPaperCosts) if (c != 0) set.Add(c);
        var outArr = new List<double>(set);
        if (hasZero) outArr.Add(0);
        return outArr.ToArray();
    }

    /// <summary>
    /// The estimating standards block for one table: press setup, total plate setup, plate
    /// count, impressions per hour, the production factor and the additional sheets, then one
    /// row per schedule quantity with first and additional estimating hours and their
    /// production values at the production factor, each rounded to three decimals.
    /// </summary>
    public static Standards StandardsFor(TableParams T)
    {
        var totalPlateSetup = T.Plate.Setup * T.Plates;
        var s = new Standards {
            PressSetup = T.Psu,
            PlateSetup = totalPlateSetup,
            Plates = T.Plates,
            Iph = T.Iph,
            ProductionFactor = ProductionFactor,
            AdditionalSheets = T.AdditionalSheets,
        };

        foreach (var qty in StandardQuantities)
        {
            // Running time in minutes, then /60 to hours.
            double runH = qty / (T.Iph / 60.0);
            // With Iph 6,000 and 1,000 sheets the run is 10 minutes. Setups are in minutes too, so
            // the estimate is (10 + Psu + plate setup) / 60 hours.
            double estH = (runH + T.Psu + totalPlateSetup) / 60.0;
            // Additional-run hours leave out press setup but keep plate setup.
            double runHP = (runH + totalPlateSetup) / 60.0;
            // Settle clears binary noise near a half at the third decimal so the round does not
            // fall the wrong way.
            s.Rows.Add(new StandardRow {
                Quantity = qty,
                FirstEstimating = Round(estH, 3),
                FirstProduction = Round(Settle(estH * ProductionFactor),3),
                AdditionalEstimating = Round(runHP, 3),
                AdditionalProduction = Round(Settle(runHP * ProductionFactor), 3),
            });
        }
        return s;
    }

    /// <summary>The price schedule row for one quantity.</summary>
    public static PriceRow PriceRow(TableParams T, Level level, double cpm, double q)
    {
        var C = NewCtx(T, level, cpm);
        var row = new PriceRow();
        row.OnePass = Round(Calc(q, 1, 0, 1, C), 2);
        row.TwoReg = Round(Calc(q, 2, 0, 1, C), 2);
        // Taken from the already rounded columns, so the row adds up to the cent.
        row.AddReg = Round(row.TwoReg - row.OnePass, 2);
        // Without additional sheets the closer is priced as its own run. Otherwise the closer and
        // four-pass columns derive from the two-pass figures.
        if (T.AdditionalSheets == 0)
        {
            row.AddClo = Round(Calc(q, 1, 1, 1, C) - row.OnePass, 2);
            row.FourReg = Round(row.OnePass + row.AddReg * 3, 2);
            row.FourClo = Round(row.AddClo * 3 + row.OnePass, 2);
        }
        else
        {
            row.AddClo = Round(row.AddReg - 9, 2);
            row.FourReg = Round(row.TwoReg + 2 * row.AddReg, 2);
            row.FourClo = Math.Abs(Round(row.TwoReg + 2 * row.AddReg, 2));
        }
        row.EstStd = EstimatingStandard(q, T);
        row.TwoOn1 = Round(Calc(q, 1, 0, 2, C), 2);
        row.TwoOn2 = Round(Calc(q, 2, 0, 2, C), 2);
        row.ThreeOn1 = Round(Calc(q, 1, 0, 3, C), 2);
        row.ThreeOn2 = Round(Calc(q, 2, 0, 3, C), 2);
        row.FourOn1 = Round(Calc(q, 1, 0, 4, C), 2);
        row.FourOn2 = Round(Calc(q, 2, 0, 4, C), 2);
        return row;
    }

    /// <summary>The additional-thousand row: each column at 25,000 less the same column at 24,000.</summary>
    public static PriceRow AdditionalThousand(TableParams T, Level level, double cpm)
    {
        // For a multi-part table both quantities lie beyond its 20,000 cap, so the difference
        // there is the extrapolated slope.
        var below = PriceRow(T, level, cpm, 24000);
        var atCap = PriceRow(T, level, cpm, 25000);
        return new PriceRow {
            OnePass = Round(atCap.OnePass - below.OnePass, 2),
            TwoReg = Round(atCap.TwoReg - below.TwoReg, 2),
            AddReg = Round(atCap.AddReg - below.AddReg, 2),
            AddClo = Round(atCap.AddClo - below.AddClo, 2),
            FourReg = Round(atCap.FourReg - below.FourReg, 2),
            FourClo = Round(atCap.FourClo - below.FourClo, 2),
            EstStd = Round(atCap.EstStd - below.EstStd, 3),
            TwoOn1 = Round(atCap.TwoOn1 - below.TwoOn1, 2),
            TwoOn2 = Round(atCap.TwoOn2 - below.TwoOn2, 2),
            ThreeOn1 = Round(atCap.ThreeOn1 - below.ThreeOn1, 2),
            ThreeOn2 = Round(atCap.ThreeOn2 - below.ThreeOn2, 2),
            FourOn1 = Round(atCap.FourOn1 - below.FourOn1, 2),
            FourOn2 = Round(atCap.FourOn2 - below.FourOn2, 2),
        };
    }

    /// <summary>The off-line numbering run: setup plus the per-hundred rate, never below the minimum.</summary>
    public static double CrashNumbering(CrashParams crash, double q)
        => Round(Math.Max(crash.Setup + q / 100 * crash.Per100, crash.Minimum), 2);

    /// <summary>
    /// The extra cost of a closer pass at <paramref name="q"/>; without a quantity, the
    /// per-thousand figure between 24,000 and 25,000.
    /// </summary>
    public static double CloseRegisterPass(TableParams T, Level level, double cpm, double? q)
    {
        var C = NewCtx(T, level, cpm);
        // Without a quantity the result is the closer cost of the thousand between 24,000 and
        // 25,000.
        if (q == null)
            return Round(CloseAt(25000, C) - CloseAt(24000, C), 2);
        return CloseAt(q.Value, C);
    }

    /// <summary>Removes floating-point noise below the ninth decimal before a three-decimal round.</summary>
    private static double Settle(double v) => Math.Round(v * 1e9) / 1e9;

    // ---- formatting & rounding helpers ----------------------------------

    /// <summary>
    /// Rounds half away from zero: to three decimals when <paramref name="dp"/> is 3,
    /// otherwise to two.
    /// </summary>
    public static double Round(double x, int dp)
    {
        double m = dp == 3 ? 1000 : 100;
        // Rounding the magnitude and restoring the sign rounds halves away from zero, so -0.125 at
        // two decimals gives -0.13. Any dp other than 3 gives two decimals.
        double v = Math.Floor(Math.Abs(x) * m + 0.5) / m;
        return x < 0 ? -v : v;
    }

    /// <summary>Ceiling of q; whole quantities stay as they are.</summary>
    private static double CeilInt(double q)
    {
        double r = Math.Truncate(q);
        // 12.3 becomes 13, and 12 stays 12.
        return q - r > 0 ? r + 1 : r;
    }

    // ---- table lookups & cost model ------------------------------------

    /// <summary>The table entry for the first edge the quantity falls below; the sixth entry past all edges.</summary>
    private static double ByQuantity(double q, double[] table, double[] edges)
    {
        for (int i = 0; i < edges.Length; i++)
            if (q < edges[i]) return table[i];
        // Tables need at least six entries. Below 100 takes entry 0, and 10,000 or more takes
        // entry 5.
        return table[5];
    }

    /// <summary>The table entry for the value band the amount falls in.</summary>
    private static double ByValue(double v, double[] table)
    {
        // Seven bands: 50 or less, including zero and negatives, takes entry 0, and 700 or more
        // takes entry 6.
        if (v > 50 && v < 100) return table[1];
        if (v >= 100 && v < 150) return table[2];
        if (v >= 150 && v < 200) return table[3];
        if (v >= 200 && v < 500) return table[4];
        if (v >= 500 && v < 700) return table[5];
        if (v >= 700) return table[6];
        return table[0];
    }

    private static double PaperMarkupPct(double v, TableParams T)
        => v != 0 ? ByValue(v, T.PaperMu) : 0;

    /// <summary>
    /// Linear interpolation between two points. Once a second markup factor is known, the
    /// markup factor is interpolated along the same fraction.
    /// </summary>
    private static double Interpol(double q, double low, double high, double lowV, double highV, State S)
    {
        double fraction = (q - low) / (high - low);
        // With a first markup of 1.4, a latest of 1.2 and a fraction of 0.25, the interpolated
        // markup is 1.35.
        if (S.LatestMarkup != 0) S.InterpolatedMarkup = S.FirstMarkup - (S.FirstMarkup - S.LatestMarkup) * fraction;
        return lowV + fraction * (highV - lowV);
    }

    /// <summary>The slope between two priced quantities, per thousand.</summary>
    private static double AddlPerM(double v1, double v2, double q1, double q2)
        => (v2 - v1) / (q2 - q1) * 1000;

    /// <summary>Plate cost plus plate and press setup time at the hourly rate.</summary>
    private static double SetupCost(Ctx C)
    {
        var t = C.T;
        // Plate spoil is a multiplier, not a percentage: cost 5, two plates and spoil 1.1 give 11.
        // Setup minutes are turned into hours at the hourly rate.
        return t.Plate.Cost * t.Plates * t.Plate.Spoil
             + t.Plate.Setup * t.Plates / 60 * C.Bhr
             + t.Psu / 60 * C.Bhr;
    }

    /// <summary>Paper for <paramref name="q"/> sheets with spoilage and paper markup.</summary>
    private static double PaperMarkedUp(double q, Ctx C)
    {
        // Spoilage is banded by sheet count, and the paper markup by the resulting paper value.
        double cpm = C.Cpm == 0 ? 1 : C.Cpm;
        double paper = q / 1000 * cpm * (1 + ByQuantity(q, C.T.Spoil, SpoilEdges) / 100);
        return paper * (1 + PaperMarkupPct(paper, C.T) / 100);
    }

    /// <summary>
    /// The price of one pass: marked-up paper, press time at the hourly rate over the
    /// overhead percentage, and setup, all times the total-cost markup. The first markup
    /// factor met is kept in FirstMarkup, later ones in LatestMarkup.
    /// </summary>
    private static double CalcRet(double q, Ctx C, State S)
    {
        var t = C.T;
        double cpm = C.Cpm == 0 ? 1 : C.Cpm;
        // Additional sheets are bought on every pass but do not move the spoilage band.
        double paper = (q + t.AdditionalSheets) / 1000 * cpm * (1 + ByQuantity(q, t.Spoil, SpoilEdges) / 100);
        // The overhead percentage divides the rate, so at 80 the hour is charged at rate / 0.8.
        double press = q / t.Iph * (C.Bhr / (ByQuantity(q, t.Overcap, OverheadEdges) / 100));
        double cost = paper * (1 + PaperMarkupPct(paper, t) / 100) + press + SetupCost(C);
        double markup = 1 + ByValue(cost, t.Tcm) / 100;
        // FirstMarkup keeps the first markup met. LatestMarkup is overwritten by every later one, so
        // it holds the most recent.
        if (S.FirstMarkup == 0) S.FirstMarkup = markup;
        else S.LatestMarkup = markup;
        return cost * markup;
    }

    /// <summary>
    /// Prices a quantity along the tier chain: exact breakpoints and runs under 50 are priced
    /// directly, runs between two breakpoints are interpolated, and runs beyond the cap are
    /// extrapolated per thousand. The bracketing pair and its prices are kept in the state.
    /// </summary>
    private static double ProcRange(double qIn, Ctx C, State S)
    {
        int parts = C.T.Parts > 0 ? C.T.Parts : 1;
        // Fractional quantities are rounded up before the breakpoint test.
        double inQ = CeilInt(qIn);
        bool carbon = parts > 1;
        double high = carbon ? 20000 : 25000;

        if (Array.IndexOf(carbon ? CarbonBreaks : Breaks, (int)inQ) >= 0 || inQ < 50)
            return CalcRet(inQ * parts, C, S);

        if (inQ > high)
        {
            // Beyond the run cap: the cap price plus the per-thousand slope of the last
            // thousand below the cap.
            double low = high - 1000;
            // At the 25,000 cap the slope per thousand comes out as (cap price - price at 10,000)
            // / 15. With 600 and 900 that is 20 per thousand, so 27,000 prices at 940.
            double lowV = CalcRet(10000 * parts, C, S);
            double cap = CalcRet(high * parts, C, S);
            double interp = Interpol(low, 10000, high, lowV, cap, S);
            double top = CalcRet(high * parts, C, S);
            return (inQ - high) / 1000 * AddlPerM(interp, top, low, high) + top;
        }

        double[] edges = { 50, 100, 500, 1000, 5000, 10000, high };
        for (int i = 0; i < edges.Length - 1; i++)
        {
            if (inQ > edges[i] && inQ < edges[i + 1])
            {
                // The bracketing pair is kept for TwoPass and for the cutting cost in PrtCalc.
                S.LowQuantity = edges[i];
                S.HighQuantity = edges[i + 1];
                S.LowPrice = CalcRet(edges[i] * parts, C, S);
                S.HighPrice = CalcRet(edges[i + 1] * parts, C, S);
                return Interpol(inQ, edges[i], edges[i + 1], S.LowPrice, S.HighPrice, S);
            }
        }
        return 0;
    }

    /// <summary>
    /// Prices two regular passes: twice the one-pass price less the paper, which is bought
    /// only once.
    /// </summary>
    private static double TwoPass(double onePass, double q, Ctx C, State S)
    {
        int parts = C.T.Parts;
        if (parts > 1)
        {
            // Several parts: when the tier chain interpolated, the pair prices are turned into
            // two-pass prices and interpolated again.
            if (S.LowQuantity != 0)
            {
                // LowQuantity is set only when ProcRange interpolated. Each pair price is doubled less
                // one set of paper before interpolating again.
                S.LowPrice = S.LowPrice * 2 - PaperMarkedUp(S.LowQuantity * parts, C);
                S.HighPrice = S.HighPrice * 2 - PaperMarkedUp(S.HighQuantity * parts, C);
                // Divided back by parts because the pair quantities are runs, not sheets.
                return Interpol(q / parts, S.LowQuantity, S.HighQuantity, S.LowPrice, S.HighPrice, S);
            }
            return 2 * onePass - PaperMarkedUp(q, C);
        }

        // The paper removed follows the same breakpoints and interpolation as the price, so the
        // deduction matches what the price contains.
        int inQ = (int)Math.Truncate(q);
        if (Array.IndexOf(Breaks, inQ) >= 0 || q < 50)
            return 2 * onePass - PaperMarkedUp(q, C);

        if (q > 25000)
        {
            double r1 = PaperMarkedUp(25000, C);
            double r1i = Interpol(q, 10000, 25000, PaperMarkedUp(10000, C), r1, S);
            double r2 = 2 * onePass - r1i;
            double r3 = 2 * onePass - r1;
            return (q - 25000) / 1000 * AddlPerM(r2, r3, 10000, 25000) + r3;
        }

        for (int i = 0; i < Breaks.Length - 1; i++)
            if (q > Breaks[i] && q < Breaks[i + 1])
                return 2 * onePass - Interpol(q, Breaks[i], Breaks[i + 1], PaperMarkedUp(Breaks[i], C), PaperMarkedUp(Breaks[i + 1], C), S);
        return 2 * onePass;
    }

    /// <summary>
    /// Prices a run with the given number of regular passes and closer passes; with
    /// <paramref name="pps"/> above one the run is printed several up and the up cost is added.
    /// </summary>
    private static double PrtCalc(double qIn, int reg, int closer, int pps, Ctx C, State S)
    {
        TableParams t = C.T;
        int parts = t.Parts > 0 ? t.Parts : 1;
        double[] up = t.UpSet[C.Level];
        double[] upc = t.UpCut[C.Level];

        // Several-up divides the run and rounds up, so 1,001 at 2-up prints 501 sheets.
        double inQ = pps > 1 ? Math.Ceiling(qIn / pps) : qIn;
        double q = ProcRange(inQ, C, S);
        if (parts > 1)
        {
            // Several parts: the set-up and per-thousand cutting cost, marked up, on the run
            // and on the bracketing pair.
            if (S.InterpolatedMarkup == 0) S.InterpolatedMarkup = S.FirstMarkup;
            // The run's cutting cost takes the interpolated markup when one exists, else the first
            // markup. The ends of the pair take the markups met when they were priced.
            q += (up[0] + upc[0] * (inQ * parts / 1000)) * S.InterpolatedMarkup;
            S.LowPrice += (up[0] + upc[0] * (S.LowQuantity * parts / 1000)) * S.FirstMarkup;
            S.HighPrice += (up[0] + upc[0] * (S.HighQuantity * parts / 1000)) * S.LatestMarkup;
        }

        double r = 0, c = 0;
        if (reg == 2) r = TwoPass(q, inQ * parts, C, S);
        else if (reg > 2)
        {
            // Every pass after the first costs what the second pass adds.
            double regularPass = TwoPass(q, inQ * parts, C, S);
            // Three regular passes cost q + 2 × (two-pass price - q).
            r = q + (reg - 1) * (regularPass - q);
        }

        if (closer > 0)
        {
            double diff = TwoPass(q, inQ * parts, C, S) - q;
            // Each closer pass carries the registration penalty and its own setup.
            c = closer * (diff * (1 + t.RegPen / 100) + SetupCost(C));
        }

        // r stays zero for a single regular pass, leaving the one-pass price.
        q = (r != 0 ? r : q) + c;

        if (pps > 1)
        {
            // Above 4-up the 4-up slot is reused and scaled by ups / 4, so 6-up pays 1.5 times.
            int slot = Math.Min(pps, 4) - 1;
            double upCost = up[slot];
            double upCut = upc[slot];
            double upScale = pps >= 4 ? pps / 4.0 : 1;
            // The cutting charge is at least 3. A non-positive result keeps the unadjusted price.
            double upPrice = Round(q, 2) + upCost * upScale + Math.Max(upCut * upScale * (inQ * parts / 1000), 3);
            if (upPrice > 0) q = upPrice;
        }

        return Round(q, 2);
    }

    /// <summary>
    /// Prices a quantity. Runs with more than one regular pass or with closer passes beyond
    /// the cap are extrapolated along the line through 10,000 and the cap.
    /// </summary>
    private static double Calc(double q, int reg, int closer, int pps, Ctx C)
    {
        var S = new State();
        int parts = C.T.Parts > 0 ? C.T.Parts : 1;
        // Beyond 20,000 for multi-part tables, or 25,000 otherwise, multi-pass and closer
        // prices extend the line through the prices at 10,000 and that threshold. Both PrtCalc
        // calls share one State, so the second starts with the values the first left.
        double cap = parts > 1 ? 20000 : 25000;
        if ((reg > 1 || closer > 0) && q > cap)
        {
            double at10000 = PrtCalc(10000, reg, closer, pps, C, S);
            double atCap = PrtCalc(cap, reg, closer, pps, C, S);
            return (atCap - at10000) / (cap - 10000) * (q - cap) + atCap;
        }
        return PrtCalc(q, reg, closer, pps, C, S);
    }

    /// <summary>Estimating hours for a quantity: running time plus press and plate setup, three decimals.</summary>
    private static double EstimatingStandard(double q, TableParams T)
    {
        int parts = T.Parts > 0 ? T.Parts : 1;
        // Sheets are rounded half up, then timed with the same hours formula as the estimating
        // rows.
        double sheets = Math.Floor(q * parts + 0.5);
        return Round((sheets / (T.Iph / 60) + T.Psu + T.Plate.Setup * T.Plates) / 60, 3);
    }

    /// <summary>
    /// A zero paper cost is priced as 1 per thousand. The level indexes Bhr, UpSet and UpCut.
    /// </summary>
    private static Ctx NewCtx(TableParams T, Level level, double cpm)
        => new Ctx { T = T, Level = (int)level, Bhr = T.Bhr[(int)level], Cpm = cpm == 0 ? 1 : cpm };

    /// <summary>One pass with a closer less one pass without, each rounded to cents.</summary>
    private static double CloseAt(double quantity, Ctx C)
        => Round(Round(Calc(quantity, 1, 1, 1, C), 2) - Round(Calc(quantity, 1, 0, 1, C), 2), 2);

    /// <summary>The intermediate values carried through one pricing call.</summary>
    private sealed class State
    {
        /// <summary>
        /// A fresh State is created per Calc. LowPrice/HighPrice and LowQuantity/HighQuantity are
        /// the prices and quantities of the bracketing pair.
        /// </summary>
        public double FirstMarkup, LatestMarkup, InterpolatedMarkup, LowPrice, HighPrice, LowQuantity, HighQuantity;
    }

    /// <summary>The table, price level, hourly rate and paper cost of one pricing request.</summary>
    private sealed class Ctx
    {
        public TableParams T;
        public int Level;
        public double Bhr, Cpm;
    }
}
