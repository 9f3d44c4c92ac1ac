/*
 * Loads the Digital guide's pricing data from JSON into books, variants and form layouts, then
 * renders one form of one book for a chosen level, paper cost and year as text cells. Load reads
 * the JSON in a single pass, building each book's cost list, per-level lookup tables and variants.
 * While doing so it counts figure cells across a variant's forms, so each layout records how many
 * figures come before it. Render picks the cost sheet nearest the requested cost, uses level and
 * sheet to choose a variant and a format string, runs the variant's program through DigitalEngine,
 * and gives each figure cell the next format character. Show turns a value and a one-character
 * format code into printed text.
 */
using System.IO;
using System.Text.Json;

namespace Nortalix.Pricing;

public sealed class DigitalLayoutCell
{
    /// <summary>
    /// Kind codes come from a cell's third JSON entry; only Number and Step cells are figures and
    /// consume a format character in Render.
    /// </summary>
    public const int Text = 0, Number = 1, Step = 2, LevelLabel = 3, CostLabel = 4;
    public int Col, Row, Kind;
    public double Value;
    public string Words = "";
    /// <summary>
    /// For a Step cell, the index into the array DigitalEngine.Run returns; that step's value is
    /// what the cell shows.
    /// </summary>
    public int StepIndex;
    public bool Bold;
    public bool IsFigure => Kind == Number || Kind == Step;
}

public sealed class DigitalFormLayout
{
    /// <summary>
    /// The bounds come from a four-number "area" array in the order first column, first row, last
    /// column, last row. FiguresBefore counts the figure cells in earlier forms of the same
    /// variant, so Render starts reading the format string at this form's offset.
    /// </summary>
    public int FirstCol, FirstRow, LastCol, LastRow, FiguresBefore;
    public List<DigitalLayoutCell> Cells = new();
}

public sealed class DigitalVariant
{
    public DigitalProgram Program = new();
    public List<DigitalFormLayout> Forms = new();
}

public sealed class DigitalBook
{
    public string Id = "", Name = "", Title = "";
    public double[] Costs = Array.Empty<double>();
    public List<DigitalVariant> Variants = new();
    /// <summary>
    /// Indexed as [level][sheet], with level 0 to 2 and sheet from SheetFor, giving an index into
    /// Variants; Load replaces this default array with what the JSON holds.
    /// </summary>
    public int[][] VariantOf = new int[3][];
    public bool HasCost;
    public string[] Formats = Array.Empty<string>();
    /// <summary>
    /// Same [level][sheet] shape as VariantOf but indexes Formats; Render reads one character per
    /// figure cell, counted across all of a variant's forms.
    /// </summary>
    public int[][] FormatOf = new int[3][];
    /// <summary>
    /// Returns the index of the entry in Costs closest to the given cost; a tie keeps the earlier
    /// index because only a strictly smaller distance replaces it. Example: Costs {0, 50, 100} and
    /// cost 75 give 1, since 100's distance of 25 does not beat 25. An empty Costs still yields 0.
    /// </summary>
    public int SheetFor(double cost)
    {
        var index = 0;
        for (var i = 1; i < Costs.Length; i++)
            if (Math.Abs(Costs[i] - cost) < Math.Abs(Costs[index] - cost)) index = i;
        return index;
    }
}

public sealed class DigitalShown
{
    public int Col, Row;
    public string Text = "";
    public bool Bold, Money, Figure;
    /// <summary>
    /// Format character later passed to Show; Render marks digits '0' to '9' as money.
    /// </summary>
    public char Format;
    public bool Label;
}

/// <summary>
/// Everything an editor run produced for the Digital guide.
/// One variant stands for every column that prices the same way, and a figure that
/// depends on the price level is one program choosing between that level's own inputs.
/// </summary>
public sealed class DigitalData
{
    public int GuideYear;
    public double Growth = 1.0;
    public List<DigitalBook> Books = new();

