namespace Nortalix.Pricing;

/// <summary>A price level; a year ships three.</summary>
public enum Level
{
    /// <summary>
    /// Values 0, 1 and 2 index every per-level array, so keep this order.
    /// </summary>
    X,
    Y,
    Z,
}
