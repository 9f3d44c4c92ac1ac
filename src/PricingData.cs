/*
 * Loads a year's pricing data and static pages from JSON streams into plain field classes that the
 * host reads. Values that vary by price level come from objects keyed X, Y and Z and are stored in
 * three-element arrays in that order, matching the Level enum. Required properties that are
 * missing or of the wrong kind make Load throw instead of leaving defaults.
 */
namespace Nortalix.Pricing;

using System.Text.Json;

/// <summary>
/// A section's id and display name; Catalog merges these from both pricing data and static pages by
/// id.
/// </summary>
public sealed class SectionInfo
{
    public int Id;
    public string Name;
}

/// <summary>One table's place on the menus, beside its pricing parameters.</summary>
public sealed class TableInfo
{
    public int Section;
    public string Title;
    public string Subtitle;
    public string Layout;
    public TableParams Params;
}

/// <summary>All of a year's pricing data, read from JSON.</summary>
public sealed class PricingData
{
    /// <summary>
    /// Key order matches the Level enum, so index i of every per-level array holds level
    /// LevelNames[i].
    /// </summary>
    static readonly string[] LevelNames = ["X", "Y", "Z"];

    public int GuideYear;
    public List<SectionInfo> Sections = [];
    public List<TableInfo> Tables = [];
    /// <summary>
    /// Crash numbering parameters per level, filled in X, Y, Z order by Load.
    /// </summary>
    public CrashParams[] Crash = new CrashParams[3];

    /// <summary>Parses a pricing-data JSON document.</summary>
    public static PricingData Load(Stream json)
    {
        // The document is disposed when Load returns, so every value is copied out into plain
        // fields first.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var data = new PricingData { GuideYear = root.GetProperty("guideYear").GetInt32() };

        foreach (var s in root.GetProperty("sections").EnumerateArray())
        {
            data.Sections.Add(new SectionInfo
            {
                Id = s.GetProperty("id").GetInt32(),
                Name = s.GetProperty("name").GetString()!,
            });
        }

        var crash = root.GetProperty("crash");
        for (int i = 0; i < 3; i++)
        {
            var c = crash.GetProperty(LevelNames[i]);
            data.Crash[i] = new CrashParams
            {
                Setup = c.GetProperty("setup").GetDouble(),
                Per100 = c.GetProperty("per100").GetDouble(),
                Minimum = c.GetProperty("minimum").GetDouble(),
            };
        }

        foreach (var t in root.GetProperty("tables").EnumerateArray())
        {
            data.Tables.Add(ReadTable(t));
        }

        return data;
    }

    /// <summary>
    /// Builds one table's parameters; every property is required except extraPaperCosts, which
    /// becomes an empty array when absent.
    /// </summary>
    static TableInfo ReadTable(JsonElement t)
    {
        var plate = t.GetProperty("plate");

        // AdditionalSheets is read from the twoColor property, and bhr, upSet and upCut are
        // objects keyed by level rather than arrays.
        var p = new TableParams
        {
            Id = t.GetProperty("id").GetInt32(),
            Name = t.GetProperty("name").GetString()!,
            Size = t.GetProperty("size").GetString()!,
            Parts = t.GetProperty("parts").GetInt32(),
            Bhr = ByLevel(t.GetProperty("bhr"), e => e.GetDouble()),
            Iph = t.GetProperty("iph").GetDouble(),
            Psu = t.GetProperty("psu").GetDouble(),
            Plates = t.GetProperty("plates").GetInt32(),
            Plate = new Plate { Cost = plate.GetProperty("cost").GetDouble(), Spoil = plate.GetProperty("spoil").GetDouble(), Setup = plate.GetProperty("setup").GetDouble() },
            RegPen = t.GetProperty("regPen").GetDouble(),
            Spoil = Doubles(t.GetProperty("spoil")),
            Overcap = Doubles(t.GetProperty("overcap")),
            PaperMu = Doubles(t.GetProperty("papermu")),
            Tcm = Doubles(t.GetProperty("tcm")),
            AdditionalSheets = t.GetProperty("twoColor").GetDouble(),
            UpSet = ByLevel(t.GetProperty("upSet"), Doubles),
            UpCut = ByLevel(t.GetProperty("upCut"), Doubles),
            PaperCosts = Doubles(t.GetProperty("paperCosts")),
            ExtraPaperCosts = t.TryGetProperty("extraPaperCosts", out var extra) ? Doubles(extra) : [],
        };

        return new TableInfo
        {
            Section = t.GetProperty("section").GetInt32(),
            Title = t.GetProperty("title").GetString()!,
            Subtitle = t.GetProperty("subtitle").GetString()!,
            Layout = t.GetProperty("layout").GetString()!,
            Params = p,
        };
    }

    /// <summary>
    /// Copies a JSON number array in order; a non-number element throws.
    /// </summary>
    static double[] Doubles(JsonElement array)
    {
        var v = new double[array.GetArrayLength()];
        int i = 0;
        foreach (var e in array.EnumerateArray())
        {
            v[i++] = e.GetDouble();
        }

        return v;
    }

    /// <summary>
    /// Reads the X, Y and Z members of obj with read and returns them in that order; a missing
    /// level throws KeyNotFoundException.
    /// </summary>
    static T[] ByLevel<T>(JsonElement obj, Func<JsonElement, T> read)
    {
        var result = new T[3];
        for (int i = 0; i < 3; i++)
        {
            result[i] = read(obj.GetProperty(LevelNames[i]));
        }

        return result;
    }
}

/// <summary>
/// A static page whose rows are kept per level as raw JSON text, parsed only when a page is
/// requested.
/// </summary>
public sealed class StaticPage
{
    public string Id;
    public int Section;
    public string Title;
    public string Subtitle;
    public string Art;
    public string[] RowsJson = new string[3];
}

/// <summary>All of a year's static pages, read from JSON.</summary>
public sealed class StaticPages
{
    /// <summary>
    /// Same level order as PricingData, so RowsJson indexes line up with Level.
    /// </summary>
    static readonly string[] LevelNames = ["X", "Y", "Z"];

    public List<SectionInfo> Sections = [];
    public List<StaticPage> Pages = [];

    /// <summary>Parses a JSON document for the static pages.</summary>
    public static StaticPages Load(Stream json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var pages = new StaticPages();

        foreach (var s in root.GetProperty("sections").EnumerateArray())
        {
            pages.Sections.Add(new SectionInfo
            {
                Id = s.GetProperty("id").GetInt32(),
                Name = s.GetProperty("name").GetString()!,
            });
        }

        foreach (var p in root.GetProperty("pages").EnumerateArray())
        {
            // Art is optional and stays null when absent; the other fields are required.
            var page = new StaticPage
            {
                Id = p.GetProperty("id").GetString()!,
                Section = p.GetProperty("section").GetInt32(),
                Title = p.GetProperty("title").GetString()!,
                Subtitle = p.GetProperty("subtitle").GetString()!,
                Art = p.TryGetProperty("art", out var art) ? art.GetString() : null,
            };

            var levels = p.GetProperty("levels");
            for (int i = 0; i < 3; i++)
            {
                // Raw text is kept because JsonElement values cannot be read once the document is
                // disposed at the end of Load.
                page.RowsJson[i] = levels.GetProperty(LevelNames[i]).GetRawText();
            }

            pages.Pages.Add(page);
        }

        return pages;
    }
}
