namespace Nortalix.Pricing;

/// <summary>
/// The host-supplied module the library consults for ordering and pricing. The
/// pricing guide implements this over its data; any other module implements its own.
/// </summary>
public interface IGuideHost
{
    /// <summary>The guide year the host's data corresponds to.</summary>
    int GuideYear { get; }

    /// <summary>Answers one request in the JSON contract.</summary>
    string Handle(string requestJson);
}
