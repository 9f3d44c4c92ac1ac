using System;
using System.Globalization;
using System.IO;

namespace Nortalix.Pricing;

/// <summary>
/// Resolves, persists and caches the quoting license on disk. It keeps a high-water mark of
/// the newest date ever seen and derives "today" from the later of that and the machine date,
/// so winding the clock back cannot reopen access.
/// </summary>
public sealed class LicenseManager
{
    private readonly string path;
    private readonly string seenPath;
    private readonly string publicKeyPem;
    private readonly Func<DateTime> today;

    private DateTime lastSeen;
    private bool seenLoaded;

    // The decoded license is cached and only re-read/re-verified when the file content or the
    // derived date changes.
    private string? cachedText;
    private DateTime cachedDay;
    private LicenseInfo? cachedInfo;

    public string Product { get; }
    public int Year { get; }

    /// <param name="today">Overrideable machine date for tests; defaults to <c>DateTime.Today</c>.</param>
    public LicenseManager(string directory, string product, int year, string publicKeyPem,
                          Func<DateTime>? today = null)
    {
        Product = product;
        Year = year;
        this.publicKeyPem = publicKeyPem;
        this.today = today ?? (() => DateTime.Today);
        // The invariant culture keeps the year digits in the file name identical on every machine.
        // The seen-date file sits beside the license with the .seen extension.
        path = Path.Combine(directory, product + "-" + year.ToString(CultureInfo.InvariantCulture) + ".lic");
        seenPath = Path.ChangeExtension(path, ".seen");
    }

    public DateTime Today()
    {
        var m = today().Date;
        // The stored mark is read once per instance. A missing, unreadable or malformed file
        // leaves it at DateTime.MinValue, so the machine date wins.
        if (!seenLoaded)
        {
            seenLoaded = true;
            try
            {
                if (File.Exists(seenPath) &&
                    DateTime.TryParseExact(File.ReadAllText(seenPath).Trim(), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var s))
                    lastSeen = s.Date;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
        // Only a later machine date moves the mark, so the result is never earlier than the stored
        // day or any day already returned. A failed write still advances the mark in memory.
        if (m > lastSeen)
        {
            lastSeen = m;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(seenPath)!);
                File.WriteAllText(seenPath, m.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
        return lastSeen;
    }

    /// <summary>Resolves the current license file. A read failure falls back to the last text read.</summary>
    public LicenseInfo Current()
    {
        string text;
        try { text = File.Exists(path) ? File.ReadAllText(path, System.Text.Encoding.UTF8) : ""; }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // A locked or unreadable file keeps verifying the last text read, or empty text if
            // none was ever read.
            text = cachedText ?? "";
        }

        var day = Today();
        // The day is part of the cache key, so the license is re-verified when the date moves even
        // if the file is unchanged.
        if (cachedInfo == null || text != cachedText || day != cachedDay)
        {
            cachedInfo = LicenseFile.Read(text, publicKeyPem, Product, Year, day);
            cachedText = text;
            cachedDay = day;
        }
        return cachedInfo;
    }

    /// <summary>Installs a license file. A file that fails verification is never copied over an existing one.</summary>
    public LicenseInfo Install(string text)
    {
        var info = LicenseFile.Read(text, publicKeyPem, Product, Year, Today());
        if (info.Status != LicenseStatus.Valid) return info;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written without a byte-order mark and read back as UTF-8 in Current.
        File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
        return info;
    }
}
