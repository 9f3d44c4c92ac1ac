/*
 * Parses a signed license whose outer JSON holds a base64 payload and signature. The signature is
 * checked with ECDSA over SHA-256 against the given public key before the payload JSON is read.
 * The status is then decided in order: wrong product, wrong year, expired, otherwise valid. Blank
 * text is Missing, while oversized, badly signed or malformed input is Invalid.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Nortalix.Pricing;

public sealed class LicenseInfo
{
    public string Name = "", Company = "", Id = "";
    public LicenseStatus Status;
    public DateTime ValidThrough;
    public int Year;

    /// <summary>
    /// Counts the last valid day itself, so a license valid through today has 1 day left and one
    /// that ended yesterday has 0.
    /// </summary>
    public int DaysLeft(DateTime today) => (int)(ValidThrough.Date - today.Date).TotalDays + 1;
}

/// <summary>
/// Reads a license file and checks its signature against the given public key.
/// </summary>
public static class LicenseFile
{
    const int MaxLength = 16 * 1024;

    public static LicenseInfo Read(string text, string publicKeyPem, string product, int year, DateTime today)
    {
        var info = new LicenseInfo { Status = LicenseStatus.Invalid };
        if (string.IsNullOrWhiteSpace(text)) { info.Status = LicenseStatus.Missing; return info; }
        // Oversized text is returned as Invalid before any parsing.
        if (text.Length > MaxLength) return info;
        try
        {
            using var document = JsonDocument.Parse(text);
            var payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);
            var signature = Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString()!);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // The signature must be in DER sequence form; a mismatch returns Invalid with no
            // fields filled.
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return info;

            using var parts = JsonDocument.Parse(payload);
            var root = parts.RootElement;
            info.Name = root.GetProperty("name").GetString() ?? "";
            info.Company = root.GetProperty("company").GetString() ?? "";
            info.Year = root.GetProperty("year").GetInt32();
            info.Id = root.TryGetProperty("id", out var identifier) ? identifier.GetString() ?? "" : "";
            info.ValidThrough = DateTime.ParseExact(root.GetProperty("validThrough").GetString()!,
                "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Expiry compares dates only, so a license stays valid through its final day.
            if (root.GetProperty("product").GetString() != product) info.Status = LicenseStatus.WrongProduct;
            else if (info.Year != year) info.Status = LicenseStatus.WrongYear;
            else if (today.Date > info.ValidThrough.Date) info.Status = LicenseStatus.Expired;
            else info.Status = LicenseStatus.Valid;
            // Any listed read error instead returns a fresh Invalid info, dropping partly filled
            // fields.
            return info;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or ArgumentException
            or InvalidOperationException or KeyNotFoundException) { return new LicenseInfo { Status = LicenseStatus.Invalid }; }
    }
}