    public static DigitalData Load(Stream json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Rejects a file whose "product" is not "digital" before reading anything else.
        if (root.GetProperty("product").GetString() != "digital")
            throw new InvalidDataException("This is not the Digital guide's data.");
        var data = new DigitalData { GuideYear = root.GetProperty("guideYear").GetInt32() };
        // growth is optional and stays 1.0 when absent.
        if (root.TryGetProperty("growth", out var growth)) data.Growth = growth.GetDouble();
        foreach (var bookElement in root.GetProperty("books").EnumerateArray())
        {
            var book = new DigitalBook
            {
                Id = bookElement.GetProperty("id").GetString()!,
                Name = bookElement.GetProperty("name").GetString()!,
                Title = bookElement.GetProperty("title").GetString()!,
                HasCost = bookElement.GetProperty("hasCost").GetBoolean(),
                Costs = Doubles(bookElement.GetProperty("costs")),
                VariantOf = Lists(bookElement.GetProperty("variantOf")),
                FormatOf = Lists(bookElement.GetProperty("formatOf")),
                Formats = (from f in bookElement.GetProperty("formats").EnumerateArray() select f.GetString()!).ToArray()
            };
            foreach (var variantElement in bookElement.GetProperty("variants").EnumerateArray())
            {
                var variant = new DigitalVariant();
                variant.Program.Code = Ints(variantElement.GetProperty("code"));
                variant.Program.Consts = Doubles(variantElement.GetProperty("consts"));
                // Runs across all forms of this variant and is not reset per form, so each
                // layout's FiguresBefore is its offset into the format string.
                var figures = 0;
                foreach (var formElement in variantElement.GetProperty("forms").EnumerateArray())
                {
                    var area = Ints(formElement.GetProperty("area"));
                    var layout = new DigitalFormLayout
                        { FirstCol = area[0], FirstRow = area[1], LastCol = area[2], LastRow = area[3], FiguresBefore = figures };
                    foreach (var cell in formElement.GetProperty("cells").EnumerateArray())
                    {
                        // Each cell is a five-entry array: column, row, kind, payload and bold
                        // flag, where any non-zero flag means bold.
                        var item = new DigitalLayoutCell
                        {
                            Col = cell[0].GetInt32(),
                            Row = cell[1].GetInt32(),
                            Kind = cell[2].GetInt32(),
                            Bold = cell[4].GetInt32() != 0
                        };
                        // The payload's type depends on kind: text, number or step index. Label
                        // kinds leave it unread.
                        if (item.Kind == DigitalLayoutCell.Text) item.Words = cell[3].GetString()!;
                        else if (item.Kind == DigitalLayoutCell.Number) item.Value = cell[3].GetDouble();
                        else if (item.Kind == DigitalLayoutCell.Step) item.StepIndex = cell[3].GetInt32();
                        if (item.IsFigure) figures++;
                        layout.Cells.Add(item);
                    }
                    variant.Forms.Add(layout);
                }
                book.Variants.Add(variant);
            }
            data.Books.Add(book);
        }
        return data;
    }

    private static double[] Doubles(JsonElement element)
    {
        var values = new double[element.GetArrayLength()];
        var i = 0;
        foreach (var item in element.EnumerateArray()) values[i++] = item.GetDouble();
        return values;
    }

    private static int[] Ints(JsonElement element)
    {
        var values = new int[element.GetArrayLength()];
        var i = 0;
        foreach (var item in element.EnumerateArray()) values[i++] = item.GetInt32();
        return values;
    }

    private static int[][] Lists(JsonElement element)
    {
        var values = new int[element.GetArrayLength()][];
        var i = 0;
        foreach (var item in element.EnumerateArray()) values[i++] = Ints(item);
        return values;
    }

    /// <summary>
    /// Counts only the first variant's forms; a book with no variants makes this throw.
    /// </summary>
    public static int FormCount(DigitalBook book) => book.Variants[0].Forms.Count;

