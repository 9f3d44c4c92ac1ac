/*
 * Serves the pricing module's JSON requests: license status and installation, and, while the
 * license is valid, the catalog, price quotes, static pages and table standards. The constructor
 * rejects data whose guide year differs from the license year, and it indexes tables and pages by
 * id. Handle parses each request, dispatches on its method and returns an envelope that echoes the
 * request id with ok plus a result or an error. Arithmetic is left to OffsetEngine; the helpers
 * check arguments, pick the table, level and crash parameters, and turn the engine's output into
 * JSON.
 */
namespace Nortalix.Pricing;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>The Pricing module's <see cref="IGuideHost"/>: quoting over JSON pricing data.</summary>
public sealed class OffsetHost : IGuideHost
{
    /// <summary>The largest number of quantities that may be priced at once.</summary>
    const int MaxQuantities = 200;

    /// <summary>The largest quantity that may be priced.</summary>
    const double MaxQuantity = 1_000_000;

    /// <summary>The largest paper cost per thousand accepted.</summary>
    const double MaxPaperCost = 99_999.99;

    readonly PricingData data;
    readonly LicenseManager license;
    readonly StaticPages pages;

    /// <summary>
    /// Tables keyed by their parameter id for price and standards requests; a later table with the
    /// same id replaces an earlier one here, though Catalog still lists both.
    /// </summary>
    readonly Dictionary<int, TableInfo> byId = [];
    readonly Dictionary<string, StaticPage> pageById = [];

    public OffsetHost(PricingData data, LicenseManager license, StaticPages? pages = null)
    {
        // Without a pages argument an empty StaticPages is used, so catalog lists no pages and
        // every page request fails as unknown.
        this.pages = pages ?? new StaticPages();
        foreach (var page in this.pages.Pages)
        {
            this.pageById[page.Id] = page;
        }

        // A license for a different year than the data is rejected here, so the host never serves
        // data under another year's license.
        if (license.Year != data.GuideYear)
        {
            throw new ArgumentException("License year does not match the pricing data.");
        }

        this.data = data;
        this.license = license;
        foreach (var t in data.Tables)
        {
            this.byId[t.Params.Id] = t;
        }
    }

    public int GuideYear => this.data.GuideYear;

    /// <summary>
    /// Builds the license part of a response; for a missing or invalid license every personal and
    /// date field is blanked or zeroed, so only status and guide year carry information.
    /// </summary>
    JsonNode Describe(LicenseInfo info)
    {
        bool known = info.Status != LicenseStatus.Missing && info.Status != LicenseStatus.Invalid;
        // Status is the enum name with its first letter lowered, for example Valid becomes valid;
        // daysLeft counts from the license manager's today.
        return new JsonObject
        {
            ["status"] = char.ToLowerInvariant(info.Status.ToString()[0]) + info.Status.ToString()[1..],
            ["guideYear"] = this.data.GuideYear,
            ["name"] = known ? info.Name : "",
            ["company"] = known ? info.Company : "",
            ["licenseYear"] = known ? info.Year : 0,
            ["validThrough"] = known ? info.ValidThrough.ToString("yyyy-MM-dd") : "",
            ["daysLeft"] = known ? info.DaysLeft(this.license.Today()) : 0,
        };
    }

