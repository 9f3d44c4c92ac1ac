namespace Nortalix.Pricing;

/// <summary>The standing of the installed licence.</summary>
public enum LicenseStatus
{
    Valid,
    Missing,
    Invalid,
    WrongProduct,
    WrongYear,
    Expired,
}
