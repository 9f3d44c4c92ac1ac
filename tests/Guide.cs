using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Nortalix.Pricing.Tests;

/// <summary>
/// Joins a host as the start does: the shipped data, a LicenseManager on a temporary folder,
/// and a throwaway key pair whose public half the manager checks licences against.
/// </summary>
sealed class Guide : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    public readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public DateTime Date = new(2027, 3, 1);

    public static Stream Data(string name) => File.OpenRead(Path.Combine(AppContext.BaseDirectory, "data", name));

    public static PricingData Offset() { using var s = Data("offset.json"); return PricingData.Load(s); }

    public static DigitalData Digital() { using var s = Data("digital.json"); return DigitalData.Load(s); }

    public static StaticPages Pages() { using var s = Data("pages.json"); return StaticPages.Load(s); }

    public LicenseManager Manager(string product, int year = 2027) =>
        new(Folder, product, year, Key.ExportSubjectPublicKeyInfoPem(), () => Date);

    public IGuideHost Host(string product) => product == "offset"
        ? new OffsetHost(Offset(), Manager(product), Pages())
        : new DigitalHost(Digital(), Manager(product), Pages());

    /// <summary>A host with this product's licence installed.</summary>
    public IGuideHost Licensed(string product)
    {
        var host = Host(product);
        Install(host, License(product));
        return host;
    }

    /// <summary>A licence signed with this guide's key, or with <paramref name="key"/>.</summary>
    public string License(string product, int year = 2027, string validThrough = "2027-12-31", string? payload = null, ECDsa? key = null)
    {
        var bytes = Encoding.UTF8.GetBytes(payload ?? JsonSerializer.Serialize(new
            { name = "Ann Lee", company = "Lee Print", year, product, validThrough }));
        var signature = (key ?? Key).SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.Serialize(new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signature) });
    }

    /// <summary>Hands one request line to the host and parses the reply.</summary>
    public static JsonNode Call(IGuideHost host, string method, object? args = null, object? id = null) =>
        JsonNode.Parse(host.Handle(JsonSerializer.Serialize(new { id = id ?? 1, method, args })))!;

    public static JsonNode Install(IGuideHost host, string text) => Call(host, "installLicense", new { text })["result"]!;

    public static string Error(IGuideHost host, string method, object? args = null) => (string)Call(host, method, args)["error"]!;

    public void Dispose()
    {
        Key.Dispose();
        Directory.Delete(Folder, true);
    }
}