    public string Handle(string requestJson)
    {
        // Declared outside the try so an error response can still echo the id; if parsing fails
        // first, id stays null.
        JsonNode? id = null;
        try
        {
            var root = JsonNode.Parse(requestJson)!;
            // Cloned because a node already attached to root cannot be added to the response
            // object.
            id = root["id"]?.DeepClone();
            var method = (string?)root["method"];

            JsonNode result;
            if (method == "license")
            {
                result = this.Describe(this.license.Current());
            }
            else if (method == "installLicense")
            {
                result = this.Describe(this.license.Install((string?)root["args"]?["text"] ?? ""));
            }
            else if (method is "catalog" or "price" or "page" or "standards")
            {
                // Catalog, price, page and standards each need the current status to be Valid at
                // the time of the call.
                if (this.license.Current().Status != LicenseStatus.Valid)
                {
                    throw new ArgumentException("A valid license is required.");
                }

                result = method == "catalog" ? this.Catalog()
                    : method == "price" ? this.Price(root["args"])
                    : method == "page" ? this.Page(root["args"])
                    : this.StandardsOf(root["args"]);
            }
            else
            {
                throw new ArgumentException("Unknown request.");
            }

            return new JsonObject { ["id"] = id, ["ok"] = true, ["result"] = result }.ToJsonString();
        }
        catch (Exception ex) when (ex is ArgumentException or JsonException or InvalidOperationException or FormatException or NullReferenceException)
        {
            // Argument errors pass their own message to the caller; parse, cast and null failures,
            // such as a missing or non-numeric field, share one generic message, and other
            // exception types propagate out of Handle.
            var message = ex is ArgumentException a ? a.Message : "The request could not be read.";
            return new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = message }.ToJsonString();
        }
    }

    JsonNode Catalog()
    {
        var sections = new JsonArray();
        // Section ids already seen are skipped, so a pricing-data section wins over a static-page
        // section with the same id, and order is first appearance.
        var sectionIds = new HashSet<int>();

        foreach (var s in this.data.Sections)
        {
            if (sectionIds.Add(s.Id))
            {
                sections.Add(new JsonObject { ["id"] = s.Id, ["name"] = s.Name });
            }
        }

        foreach (var s in this.pages.Sections)
        {
            if (sectionIds.Add(s.Id))
            {
                sections.Add(new JsonObject { ["id"] = s.Id, ["name"] = s.Name });
            }
        }

        var pages = new JsonArray();

        foreach (var p in this.pages.Pages)
        {
            pages.Add(new JsonObject
            {
                ["id"] = p.Id,
                ["section"] = p.Section,
                ["title"] = p.Title,
                ["subtitle"] = p.Subtitle,
            });
        }

        var tables = new JsonArray();

        foreach (var t in this.data.Tables)
        {
            var paperCosts = new JsonArray();
            foreach (var value in OffsetEngine.PaperCostChoices(t.Params))
            {
                paperCosts.Add(value);
            }

            tables.Add(new JsonObject
            {
                ["id"] = t.Params.Id,
                ["section"] = t.Section,
                ["title"] = t.Title,
                ["subtitle"] = t.Subtitle,
                ["layout"] = t.Layout,
                ["parts"] = t.Params.Parts,
                ["paperCosts"] = paperCosts,
            });
        }

        return new JsonObject { ["guideYear"] = this.data.GuideYear, ["sections"] = sections, ["tables"] = tables, ["pages"] = pages };
    }

    JsonNode StandardsOf(JsonNode? args)
    {
        if (args == null)
        {
            throw new ArgumentException("Missing arguments.");
        }

        // A missing or non-integer tableId fails the cast and is reported with the generic
        // message.
        if (!this.byId.TryGetValue((int)args["tableId"]!, out var table))
        {
            throw new ArgumentException("Unknown table.");
        }

        var standards = OffsetEngine.StandardsFor(table.Params);
        var rows = new JsonArray();
        foreach (var row in standards.Rows)
        {
            rows.Add(new JsonObject
            {
                ["quantity"] = row.Quantity,
                ["firstEstimating"] = row.FirstEstimating,
                ["firstProduction"] = row.FirstProduction,
                ["additionalEstimating"] = row.AdditionalEstimating,
                ["additionalProduction"] = row.AdditionalProduction,
            });
        }

        return new JsonObject
        {
            ["pressSetup"] = standards.PressSetup,
            ["plateSetup"] = standards.PlateSetup,
            ["plates"] = standards.Plates,
            ["iph"] = standards.Iph,
            ["productionFactor"] = standards.ProductionFactor,
            ["additionalSheets"] = standards.AdditionalSheets,
            ["rows"] = rows,
        };
    }

    JsonNode Page(JsonNode? args)
    {
        if (args == null)
        {
            throw new ArgumentException("Missing arguments.");
        }

        if (!this.pageById.TryGetValue((string?)args["id"] ?? "", out var page))
        {
            throw new ArgumentException("Unknown page.");
        }

        // The index 0, 1 or 2 of the level name selects that level's stored rows; names are
        // case-sensitive, so x is rejected.
        var level = Array.IndexOf(new[] { "X", "Y", "Z" }, (string?)args["level"] ?? "");
        if (level < 0)
        {
            throw new ArgumentException("Unknown price level.");
        }

        // Rows are parsed from the stored raw text on every call, giving a fresh node for each
        // response; art is null when the page has none.
        return new JsonObject { ["rows"] = JsonNode.Parse(page.RowsJson[level])!, ["art"] = page.Art };
    }

    JsonNode Price(JsonNode? args)
    {
        if (args == null)
        {
            throw new ArgumentException("Missing arguments.");
        }

        if (!this.byId.TryGetValue((int)args["tableId"]!, out var table))
        {
            throw new ArgumentException("Unknown table.");
        }

        // An unknown name gives index -1, which casts to a Level value below zero and is caught by
        // the next check.
        var level = (Level)Array.IndexOf(new[] { "X", "Y", "Z" }, (string?)args["level"] ?? "");
        if (level < 0)
        {
            throw new ArgumentException("Unknown price level.");
        }

        var cpm = (double)args["cpm"]!;
        // Written as negated comparisons so a NaN fails both and is rejected along with values
        // outside 0 to MaxPaperCost.
        if (!(cpm >= 0) || !(cpm <= MaxPaperCost))
        {
            throw new ArgumentException("Paper cost is out of range.");
        }

        if (args["quantities"] is not JsonArray qs || qs.Count == 0 || qs.Count > MaxQuantities)
        {
            throw new ArgumentException("Quantities are missing or too many.");
        }

        var c = this.data.Crash[(int)level];

        var rows = new JsonArray();
        foreach (var item in qs)
        {
            // Each entry must be a whole number from 1 to MaxQuantity, so 2.5, 0 or NaN are
            // refused; one bad entry fails the whole request.
            double q = (double)item!;
            if (q < 1 || q > MaxQuantity || q != Math.Floor(q))
            {
                throw new ArgumentException("Quantity is out of range.");
            }

            // Each row pairs the engine's prices for quantity q with the crash numbering charge
            // for q, then records q itself.
            var row = ToJson(OffsetEngine.PriceRow(table.Params, level, cpm, q), OffsetEngine.CrashNumbering(c, q));
            row["quantity"] = q;
            rows.Add(row);
        }

        // The additional-thousand crash charge is the increase from 25,000 to 26,000, rounded to
        // two places; charges of 180.00 and 186.50 would give 6.50.
        var extra = OffsetEngine.Round(OffsetEngine.CrashNumbering(c, 26000) - OffsetEngine.CrashNumbering(c, 25000), 2);
        var thousand = ToJson(OffsetEngine.AdditionalThousand(table.Params, level, cpm), extra);

        return new JsonObject { ["rows"] = rows, ["additionalThousand"] = thousand };
    }

    /// <summary>
    /// Flattens an engine PriceRow into the response field names and adds the crash charge supplied
    /// by the caller.
    /// </summary>
    static JsonObject ToJson(PriceRow r, double crash) =>
        new()
        {
            ["onePass"] = r.OnePass,
            ["twoReg"] = r.TwoReg,
            ["addReg"] = r.AddReg,
            ["addClo"] = r.AddClo,
            ["fourReg"] = r.FourReg,
            ["fourClo"] = r.FourClo,
            ["estStd"] = r.EstStd,
            ["twoOn1"] = r.TwoOn1,
            ["twoOn2"] = r.TwoOn2,
            ["threeOn1"] = r.ThreeOn1,
            ["threeOn2"] = r.ThreeOn2,
            ["fourOn1"] = r.FourOn1,
            ["fourOn2"] = r.FourOn2,
            ["crash"] = crash,
        };
}