    /// <summary>
    /// One form's shape filled for one level, paper cost and year - what the copy
    /// program writes into the columns of the sheet.
    /// </summary>
    public static List<DigitalShown> Render(DigitalBook book, int level, double cost, int form, int year,
        double growth = 1.0, bool cents = false)
    {
        if (level < 0 || level > 2) throw new ArgumentException("Unknown price level.");
        var sheet = book.SheetFor(cost);
        // The level and the nearest sheet together choose the variant, and the form index is
        // checked against that variant's own form list.
        var variant = book.Variants[book.VariantOf[level][sheet]];
        if (form < 0 || form >= variant.Forms.Count) throw new ArgumentException("Unknown form.");
        var formats = book.Formats[book.FormatOf[level][sheet]];
        var layout = variant.Forms[form];
        // A book without a cost runs its program with cost 0, while a CostLabel cell still prints
        // the cost that was passed in.
        var values = DigitalEngine.Run(variant.Program, level, book.HasCost ? cost : 0, year, growth);
        var shown = new List<DigitalShown>(layout.Cells.Count);
        // Starts at this form's offset into the format string and advances once per figure cell.
        var figures = layout.FiguresBefore;
        foreach (var cell in layout.Cells)
        {
            var output = new DigitalShown { Col = cell.Col, Row = cell.Row, Bold = cell.Bold };
            switch (cell.Kind)
            {
                case DigitalLayoutCell.Text:
                    output.Text = cell.Words;
                    break;
                case DigitalLayoutCell.LevelLabel:
                    output.Text = level switch { 0 => "X", 1 => "Y", _ => "Z" };
                    output.Label = true;
                    break;
                case DigitalLayoutCell.CostLabel:
                    // Zero prints as "ZERO"; other costs print with up to two decimals and no
                    // separators, so 1234.567 becomes "1234.57".
                    output.Text = cost == 0 ? "ZERO" : cost.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    output.Label = true;
                    break;
                default:
                    var format = formats[figures++];
                    // With cents on, money formats with zero or one decimal are widened to two
                    // decimals.
                    if (cents && (format == '0' || format == '1')) format = '2';
                    output.Figure = true;
                    output.Format = format;
                    output.Money = format >= '0' && format <= '9';
                    output.Text = Show(cell.Kind == DigitalLayoutCell.Step ? values[cell.StepIndex] : cell.Value, format);
                    break;
            }
            shown.Add(output);
        }
        return shown;
    }

    /// <summary>
    /// How one computed value is written into its column.
    /// </summary>
    public static string Show(double value, char code)
    {
        // Digit codes are money with that many decimals, thousands separators and parentheses for
        // negatives: -1234.5 with code '2' gives "($1,234.50)".
        if (code >= '0' && code <= '9')
        {
            var decimals = code - '0';
            var rounded = Rounded(value, decimals);
            var figure = Math.Abs(rounded).ToString("#,##0" + (decimals > 0 ? "." + new string('0', decimals) : ""),
                System.Globalization.CultureInfo.InvariantCulture);
            return rounded < 0 ? "($" + figure + ")" : "$" + figure;
        }
        // 'c' is a whole number with separators; 'p' shows a fraction as a whole percent, so 0.125
        // gives "13%" because midpoints round away from zero.
        if (code == 'c') return Rounded(value, 0).ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture);
        if (code == 'p') return Rounded(value * 100, 0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        // Letters 'A' to 'J' give plain numbers with 0 to 9 decimals and no separators: 3.14159
        // with 'C' gives "3.14".
        if (code >= 'A' && code <= 'J')
        {
            var decimals = code - 'A';
            var picture = "0" + (decimals > 0 ? "." + new string('0', decimals) : "");
            return Rounded(value, decimals).ToString(picture, System.Globalization.CultureInfo.InvariantCulture);
        }
        // A strip rate comes out as a long float tail; nine decimals is far finer
        // than any rate printed here.
        if (value == Math.Floor(value) && Math.Abs(value) < 1e15)
            return value.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        // Any other code prints whole values without decimals and everything else rounded to nine
        // places with trailing zeros dropped.
        return ((double)Rounded(value, 9)).ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static decimal Rounded(double value, int decimals)
    {
        // First rounds to nine places in double, so float error cannot decide a midpoint, then
        // rounds exactly in decimal away from zero. Example: 2.675 is stored slightly below 2.675,
        // becomes 2.675 after the first step, and then 2.68 at two decimals. NaN, infinity or
        // values beyond decimal's range make the cast throw OverflowException.
        return Math.Round((decimal)Math.Round(value, 9), decimals, MidpointRounding.AwayFromZero);
    }
}
