/*
 * Answers the viewer's JSON requests. Each request names a method and optional args, and each
 * reply echoes the request id with either a result or an error message. The constructor indexes
 * books by id and selects the static pages to serve. License requests are answered at any time,
 * while catalog, form and page requests need a currently valid license. Form checks book, level,
 * cost and form index, calls DigitalData.Render with cents on, and packs each shown cell into a
 * compact array.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Nortalix.Pricing;

/// <summary>
/// Answers the viewer's JSON requests about the Digital guide.
/// </summary>
public sealed class DigitalHost : IGuideHost
{
    public int GuideYear => data.GuideYear;
    // The largest paper cost a request may ask for.
    public const double MaxPaperCost = 9999999.0;
    public const string CostIndicators = "cost-indicators"; // a static page's id, not a book's

    // The section 1 page served under CostIndicators is the one with this title.
    private const string CostIndicatorsTitle = "Budget Hour Rate Tables";

    private readonly DigitalData data;
    private readonly LicenseManager license;
    private readonly StaticPages pages;
    private readonly Dictionary<string, DigitalBook> byId = new();
    private readonly Dictionary<string, StaticPage> pageById = new();

    public DigitalHost(DigitalData data, LicenseManager license, StaticPages? pages = null)
    {
        // Refuses pricing data whose guide year differs from the license manager's year.
        if (license.Year != data.GuideYear) throw new ArgumentException("License year does not match the pricing data.");
        this.data = data;
        this.license = license;
        this.pages = pages ?? new StaticPages();
        // A later book with a repeated id replaces the earlier one.
        foreach (var book in data.Books) byId[book.Id] = book;
        // Only the pages of sections 11 and 12, plus the cost indicators page, are served.
        foreach (var page in this.pages.Pages)
        {
            // A section 1 page with the cost-indicators title is stored under the fixed
            // CostIndicators id rather than its own; if several match, the last one wins.
            if (page.Section == 11 || page.Section == 12) pageById[page.Id] = page;
            else if (page.Section == 1 && page.Title == CostIndicatorsTitle) pageById[CostIndicators] = page;
        }
    }

    private JsonNode Describe(LicenseInfo info)
    {
        // For a Missing or Invalid license only status and guide year are reported; every other
        // field is blanked or zero.
        var known = info.Status != LicenseStatus.Missing && info.Status != LicenseStatus.Invalid;
        // The status is the enum name with its first letter lowered, so WrongYear is sent as
        // "wrongYear".
        return new JsonObject
        {
            ["status"] = char.ToLowerInvariant(info.Status.ToString()[0]) + info.Status.ToString()[1..],
            ["guideYear"] = data.GuideYear,
            ["name"] = known ? info.Name : "",
            ["company"] = known ? info.Company : "",
            ["licenseYear"] = known ? info.Year : 0,
            ["validThrough"] = known ? info.ValidThrough.ToString("yyyy-MM-dd") : "",
            ["daysLeft"] = known ? info.DaysLeft(license.Today()) : 0
        };
    }

    public string Handle(string requestJson)
    {
        JsonNode? id = null;
        try
        {
            var request = JsonNode.Parse(requestJson)!;
            // The id is copied out before anything else can fail, so error replies still carry it;
            // cloning lets it be attached to the new reply object.
            id = request["id"]?.DeepClone();
            var method = (string?)request["method"];
            JsonNode result;
            if (method == "license") result = Describe(license.Current());
            else if (method == "installLicense") result = Describe(license.Install((string?)request["args"]?["text"] ?? ""));
            else if (method == "catalog" || method == "form" || method == "page")
            {
                // The current license is checked again on every data request.
                if (license.Current().Status != LicenseStatus.Valid) throw new ArgumentException("A valid license is required.");
                result = method == "catalog" ? Catalog() : method == "form" ? Form(request["args"]) : Page(request["args"]);
            }
            else throw new ArgumentException("Unknown request.");
            return new JsonObject { ["id"] = id, ["ok"] = true, ["result"] = result }.ToJsonString();
        }
        catch (Exception ex) when (ex is ArgumentException or JsonException or InvalidOperationException or FormatException or NullReferenceException)
        {
            // Only ArgumentException messages reach the caller; the other caught types get a
            // generic message, and uncaught types propagate out of Handle.
            var message = ex is ArgumentException ? ex.Message : "The request could not be read.";
            return new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = message }.ToJsonString();
        }
    }

    private JsonNode Catalog()
    {
        var books = new JsonArray();
        foreach (var book in data.Books)
        {
            var costs = new JsonArray();
            // Costs are listed only for books that use one; other books get an empty array.
            if (book.HasCost) foreach (var cost in book.Costs) costs.Add(cost);
            books.Add(new JsonObject
            {
                ["id"] = book.Id,
                ["name"] = book.Name,
                ["title"] = book.Title,
                ["costs"] = costs,
                ["forms"] = DigitalData.FormCount(book)
            });
        }
        var pageList = new JsonArray();
        // Each served page is listed under the id that Page answers to.
        foreach (var (pageId, page) in pageById)
            pageList.Add(new JsonObject { ["id"] = pageId, ["section"] = page.Section, ["title"] = page.Title, ["subtitle"] = page.Subtitle });
        return new JsonObject { ["guideYear"] = data.GuideYear, ["books"] = books, ["pages"] = pageList };
    }

    private static int LevelOf(JsonNode? args)
    {
        // The level must be exactly "X", "Y" or "Z"; anything else, including a missing level,
        // gives -1 and throws.
        var level = Array.IndexOf(new[] { "X", "Y", "Z" }, (string?)args?["level"]);
        return level >= 0 ? level : throw new ArgumentException("Unknown price level.");
    }

    private JsonNode Form(JsonNode? args)
    {
        if (args == null) throw new ArgumentException("Missing arguments.");
        if (!byId.TryGetValue((string?)args["book"] ?? "", out var book)) throw new ArgumentException("Unknown book.");
        var level = LevelOf(args);
        // The cost is read only for books that use one; a missing cost fails and is answered as an
        // unreadable request.
        var cost = book.HasCost ? (double)args["cost"]! : 0.0;
        // Written as a negated range test so that NaN is rejected too.
        if (!(cost >= 0 && cost <= MaxPaperCost)) throw new ArgumentException("Paper cost is out of range.");
        var formIndex = (int)args["form"]!;
        if (formIndex < 0 || formIndex >= DigitalData.FormCount(book)) throw new ArgumentException("Unknown form.");
        // The returned area comes from the first variant's form, whichever variant Render uses.
        var layout = book.Variants[0].Forms[formIndex];
        var cells = new JsonArray();
        foreach (var shown in DigitalData.Render(book, level, cost, formIndex, data.GuideYear, data.Growth, cents: true))
        {
            // Flags are packed as bits: 1 bold, 2 money, 4 figure, 8 label, so a bold money figure
            // is 7.
            var flags = (shown.Bold ? 1 : 0) | (shown.Money ? 2 : 0) | (shown.Figure ? 4 : 0) | (shown.Label ? 8 : 0);
            cells.Add(new JsonArray { shown.Col, shown.Row, shown.Text, flags });
        }
        return new JsonObject
        {
            ["area"] = new JsonArray { layout.FirstCol, layout.FirstRow, layout.LastCol, layout.LastRow },
            ["cells"] = cells
        };
    }

    private JsonNode Page(JsonNode? args)
    {
        if (args == null) throw new ArgumentException("Missing arguments.");
        if (!pageById.TryGetValue((string?)args["id"] ?? "", out var page)) throw new ArgumentException("Unknown page.");
        // Rows are stored per level as JSON text; only the requested level's text is parsed, and
        // art is passed through unchanged.
        return new JsonObject { ["rows"] = JsonNode.Parse(page.RowsJson[LevelOf(args)]), ["art"] = page.Art };
    }
}
