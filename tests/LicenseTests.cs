/*
 * Checks LicenseFile.Read and LicenseManager against a key made for each test. It covers the
 * status each kind of bad text gets, the inclusive last day, a day that never moves back, a host
 * that rechecks on each request, and an install that leaves the old licence in place when it
 * fails.
 */
using Xunit;
using static Nortalix.Pricing.Tests.Guide;

namespace Nortalix.Pricing.Tests;

public class LicenseTests
{
    [Fact]
    public void ReadTellsEachStatusInOrder()
    {
        using var guide = new Guide();
        var pem = guide.Key.ExportSubjectPublicKeyInfoPem();
        LicenseStatus Read(string text) => LicenseFile.Read(text, pem, "offset", 2027, guide.Date).Status;
        using var other = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);

        Assert.Equal(LicenseStatus.Missing, Read(" \n"));
        // Sixteen KiB of trailing spaces turn an otherwise good licence Invalid, so over-long text
        // is refused whatever it holds.
        Assert.Equal(LicenseStatus.Invalid, Read(guide.License("offset") + new string(' ', 16 * 1024)));
        Assert.Equal(LicenseStatus.Invalid, Read(guide.License("offset", key: other)));
        // Even though it is signed, a payload lacking product and validThrough is Invalid.
        Assert.Equal(LicenseStatus.Invalid, Read(guide.License("offset", payload: "{\"name\":\"A\",\"company\":\"B\",\"year\":2027}")));
        // This licence is both for digital and for an earlier year, and WrongProduct shows that
        // product is checked before year. The next line, whose licence is also expired by the
        // guide's date, shows that year is checked before expiry.
        Assert.Equal(LicenseStatus.WrongProduct, Read(guide.License("digital", 2026, "2026-12-31")));
        Assert.Equal(LicenseStatus.WrongYear, Read(guide.License("offset", 2026, "2026-12-31")));
        Assert.Equal(LicenseStatus.Expired, Read(guide.License("offset", validThrough: "2027-02-28")));
    }

    [Fact]
    public void ALicenceIsValidThroughItsLastDay()
    {
        using var guide = new Guide();
        var manager = guide.Manager("offset");
        var info = manager.Install(guide.License("offset", validThrough: "2027-03-01"));
        Assert.Equal((LicenseStatus.Valid, 1), (info.Status, info.DaysLeft(manager.Today())));
        guide.Date = guide.Date.AddDays(1);
        Assert.Equal(LicenseStatus.Expired, manager.Current().Status);
    }

    [Fact]
    public void TheDayNeverGoesBackWithTheMachineDate()
    {
        using var guide = new Guide();
        var manager = guide.Manager("offset");
        guide.Date = new DateTime(2027, 3, 10);
        // Today records the later date, so moving the clock back afterwards does not lower it.
        manager.Today();
        guide.Date = new DateTime(2027, 3, 1);
        Assert.Equal(new DateTime(2027, 3, 10), manager.Today());
        // A new manager reads the day from the .seen file.
        Assert.Equal(LicenseStatus.Expired, guide.Manager("offset").Install(guide.License("offset", validThrough: "2027-03-05")).Status);
    }

    [Theory]
    [InlineData("offset")]
    [InlineData("digital")]
    public void ALicenceThatExpiresInASessionIsRefusedOnTheNextRequest(string product)
    {
        using var guide = new Guide();
        var host = guide.Host(product);
        Install(host, guide.License(product, validThrough: "2027-03-01"));
        Assert.True((bool)Call(host, "catalog")["ok"]!);
        guide.Date = guide.Date.AddDays(1);
        // Each request rechecks the licence, so moving the clock past the last day refuses the
        // next catalog in the same session.
        Assert.Equal("A valid license is required.", Error(host, "catalog"));
        Assert.Equal("expired", (string)Call(host, "license")["result"]!["status"]!);
    }

    [Fact]
    public void AFailingLicenceIsNeverWrittenOverTheInstalledOne()
    {
        using var guide = new Guide();
        var manager = guide.Manager("digital");
        var good = guide.License("digital");
        manager.Install(good);
        Assert.Equal(LicenseStatus.Expired, manager.Install(guide.License("digital", validThrough: "2027-01-31")).Status);
        // The file still holds the first licence word for word.
        Assert.Equal(good, File.ReadAllText(Path.Combine(guide.Folder, "digital-2027.lic")));
        Assert.Equal(LicenseStatus.Valid, manager.Current().Status);
    }
}
